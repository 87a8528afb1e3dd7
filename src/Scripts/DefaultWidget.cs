/*
 * Sets UICamera.selectedObject to this object once, when it starts.
 */
using UnityEngine;

public class DefaultWidget : MonoBehaviour
{
	void Start()
	{
		UICamera.selectedObject = this.gameObject;
	}
}
