/// <summary>
/// Fades in showing an error message; Back fades it out, then shows the login window.
/// </summary>
public class AccessDeniedWindow : UnityEngine.MonoBehaviour
{
  public UILabel errorMessage;

  public LoginWindow loginWindow;

  public void Show(string message)
  {
    errorMessage.text = message;
    WindowEffects.FadeIn(gameObject);
  }

  public void Back()
  {
    WindowEffects.FadeOut(gameObject, () => {
      loginWindow.Show();
    });
  }
}
