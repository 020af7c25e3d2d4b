using UnityEngine;

using System.Collections;
using System.Collections.Generic;

[RequireComponent(typeof(AGenericMenu))]
class CompetitiveModeSubmenuController : MonoBehaviour
{
    [SerializeField]
    AGenericMenu eventsMenu;

    [SerializeField]
    CompetitiveResponsesView challengeResponsesMenu;

    [SerializeField]
    CompetitiveResponseDetailsView openChallengeDetailsMenu;

    [SerializeField]
    ModeMenuController mainMenu;

    private bool isPopping = false;

    /// <summary>
    /// Stack of menus that is actually displayed on the screen.
    /// </summary>
    private Stack<AGenericMenu> openMenus = new Stack<AGenericMenu>();

    /// <summary>
    /// Queue of the menus that have yet to appear on the screen as part of this transition.
    /// </summary>
    private Queue<AGenericMenu> pendingPushes = new Queue<AGenericMenu>();

    /// <summary>
    /// Immediately pushes the responses to a given competitive challenge
    /// instance, based on its ID.
    /// </summary>
    public void TransitionToInstanceScreen(string challengeIDToView)
    {
        challengeResponsesMenu.SetChallengeIDToView(challengeIDToView);
        PushMenu(challengeResponsesMenu.Menu);
    }

    /// <summary>
    /// Immediately pushes a view of the details of a given competitive
    /// challenge response.
    /// </summary>
    public void TransitionToDetailsScreen(AlphaClient.CompetitiveChallengeInstance challenge,
                                          int index)
    {
        openChallengeDetailsMenu.Set(challenge, index);
        PushMenu(openChallengeDetailsMenu.Menu);
    }

    /// <summary>
    /// Transitions the user back to the competitive mode main screen.
    /// </summary>
    public void TransitionBack()
    {
        PopMenu();
    }

    /// <summary>
    /// Schedules a menu to push, so that this class owns the transition itself.
    /// </summary>
    /// <param name="childMenu">A child menu of ours to push.</param>
    public void TransitionTo(AGenericMenu childMenu)
    {
        PushMenu(childMenu);
    }

    void Awake()
    {
        // The child menus start hidden and are shown only through the menu stack.
        eventsMenu.gameObject.SetActive(false);
        challengeResponsesMenu.gameObject.SetActive(false);
        
        GetComponent<AGenericMenu>().Appeared += OnAppeared;
        GetComponent<AGenericMenu>().Hiding += OnHide;
    }

    void OnDestroy()
    {
        GetComponent<AGenericMenu>().Appeared -= OnAppeared;
        GetComponent<AGenericMenu>().Hiding -= OnHide;
    }

    void OnAppeared()
    {
        // The back button goes through TransitionBack while this submenu is showing, and OnHide
        // removes it again.
        InputManager.instance.PushCancelAction(TransitionBack);
        
        // check if we have a synchronized active challenge or not
        CompetitiveModeCache competCache = SingletonBehaviour<AlphaGame>.Instance.competModeCache;
        // Needs both a first server response and a non-null challenge. Otherwise a dialog explains
        // why the submenu is empty.
        bool canChooseNow = ! competCache.IsBeforeFirstResponse &&
            competCache.ActiveChallenge != null;
        if (canChooseNow) {
            ShowAppropriateFirstMenu(competCache.ActiveChallenge);
        } else if (competCache.IsBeforeFirstResponse) {
            const string detailsTooEarly = 
                "Whoops! Your Verses challenges aren't loaded yet. It shouldn't be much longer.\n\nIf this is a persistent problem, please contact support@studio.example.";
            new PopUpDialogRequest("compet too early", detailsTooEarly, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithCallback(OnTooEarlyResponse)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .Commit();
        }
        else
        {
            const string detailsMissingData = 
                "There was an error checking your Verses challenges.\n\nIf this is a persistent problem, please contact support@studio.example.";
            new PopUpDialogRequest("compet missing data", detailsMissingData, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithCallback(OnTooEarlyResponse)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .Commit();
        }
    }
    
    void ShowAppropriateFirstMenu(AlphaClient.CompetitiveModeData competData)
    {
        // The events menu is pushed on top of whatever the stack already holds. OnHide empties the
        // stack, so normally it is pushed first.
        PushMenu(eventsMenu);
    }

    private void OnTooEarlyResponse()
    {
        CompetitiveModeCache competCache =
            SingletonBehaviour<AlphaGame>.Instance.competModeCache;
        // Checks the cache state again when the dialog closes, so data that arrived in the
        // meantime opens the submenu instead of leaving.
        bool goBackToMenu = competCache.IsBeforeFirstResponse ||
            competCache.ActiveChallenge == null;
        if (goBackToMenu)
        {
            SingletonBehaviour<AlphaMenu>.Instance.modeMenu.TransitionBackToTopMenu();
        }
        else
        {
            ShowAppropriateFirstMenu(competCache.ActiveChallenge);
        }
    }

    void OnHide()
    {
        InputManager.instance.RemoveCancelAction(TransitionBack);
        pendingPushes.Clear();
        
        // pop the entire stack back off
        while (openMenus.Count > 0)
        {
            AGenericMenu topMenu = openMenus.Pop();
            topMenu.EnsureHidden();
        }
    }

    private void PushMenu(AGenericMenu newMenu)
    {
        pendingPushes.Enqueue(newMenu);
        // Only the first push of a batch starts the curtain coroutine. Later pushes join the queue
        // and are pushed after the same fade.
        if (pendingPushes.Count == 1)
        {
            // when transitioning a new batch of menus, fade to white and then push them
            StartCoroutine(WhiteThenPush());
        }
    }

    /// <summary>
    /// Coroutine that transitions the screen to a white curtain before pushing all
    /// queued menus.
    /// </summary>
    private IEnumerator WhiteThenPush()
    {
        CancellationToken whileCurtain = new CancellationToken();
        IEnumerator curtainLowerer = SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade,
                                                                     whileCurtain, true);
        yield return StartCoroutine(curtainLowerer);

        if (pendingPushes.Count == 0)
        {
            whileCurtain.Cancel();
            yield break;
        }

        // Only the current top is hidden; menus lower in the stack are already hidden.
        if (openMenus.Count > 0)
        {
            openMenus.Peek().EnsureHidden();
        }

        while (pendingPushes.Count > 0)
        {
            openMenus.Push(pendingPushes.Dequeue());
        }

        AGenericMenu topMenu = openMenus.Peek();
        // Only the top of the batch is run; menus pushed under it in the same batch wait until
        // they are popped back to.
        StartCoroutine(topMenu.Execute());
        whileCurtain.Cancel();
    }

    /// <summary>
    /// Pops the top menu off of the transition stack. If the
    /// current menu is the last on our stack, return to the top menu instead.
    /// </summary>
    private void PopMenu()
    {
        // A second back press during the fade is ignored, so one press cannot pop two menus.
        if (isPopping)
        {
            // already on it!
            return;
        }

        // With one menu or none on the stack, backing out leaves the submenu instead of popping.
        if (openMenus.Count > 1)
        {
            StartCoroutine(WhiteThenPop());
        }
        else
        {
            // return to menu
            mainMenu.TransitionBackToTopMenu();       
        }
    }

    /// <summary>
    /// Coroutine that transitions a white curtain before popping the
    /// top menu.
    /// </summary>
    private IEnumerator WhiteThenPop()
    {
        isPopping = true;
        CancellationToken whileCurtain = new CancellationToken();
        IEnumerator curtainLowerer = SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade,
                                                                     whileCurtain, true);
        yield return StartCoroutine(curtainLowerer);
        // Cleared once the fade finishes; another pop is accepted from here on.
        isPopping = false;

        (openMenus.Pop()).EnsureHidden();
        StartCoroutine((openMenus.Peek()).Execute());
        whileCurtain.Cancel();
    }
}
