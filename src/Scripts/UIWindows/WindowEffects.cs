/// <summary>
/// Fades a window's UISprite alpha toward 1 or 0. It adds itself to the window on first use and
/// re-enables itself for each new fade, which replaces any callback still pending. Each Update
/// moves alpha by at most deltaTime/0.25. With 20 ms frames the step is 0.08, so a fade from 0
/// reaches 1 on the thirteenth frame. On reaching the target it disables itself. After a fade-out
/// it also deactivates the window. It then runs the callback once.
/// </summary>
public class WindowEffects : UnityEngine.MonoBehaviour
{
  private const float fadeTime = 0.25f;

  private float targetAlpha;
  private System.Action onDone;

  public static void FadeIn(UnityEngine.GameObject window, System.Action callback = null)
  {
    window.SetActive(true);
    Fade(window, 1.0f, callback);
  }

  public static void FadeOut(UnityEngine.GameObject window, System.Action callback)
  {
    Fade(window, 0.0f, callback);
  }

  private static void Fade(UnityEngine.GameObject window, float alpha, System.Action callback)
  {
    WindowEffects effects = window.GetComponent<WindowEffects>();
    if (effects == null)
    {
      effects = window.AddComponent<WindowEffects>();
    }
    effects.targetAlpha = alpha;
    effects.onDone = callback;
    effects.enabled = true;
  }

  void Update()
  {
    UISprite sprite = GetComponent<UISprite>();
    float step = UnityEngine.Time.deltaTime / fadeTime;
    sprite.alpha = System.Math.Clamp(targetAlpha, sprite.alpha - step, sprite.alpha + step);
    if (sprite.alpha == targetAlpha)
    {
      enabled = false;
      if (targetAlpha == 0.0f)
      {
        gameObject.SetActive(false);
      }
      System.Action callback = onDone;
      onDone = null;
      if (callback != null)
      {
        callback();
      }
    }
  }
}
