/*
 * Picks the start screen: with publicRelease set it shows the play button and starts an update
 * check with no credentials; otherwise it shows the login window. Quitting kills the current
 * process.
 */
using UnityEngine;

public class LoginPanel : MonoBehaviour {

	public LoginWindow loginWindow;
	public LoginProcessingWindow loginProcessingWindow;
	public PlayButton playButton;
	public DownloadWindow downloadWindow;
	public bool publicRelease = false;

	// Use this for initialization
	void Start () {
		if (publicRelease) {
			playButton.Show();
			downloadWindow.Show(null, null);
		} else {
			loginWindow.Show();
		}
	}
	
	public void OnClickLogo() {
		Application.OpenURL ("http://www.logo-site.example/");
	}

	public void OnApplicationQuit() {
		System.Diagnostics.Process.GetCurrentProcess().Kill();
	}
}
