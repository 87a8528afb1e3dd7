/*
 * Shows a waiting window while a login request runs. On success it fades out, opens the download
 * window with the user, the password and the staging flag, and shows the play button; on failure
 * it shows the access-denied window with the server's message. The request is pumped only after
 * the fade-in finishes, and Cancel stops it and returns to login.
 */
using UnityEngine;

public class LoginProcessingWindow : MonoBehaviour {

	public AccessDeniedWindow accessDenied;
	public LoginWindow loginWindow;
	public DownloadWindow downloadWindow;
	public OutOfDateWindow outOfDateWindow;
	public PlayButton playButton;

	private LoginServerRequest request = null;
	private bool allowTransition;

	public string loginPath = null;

	public void Login(string user, string password, bool staging){
		request = new LoginServerRequest(loginPath, user, password, delegate (SimpleJSON.JSONNode response) {
			request = null;
			if(response["result"].AsBool) {
				try {
					WindowEffects.FadeOut(gameObject, delegate {
						downloadWindow.Show(user, password, staging);
						playButton.Show();
					});
				} catch (System.Exception) {
					WindowEffects.FadeOut(gameObject, delegate {
						accessDenied.Show("Access denied.");
					});
				}
			} else {
				WindowEffects.FadeOut(gameObject, delegate {
					try{
						accessDenied.Show(response["message"]);
					} catch (System.Exception) {
						accessDenied.Show("Access denied.");
					}
				});
			}
		});
		// Alpha is reset to 0 so each fade-in starts from invisible.
		GetComponent<UISprite>().alpha = 0.0f;
		allowTransition = false;
		WindowEffects.FadeIn (gameObject, delegate() {
			//add delay so spam clicking "cancel" doesn't end up uprooting the server
			allowTransition = true;	
		});
	}
	
	public void Cancel () {
		// With no request running, Cancel does nothing.
		if (request != null) {
			request.Stop();
			request = null;
			WindowEffects.FadeOut(gameObject, delegate {
				loginWindow.Show();
			});			
		}
	}

	void Update () {
		if (request != null && allowTransition) {
			request.Update();
		}
	}
}
