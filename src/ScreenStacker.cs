using UnityEngine;

/// <summary>
/// Keeps one screen object on the menu's screen stack from OnShow until OnHide.
/// </summary>
public class ScreenStacker
{
    readonly ScreenStack.Type screenType;
    CancellationToken whileShown;

    public ScreenStacker(ScreenStack.Type screenType)
    {
        this.screenType = screenType;
    }

    /// <summary>
    /// Pushes the screen under its object's name. Showing again first takes the previous entry off.
    /// Without a menu (before it wakes or after it is gone) nothing is pushed.
    /// </summary>
    public void OnShow(GameObject screen)
    {
        EnsureHidden();

        if (!SingletonBehaviour<AlphaMenu>.HasInstance || AlphaMenu.Instance.OpenScreens == null)
        {
            return;
        }

        whileShown = new CancellationToken();
        AlphaMenu.Instance.OpenScreens.PushUntil(screen, screenType, whileShown);
    }

    public void OnHide()
    {
        EnsureHidden();
    }

    /// <summary>
    /// Takes the screen off the stack if it is on it; safe to call at any time.
    /// </summary>
    public void EnsureHidden()
    {
        if (whileShown != null)
        {
            whileShown.EnsureCancelled();
            whileShown = null;
        }
    }
}
