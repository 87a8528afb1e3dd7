// Stand-in for the NGUI widgets: only the members that the launcher's scripts and the start call.
// Nothing is drawn; each widget keeps the state that the start prints.
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text = "";
}

public class UISprite : MonoBehaviour
{
    public float alpha = 1.0f;
}

public class UIInput : MonoBehaviour
{
    public string value = "";
}

public class UIButton : MonoBehaviour
{
    // Only tints the button's sprites: nothing to draw here.
    public void UpdateColor(bool shouldBeEnabled, bool immediate)
    {
    }
}

public static class UICamera
{
    /// <summary>
    /// A plain field: setting it sends no OnSelect, unlike NGUI.
    /// </summary>
    public static GameObject selectedObject;
}
