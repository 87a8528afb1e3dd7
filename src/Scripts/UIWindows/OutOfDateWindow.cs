/// <summary>
/// Makes the out-of-date window active and fades it in over a quarter second.
/// </summary>
public class OutOfDateWindow : UnityEngine.MonoBehaviour
{
  public void Show()
  {
    WindowEffects.FadeIn(gameObject);
  }
}
