/*
 * Fades the login window out on a login click, and only when the fade has finished passes the
 * typed name, password and staging flag to the processing window.
 */
using UnityEngine;

public class LoginWindow : MonoBehaviour {

	public UIInput username;
	public UIInput password;
	public LoginProcessingWindow loginProcessingWindow;
	public bool staging = false;

	public void Show() {
		WindowEffects.FadeIn(gameObject);
	}

	public void OnClickLogin() {
		WindowEffects.FadeOut(gameObject, delegate {
			loginProcessingWindow.Login(username.value, password.value, staging);
		});
	}
}
