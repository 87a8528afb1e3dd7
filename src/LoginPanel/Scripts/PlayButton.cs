/*
 * On a click, starts the program at gamePath in a fixed subfolder of the data folder; Show only
 * makes the button active again.
 */
using UnityEngine;

public class PlayButton : MonoBehaviour {

	public string gamePath = null;

	public void Show() {
		gameObject.SetActive(true);
	}

	public void OnClick() {
		System.Diagnostics.Process.Start(System.IO.Path.Combine(Application.dataPath, "PwnAdventure3", gamePath));
	}
}
