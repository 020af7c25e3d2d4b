/*
 * Wraps another menu controller and cancels it if the menu mode starts changing while it runs.
 * Execute listens for that change only while the wrapped coroutine runs; Cancel and Hide forward
 * to the wrapped menu and stop listening, so a later mode change cannot cancel it again.
 */
using System.Collections;

internal class CancellableMenuController : IMenuController {
    IMenuController menu;
    
    public CancellableMenuController(IMenuController menuToWrap) {
        menu = menuToWrap;
    }
    
    public IEnumerator Execute() {
        AlphaGame.CurrentMenuModeChanging += OnModeChange;
        
        yield return SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(menu.Execute());

        AlphaGame.CurrentMenuModeChanging -= OnModeChange;
    }

    public bool IsCanceled()
    {
        return this.menu.IsCanceled();
    }

    public void Cancel()
    {
        this.menu.Cancel();
        AlphaGame.CurrentMenuModeChanging -= OnModeChange;
    }

    public void Hide()
    {
        this.menu.Hide();
        AlphaGame.CurrentMenuModeChanging -= OnModeChange;
    }

    public bool CanCancelBackToThis { get { return this.menu.CanCancelBackToThis; } }

    void OnModeChange(MenuMode oldMode, MenuMode newMode)
    {
        Cancel();
    }
}
