/*
 * Shows one root menu per MenuMode plus the shared chrome, driven by AlphaGame events. Awake hides
 * every root and subscribes to boot and return; ShowMenu and UnsuspendMenu then subscribe to
 * CurrentMenuModeChanged, which OnNewMode answers by hiding the previous root and executing the
 * new one. IsVisible keeps the current root and the chrome alpha in step.
 */
using UnityEngine;

[RequireComponent(typeof(ModeMenuChromeController))]
class ModeMenuController : MonoBehaviour
{
    [SerializeField] AGenericMenu topMenu;

    [SerializeField] AGenericMenu chaptersMenu;

    [SerializeField] AGenericMenu offlineMenu;

    [SerializeField] AGenericMenu challengeMenu;

    [SerializeField] AGenericMenu specialMenu;

    [SerializeField] AGenericMenu treasureMenu;

    ModeMenuChromeController chrome;

    public bool IsVisible
    {
        get
        {
            return gameObject.activeInHierarchy && GetRootForMode(AlphaGame.CurrentMenuMode).IsVisible;
        }
        set
        {
            if(IsVisible == value)
            {
                return;
            }

            // Chrome alpha goes to 1 before the menu starts and to 0 only after it is hidden.
            if(value)
            {
                chrome.alpha = 1f;
            }

            var menu = GetRootForMode(AlphaGame.CurrentMenuMode);
            var currentMenuVisible = menu.gameObject.activeSelf;

            if(value != currentMenuVisible)
            {
                if(value)
                {
                    StartCoroutine(menu.Execute());
                }
                else
                {
                    menu.Hide();
                }
            }

            if(!value)
            {
                chrome.alpha = 0f;
            }
        }
    }

    public void TransitionToChildMenu(string newModeName)
    {
        var newMode = MenuModeUtils.FromString(newModeName);
        AlphaGame.RequestNewMenuMode(newMode);
    }

    public void TransitionBackToTopMenu()
    {
        AlphaGame.RequestNewMenuMode(MenuMode.None);
    }
    void Awake()
    {
        chrome = GetComponent<ModeMenuChromeController>();

        // Casts each index below MenuModeUtils.Count to MenuMode; indexes without a case map to
        // topMenu, and unassigned fields fail the Unity null check and are skipped.
        for(int i = 0; i < MenuModeUtils.Count; i++)
        {
            var menu = GetRootForMode((MenuMode)i);

            if(menu)
            {
                menu.gameObject.SetActive(false);
            }
        }

        SingletonBehaviour<AlphaGame>.Instance.BootingToMenu += ShowMenu;
        SingletonBehaviour<AlphaGame>.Instance.ReturnedToMenu += UnsuspendMenu;
        // If the current root already reports not visible, the setter returns at once.
        IsVisible = false;
    }

    void ShowMenu()
    {
        SubscribeToNewModes();

        // Boot counts as a change from None: for Chapter, topMenu is hidden if active and the
        // chapters root runs; for None both roots match, which leaves the IsVisible line below to
        // start the top menu.
        OnNewMode(MenuMode.None, AlphaGame.CurrentMenuMode);

        IsVisible = true;
    }

    void UnsuspendMenu()
    {
        SubscribeToNewModes();

        IsVisible = true;

        var menu = GetRootForMode(AlphaGame.CurrentMenuMode);
        menu.SendMessage("OnMenuModeUnsuspend", SendMessageOptions.DontRequireReceiver);
    }

    void SubscribeToNewModes()
    {
        // Removing first keeps a single subscription when both the boot and return events fire.
        AlphaGame.CurrentMenuModeChanged -= OnNewMode;
        AlphaGame.CurrentMenuModeChanged += OnNewMode;
    }

    void OnDisable()
    {
        // Mode changes while disabled are ignored until ShowMenu or UnsuspendMenu subscribes
        // again.
        AlphaGame.CurrentMenuModeChanged -= OnNewMode;
    }

    void OnDestroy()
    {
        if(!SingletonBehaviour<AlphaGame>.HasInstance)
        {
            return;
        }

        var gc = SingletonBehaviour<AlphaGame>.Instance;

        AlphaGame.CurrentMenuModeChanged -= OnNewMode;
        gc.BootingToMenu -= ShowMenu;
        gc.ReturnedToMenu -= UnsuspendMenu;
    }

    AGenericMenu GetRootForMode(MenuMode mode)
    {
        switch(mode)
        {
        case MenuMode.None:
            return topMenu;
        case MenuMode.Chapter:
            return chaptersMenu;
        case MenuMode.Offline:
            return offlineMenu;
        case MenuMode.Competitive:
            return challengeMenu;
        case MenuMode.Special:
            return specialMenu;
        case MenuMode.Treasure:
            return treasureMenu;
        default:
            return topMenu;
        }
    }

    void OnNewMode(MenuMode lastMode, MenuMode newMode)
    {
        Debug.Log("transitioning from " + lastMode + " to " + newMode);

        var lastMenu = GetRootForMode(lastMode);
        var newMenu = GetRootForMode(newMode);

        // Two modes mapped to the same root, such as two unmapped ones, need no transition.
        if(lastMenu == newMenu)
        {
            return;
        }

        if(lastMenu.gameObject.activeSelf)
        {
            lastMenu.Hide();
        }

        StartCoroutine(newMenu.Execute());
        newMenu.SendMessage("OnMenuModeEnter", SendMessageOptions.DontRequireReceiver);
    }
}
