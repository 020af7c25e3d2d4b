using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The screens open in the menu, oldest first. Each screen stays on the stack until the token it
/// was pushed with is cancelled, wherever it sits in the stack; the newest screen is the current
/// one.
/// </summary>
public class ScreenStack
{
    public enum Type
    {
        // A mode's root screen: it does not take the player away from the base of the menu.
        TopLevelMenu,
        ChildMenu,
        Dialog,
    }

    class OpenScreen
    {
        public string Name;
        public Type ScreenType;
        public CancellationToken Token;
        public Action OnPopped;
    }

    readonly List<OpenScreen> screens = new List<OpenScreen>();

    /// <summary>
    /// Raised with the name of the screen that became the current one, when a screen is pushed and
    /// when the screen above it is popped.
    /// </summary>
    public event Action<string> EnteredScreen;

    /// <summary>
    /// Pushes a screen that stays open until whileOpen is cancelled. An already cancelled token
    /// pushes nothing. A token that is pushed again (after a Reset dropped its handlers) first
    /// takes its earlier screen off.
    /// </summary>
    public void PushUntil(string screenName, Type screenType, CancellationToken whileOpen)
    {
        if (whileOpen.IsCancelled)
        {
            return;
        }

        for (int i = screens.Count - 1; i >= 0; --i)
        {
            if (screens[i].Token == whileOpen)
            {
                whileOpen.OnCancel -= screens[i].OnPopped;
                screens.RemoveAt(i);
            }
        }

        var screen = new OpenScreen { Name = screenName, ScreenType = screenType, Token = whileOpen };
        screen.OnPopped = () => Pop(screen);
        whileOpen.OnCancel += screen.OnPopped;
        screens.Add(screen);

        RaiseEnteredScreen(screenName);
    }

    /// <summary>
    /// Pushes the screen under the name of its object.
    /// </summary>
    public void PushUntil(GameObject screenObject, Type screenType, CancellationToken whileOpen)
    {
        PushUntil(screenObject.name, screenType, whileOpen);
    }

    /// <summary>
    /// The name of the newest open screen, or an empty string when none is open.
    /// </summary>
    public string GetCurrentScreenName()
    {
        return screens.Count > 0 ? screens[screens.Count - 1].Name : string.Empty;
    }

    /// <summary>
    /// True while at most one child menu or dialog is open above the top-level menus: the player
    /// is on a mode's main screen, not in a submenu or a dialog on top of it.
    /// </summary>
    public bool IsNearBaseOfStack()
    {
        int depth = 0;
        for (int i = 0; i < screens.Count; ++i)
        {
            if (screens[i].ScreenType != Type.TopLevelMenu)
            {
                ++depth;
            }
        }
        return depth <= 1;
    }

    void Pop(OpenScreen screen)
    {
        screen.Token.OnCancel -= screen.OnPopped;

        int index = screens.IndexOf(screen);
        if (index < 0)
        {
            return;
        }

        bool wasCurrent = index == screens.Count - 1;
        screens.RemoveAt(index);

        if (wasCurrent && screens.Count > 0)
        {
            RaiseEnteredScreen(GetCurrentScreenName());
        }
    }

    void RaiseEnteredScreen(string screenName)
    {
        if (EnteredScreen != null)
        {
            EnteredScreen(screenName);
        }
    }
}
