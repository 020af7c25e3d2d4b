/*
 * Coordinates the main menu as a singleton Unity component. It subscribes to game-wide events in
 * Awake and unsubscribes in OnDestroy, tracks unread news and whether the last match gave a bear
 * reward, and picks which post-match dialog to register. DoBearMenu builds a list of
 * IMenuController steps (paywall, boss taunt, bear selection, reward tease), runs them one at a
 * time between curtain fades, and steps back on cancel to the nearest step that accepts a return.
 * A composed onMatchCancel delegate undoes the selection and the energy escrow when the sequence
 * is abandoned or the app quits. The nested controllers adapt menus and pop-ups to the shared
 * Execute/IsCanceled/Cancel/Hide/CanCancelBackToThis contract.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using PathologicalGames;
using SbJson = System.Collections.Generic.Dictionary<string, object>;
using SbJsonArray = System.Collections.Generic.List<object>;

/// <summary>
/// Singleton menu hub. The nested controllers reach bearSelectionMenu and the popup-result events
/// through AlphaMenu.Instance, so they depend on this instance existing.
/// </summary>
internal class AlphaMenu : SingletonBehaviour<AlphaMenu>
{
    public event Action<MatchEventInstance, AlphaMatchDefinition> EventSelected;
    public event Action EventCancelled;
    public event Action<bool> CoinStoreShownWithAds;
    public event Action<bool> CompletedRateGamePopup;
    public event Action<bool> CompletedEnjoyingGamePopup;
    public event Action<bool> CompletedGiveFeedbackPopup;
    public event Action<string> BlockedWhileOffline;
    public event Action<int> EmailRequestMade;
    /// <summary>
    /// Adding or removing a handler goes straight to newsletterDialog's event, so no handlers are
    /// stored here and newsletterDialog must be assigned before anyone subscribes.
    /// </summary>
    public event Action<string> EmailSubmitted
    {
        add { this.newsletterDialog.EmailSubmitted += value; }
        remove { this.newsletterDialog.EmailSubmitted -= value; }
    }
    /// <summary>
    /// A C# event can only be raised inside its declaring class, so these public wrappers let other
    /// code fire CoinStoreShownWithAds and BlockedWhileOffline.
    /// </summary>
    public void InvokeCoinStoreShownWithAds(bool isAdsAvailable)
    {
        if (CoinStoreShownWithAds != null)
        {
            CoinStoreShownWithAds(isAdsAvailable);
        }
    }
    public void InvokeBlockedWhileOffline(string location)
    {
        if (BlockedWhileOffline != null)
        {
            BlockedWhileOffline(location);
        }
    }

    public ModeMenuController modeMenu;
    public BearSelection bearSelectionMenu;
    public NotificationBear notificationBear;
    public NotEnoughEnergyMenu needEnergyMenu;
    public PopUpDialog dialog;
    public OptionsMenu optionsMenu;
    public GenericDialog newsMenu;
    [SerializeField] private GenericDialog coinStore;
    public string coinStoreTitle = string.Empty;
    public GenericDialog eventDetailsMenu;
    public BossTauntScreen bossTauntScreen;
    public LeagueTransitionMenu leagueTransitionMenu;
	public UIConstants uiConstants;
    [SerializeField] private RewardTeaseMenu rewardTeaseMenu;
    [SerializeField] private BearCollectionView collectionScreen;
    [SerializeField] private NewsletterSignup newsletterDialog;
    [SerializeField] private PathologicalGames.SpawnPool menuPool;

    public ScreenStack OpenScreens { get; private set; }
    public PathologicalGames.SpawnPool Pool { get { return this.menuPool; } }
    /// <summary>
    /// Idle means all three hold at once: the mode menu is visible, input is allowed, and the
    /// screen stack is near its base.
    /// </summary>
    public bool IsIdleInMenu
    {
        get
        {
            return modeMenu.IsVisible && InputManager.instance.IsInputAllowed && this.OpenScreens.IsNearBaseOfStack();
        }
    }
    /// <summary>
    /// Polls once per frame so a caller can yield on it and resume on the first idle frame. It
    /// never finishes if the menu never becomes idle.
    /// </summary>
    public IEnumerator WaitForIdleInMenu()
    {
        while (!IsIdleInMenu) yield return null;
    }

    /// <summary>
    /// One shared instance is passed to LowerCurtain by ShowMenuCoroutine, ShowEnergyMenuCoroutine
    /// and DoBearMenu, and each cancels it once the curtain is down. It is reused rather than
    /// recreated per call.
    /// </summary>
    private CancellationToken curtainDownToken = new CancellationToken();
    private IMenuController enjoyingGameDialog = new EnjoyingGameDialogController();
    /// <summary>
    /// Built up by DoBearMenu while a pre-match sequence runs. It is invoked when the sequence is
    /// abandoned or the app quits, and set to null once a match starts or after it has been
    /// invoked.
    /// </summary>
    private Action onMatchCancel;
    /// <summary>
    /// Reset on match start and set from the completed match's reward. RegisterPostMatchMenu reads
    /// it to decide whether the enjoying-game prompt is due.
    /// </summary>
    private bool isBearReward = false;
    public AlphaMatchDefinition MatchInSelection { get; private set; }
    public EnableNotificationsRequestController NotificationsRequester { get; private set; }
    
    /// <summary>
    /// Seeds the screen stack with a top-level "AlphaBear" entry before the singleton base runs.
    /// Every subscription made here is undone in OnDestroy.
    /// </summary>
    protected override void Awake()
    {
        OpenScreens = new ScreenStack();
        OpenScreens.PushUntil("AlphaBear", ScreenStack.Type.TopLevelMenu, new CancellationToken());

        base.Awake();

        coinStore.gameObject.SetActive(true);
        eventDetailsMenu.gameObject.SetActive(true);
        dialog.gameObject.SetActive(true);
        rewardTeaseMenu.gameObject.SetActive(true);

        AlphaGame.Instance.IAP_Managing.StoreInitialized += OnStoreInit;
        AlphaGame.Instance.RegisterPostMatchMenu(leagueTransitionMenu);
        AlphaGame.Instance.StartedMatch += OnMatchStarted;
        AlphaGame.Instance.news.OnNewsArrived += OnNewsArrived;
        AlphaGame.Instance.news.OnNewsRead += OnNewsRead;
        AlphaGame.Instance.ReturningToMenu += RegisterPostMatchMenu;
        AlphaGame.Instance.ReturnedToMenu += OnReturnedToMenu;
        AlphaGame.Instance.MatchCompleted += OnMatchComplete;
        NotificationsRequester = new EnableNotificationsRequestController();
    }

    /// <summary>
    /// Unsubscribes only while the AlphaGame singleton still exists, so tearing down after
    /// AlphaGame is gone does not touch a missing instance.
    /// </summary>
    protected override void OnDestroy()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            AlphaGame.Instance.IAP_Managing.StoreInitialized -= OnStoreInit;
            AlphaGame.Instance.UnregisterPostMatchMenu(leagueTransitionMenu);
            AlphaGame.Instance.StartedMatch -= OnMatchStarted;
            AlphaGame.Instance.news.OnNewsArrived -= OnNewsArrived;
            AlphaGame.Instance.news.OnNewsRead -= OnNewsRead;
            AlphaGame.Instance.ReturningToMenu -= RegisterPostMatchMenu;
            AlphaGame.Instance.ReturnedToMenu -= OnReturnedToMenu;
            AlphaGame.Instance.MatchCompleted -= OnMatchComplete;
        }
        base.OnDestroy();
    }

    /// <summary>
    /// Hides instantly with no curtain transition: the mode menu is flagged hidden, then the whole
    /// object is deactivated.
    /// </summary>
    public void QuickHide()
    {
        modeMenu.IsVisible = false;
        gameObject.SetActive(false);
    }

    private void OnMatchStarted(AlphaMatch match)
    {
        isBearReward = false;
    }

    /// <summary>
    /// Raises EmailRequestMade with -1 rather than an index from the newsletter controller, then
    /// runs the dialog as a coroutine.
    /// </summary>
    public void OpenNewsletterSignup()
    {
        TriggerNewsletterSignupCallback(-1);
        StartCoroutine(newsletterDialog.Execute());
    }

    public void TriggerNewsletterSignupCallback(int requestIndex)
    {
        if (EmailRequestMade != null)
        {
            EmailRequestMade(requestIndex);
        }
    }

    /// <summary>
    /// A null reward leaves isBearReward at the false value set by OnMatchStarted.
    /// </summary>
    private void OnMatchComplete(int score, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition matchDef)
    {
        if (reward != null)
        {
            isBearReward = reward.IsBearReward;
        }
    }

    /// <summary>
    /// Runs on ReturningToMenu and registers at most one dialog. Offline mode registers nothing.
    /// The PleaseRater check gates the enjoying-game dialog and is forced false on Facebook.
    /// Otherwise the newsletter dialog is registered only for a positive due index: GetDueRequest
    /// returning 0 registers nothing, while 2 registers newsletterDialog.
    /// </summary>
    private void RegisterPostMatchMenu()
    {
        if (AlphaGame.CurrentMenuMode == MenuMode.Offline)
        {
            return;
        }

        bool newsletterDue = MetaGameService.Instance.PleaseRater.IsNewsletterDueGivenIsBearReward(isBearReward);
        if (PlatformSpecifics.IsFacebook())
        {
            newsletterDue = false;
        }
        if (newsletterDue)
        {
            AlphaGame.Instance.RegisterPostMatchMenu(enjoyingGameDialog);
        }
        else
        {
            int requestIndex = MetaGameService.Instance.NewsletterController.GetDueRequest();
            // Zero and negative indices are treated as no due request.
            if (requestIndex > 0)
            {
                AlphaGame.Instance.RegisterPostMatchMenu(newsletterDialog);
            }
        }
    }

    /// <summary>
    /// Both dialogs are unregistered unconditionally, so neither carries over to the next return
    /// from a match.
    /// </summary>
    private void OnReturnedToMenu()
    {
        modeMenu.IsVisible = true;
        UnregisterPostMatchMenu();
    }

    private void UnregisterPostMatchMenu()
    {
        AlphaGame.Instance.UnregisterPostMatchMenu(enjoyingGameDialog);
        AlphaGame.Instance.UnregisterPostMatchMenu(newsletterDialog);
    }

    /// <summary>
    /// Lowers a fade curtain with its own local token and runs the callback once LowerCurtain has
    /// completed. It then shows the mode menu and cancels the token it passed, so it does not touch
    /// the shared curtainDownToken.
    /// </summary>
    private IEnumerator WhiteCurtainTowardsMenuThen(Action callbackOnCurtainUp)
    {
        CancellationToken curtainDown = new CancellationToken();
        yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDown, true));

        if (callbackOnCurtainUp != null) callbackOnCurtainUp();

        modeMenu.IsVisible = true;
        curtainDown.Cancel();
    }

    /// <summary>
    /// Same curtain sequence without changing mode menu visibility. Callers use it to run an action
    /// behind a faded screen.
    /// </summary>
    public IEnumerator WhiteCurtainThen(Action callbackOnCurtainDown)
    {
        CancellationToken curtainDown = new CancellationToken();
        yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDown, true));

        if (callbackOnCurtainDown != null) callbackOnCurtainDown();

        curtainDown.Cancel();
    }

    public void OpenCollectionScreen()
    {
        this.collectionScreen.Open();
    }

    /// <summary>
    /// Adapter for boolean result callbacks: the store opens only when isSuccess is true.
    /// </summary>
    public void OpenStoreOnSuccess(bool isSuccess, string title)
    {
        if (isSuccess)
        {
            OpenCoinStore(title);
        }
    }

    /// <summary>
    /// The title is stored in the public coinStoreTitle before the store dialog is shown. Without a
    /// connection the store stays closed and a pop-up explains why.
    /// </summary>
    public void OpenCoinStore(string title)
    {
        if (AlphaGame.Instance.internet.IsConnected)
        {
            coinStoreTitle = title;
            coinStore.Show();
        }
        else
        {
            // The connection status enum is cast to int, so the message shows its numeric value.
            new PopUpDialogRequest("nointernet-nobuy", "You cannot buy coins right now because you have no internet connection\n\nNetwork Error:" + (int)AlphaGame.Instance.internet.CurrentConnectionStatus, PopUpPriority.Info)
                .WithNoLabel("GO BACK", PopUpIcon.Cross)
                .Commit();
        }
    }

    /// <summary>
    /// Returns at once. matchStarting or matchCancelled is called later by DoBearMenu, depending on
    /// how the pre-match sequence ends.
    /// </summary>
    public void StartNewMatch(AlphaMatchDefinition def, MatchEventInstance ev, Action matchStarting, Action matchCancelled)
    {
        StartCoroutine(DoBearMenu(def, ev, matchStarting, matchCancelled));
    }

    /// <summary>
    /// Options always open. The news dialog opens as well only while newsToRead is set by
    /// OnNewsArrived and not yet cleared by OnNewsRead.
    /// </summary>
    public void ShowOptionsOrNews()
    {
        optionsMenu.Show();

        if (this.newsToRead)
        {
            this.newsMenu.Show();
        }
    }

    public void ShowMenu(IMenuController menu, Curtain.Drop curtainDrop)
    {
        StartCoroutine(ShowMenuCoroutine(menu, curtainDrop));
    }

    /// <summary>
    /// Runs a menu behind curtain fades: lower the curtain, hide the mode menu, run the menu to
    /// completion, then fade again and hide the menu while the screen is covered.
    /// </summary>
    public IEnumerator ShowMenuCoroutine(IMenuController menu, Curtain.Drop curtainDrop)
    {
        yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(curtainDrop, curtainDownToken, true));

        LoadingController loader = FindObjectOfType<LoadingController>();
        while (loader != null)
        {
            yield return null;
        }

        // The mode menu is hidden only after the curtain is down, so the switch is not visible.
        curtainDownToken.Cancel();
        modeMenu.IsVisible = false;

        yield return StartCoroutine(menu.Execute());

        // The menu is hidden from inside the curtain callback, so it disappears while the screen
        // is faded.
        yield return StartCoroutine(WhiteCurtainTowardsMenuThen(delegate {
            menu.Hide();
        }));
    }

    /// <summary>
    /// Returns silently when ads have been removed by purchase. Demo builds skip the access check.
    /// Otherwise, any result other than OK shows a pop-up whose callback asks the internet checker
    /// to retry.
    /// </summary>
    public void ShowEnergyMenu()
    {
        if (MetaGameService.Instance.GetIAPRemovedAds())
        {
            return;
        }

        AlphaGame.AccessAbility accessAbility = AlphaGame.Instance.CanSpendOrBuyCoins();
        if (PlatformSpecifics.IsDemo())
            accessAbility = AlphaGame.AccessAbility.OK;
        Debug.Log("got spend ability " + accessAbility);

        if (accessAbility != AlphaGame.AccessAbility.OK)
        {
            string msg = AlphaGame.GetCantAccessMessage(accessAbility, "enter the Honey menu");
            new PopUpDialogRequest("nointernet-nohoney", msg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithCallback(AlphaGame.Instance.internet.RequestRetry)
                .Commit();
            return;
        }

        StartCoroutine(ShowEnergyMenuCoroutine());
    }

    /// <summary>
    /// Opens the energy paywall outside a match flow: PrepareForShow gets a cost of 0 and false,
    /// unlike DoBearMenu, which passes the entry cost and true.
    /// </summary>
    private IEnumerator ShowEnergyMenuCoroutine()
    {
        yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDownToken, true));
        curtainDownToken.Cancel();
        modeMenu.IsVisible = false;
        needEnergyMenu.PrepareForShow(0, false);

        PaywallController paywallController = new PaywallController(needEnergyMenu);
        // While the paywall runs, the back/cancel input is routed to it. The action is removed
        // afterwards so it does not outlive the menu.
        InputManager.instance.PushCancelAction(paywallController.Cancel);
        yield return StartCoroutine(paywallController.Execute());
        InputManager.instance.RemoveCancelAction(paywallController.Cancel);

        yield return StartCoroutine(WhiteCurtainTowardsMenuThen(null));
        paywallController.Hide();
    }

    /// <summary>
    /// When the app quits during a pre-match sequence, the cancel chain still runs, so escrow is
    /// refunded and listeners are notified.
    /// </summary>
    void OnApplicationQuit()
    {
        if (onMatchCancel != null) onMatchCancel();
    }

    /// <summary>
    /// Drives the pre-match flow for one event: fill def from the event, build the step list, run
    /// the steps with back-navigation, check coin spending, then start the match or run the cancel
    /// chain.
    /// </summary>
    private IEnumerator DoBearMenu(AlphaMatchDefinition def, MatchEventInstance ev, Action matchStarting, Action matchCancelled)
    {
        // Boss events take rewards from the cache for the current remote config public version.
        // Other events use the rewards defined on the event.
        if (AlphaGame.Instance.events.IsCurrentBoss(ev.Event))
        {
            int currentConfigVersion = SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles.PublicVersion;
            def.Rewards = MetaGameService.Instance.CachedRewards.FindRewardsForEvent(ev.Event, currentConfigVersion);
        }
        else
        {
            def.Rewards = ev.Event.Rewards;
        }

        def.BaseScore = ev.Event.BaseScore;
        def.EventName = ev.Event.DisplayName;
        def.EventDesc = ev.Event.Description;

        // MatchInSelection is set before EventSelected fires, so listeners already see the
        // selected definition.
        MatchInSelection = def;
        if (EventSelected != null) EventSelected(ev, def);
        this.onMatchCancel = matchCancelled;
        // Combining with EventCancelled captures its current invocation list. Handlers subscribed
        // later are not called for this sequence, and a null event adds nothing.
        this.onMatchCancel += this.EventCancelled;
        // Runs last in the chain: it shows the mode menu again, refunds escrowed energy and clears
        // the selection.
        this.onMatchCancel += delegate {
            modeMenu.IsVisible = true;
            MetaGameService.Instance.RefundPreMatchEscrow();
            MatchInSelection = null;
        };
        List<IMenuController> menus = new List<IMenuController>();
        // Heightened internet checks last while this token is live. It is cancelled either through
        // onMatchCancel or just before the match starts.
        CancellationToken preMatchSequenceInProgress = new CancellationToken();
        this.onMatchCancel += preMatchSequenceInProgress.Cancel;
        AlphaGame.Instance.internet.RequestHightenedChecksWhile(preMatchSequenceInProgress);

        MetaGameService meta = MetaGameService.Instance;
        EnergyController energyController = AlphaGame.Instance.energyController;
        int energyEntryCost = energyController.GetEntryCostOfEvent(ev.Event);

        bool isEnergyPlayer = energyController.IsEnergyPlayer;
        // For example, an energy player facing a cost of 5 with Energy 3 needs the energy paywall.
        // For a non-energy player, the free-play wall applies only to non-tutorial free-currency
        // events when ads are not removed and no free entry is available.
        bool isEnergyPaywallRequired = isEnergyPlayer && (energyEntryCost > MetaGameService.Instance.Energy);
        bool isFreePlayWallReqired = !isEnergyPlayer && !def.Rules.IsTutorial && ev.Event.IsFreeCurrencyEntry && !meta.GetIAPRemovedAds() && !meta.IsFreeEntryAvailable();
        bool isPaywallRequired = isEnergyPaywallRequired || isFreePlayWallReqired;

        // Without a connection, a paywall cannot be passed, so the only step is a pop-up. Its own
        // controller always reports cancelled and refuses return.
        if (!AlphaGame.Instance.internet.IsConnected && isPaywallRequired)
        {
            menus.Add(new CancellableMenuController(new PopUpDialogController("nointernet-noplay", "Sorry, you don't have enough honey to play this event.\n\nConnect to the internet for ways to earn more honey, or wait a while for it to recharge.")));
        }
        else
        {
            // With a paywall, the energy cost is escrowed by a later step, after the paywall step
            // completes without cancel. Without one, a positive cost is escrowed right away.
            if (isEnergyPaywallRequired)
            {
                needEnergyMenu.PrepareForShow(energyEntryCost, true);
                menus.Add(new CancellableMenuController(new PaywallController(needEnergyMenu)));
                // Runs only when the loop reaches it, which happens after the paywall step ends
                // uncancelled. No escrow is added when ads have been removed.
                InterMenuFunction escrowEnergyCostAfterAdWall = new InterMenuFunction(delegate()
                {
                    if (!meta.GetIAPRemovedAds()) meta.AddPreMatchEnergyEscrow(energyEntryCost);
                });
                menus.Add(escrowEnergyCostAfterAdWall);
            }
            else if (energyEntryCost > 0)
            {
                MetaGameService.Instance.AddPreMatchEnergyEscrow(energyEntryCost);
            }

            if (bossTauntScreen.IsShownFor(ev.Event))
            {
                bossTauntScreen.SetForBoss(ev.Event);
                menus.Add(new CancellableMenuController(bossTauntScreen.Menu));
            }

            // Offline mode turns off bear selection on def.Rules itself. Both the step list and
            // the later commit of selections read this flag.
            if (AlphaGame.CurrentMenuMode == MenuMode.Offline)
            {
                def.Rules.CanSelectBears = false;
            }

            if (def.Rules.CanSelectBears)
            {
                int bearSelectCount = def.Rules.MaxBearsSelected;
                Rarity[] restrictedRarities = def.Rules.SelectionRestrictedRarities;
                menus.Add(new CancellableMenuController(new BearSelectionMenuController(bearSelectCount, def.EventWeakAffinity, restrictedRarities)));
            }

            if (rewardTeaseMenu.IsTeaseAvailable)
            {
                menus.Add(new CancellableMenuController(new GenericDialogController(rewardTeaseMenu.Dialog)));
            }
        }

        // Each step runs between two fades, with its Cancel bound to the back input. A completed
        // step advances menuPos. A cancelled step moves back to the nearest earlier step with
        // CanCancelBackToThis and reruns it. For example, if a cancel at step 2 finds steps 1 and
        // 0 refusing return, menuPos goes 1, 0, -1 and the sequence is abandoned.
        int menuPos = 0;
        while (menuPos < menus.Count)
        {
            yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDownToken, true));
            modeMenu.IsVisible = false;
            curtainDownToken.Cancel();

            InputManager.instance.PushCancelAction(menus[menuPos].Cancel);
            yield return StartCoroutine(menus[menuPos].Execute());
            InputManager.instance.RemoveCancelAction(menus[menuPos].Cancel);

            yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDownToken, true));
            curtainDownToken.Cancel();
            menus[menuPos].Hide();

            if (menus[menuPos].IsCanceled())
            {
                // The do-while decrements at least once, so the cancelled step is never picked as
                // its own return target.
                do menuPos--;
                while (menuPos >= 0 && !menus[menuPos].CanCancelBackToThis);

                if (menuPos < 0)
                {
                    // The chain is set to null after running, so OnApplicationQuit cannot run it a
                    // second time.
                    if (this.onMatchCancel != null)
                    {
                        this.onMatchCancel();
                        this.onMatchCancel = null;
                    }
                    yield break;
                }
            }
            else
            {
                menuPos++;
            }
        }
        // After all steps, events with a positive coin entry cost need a spend check. NotOnline
        // forces the reconnect dialog, and other failures show a pop-up. Either way the cancel
        // chain runs and no match starts.
        AlphaGame.AccessAbility spendAbility = AlphaGame.Instance.CanSpendOrBuyCoins();
        if (ev.Event.EntryCurrencyCost > 0 && spendAbility != AlphaGame.AccessAbility.OK)
        {
            if (spendAbility == AlphaGame.AccessAbility.NotOnline)
            {
                AlphaGame.Instance.antiTimeScumming.ForceReconnectDialog();
            }
            else
            {
                string message = AlphaGame.GetCantAccessMessage(spendAbility, "spend coins on this event");
                new PopUpDialogRequest("nointernet-noplay", message, PopUpPriority.Info)
                    .WithYesLabel("OK", PopUpIcon.Check)
                    .WithModifiers(PopUpDialog.Modifiers.ShowCurrencyLabel)
                    .Commit();
            }

            if (this.onMatchCancel != null)
            {
                this.onMatchCancel();
                this.onMatchCancel = null;
            }
            yield break;
        }

        // Bear selections are committed only now, after every step has passed, and are applied to
        // def as modifiers.
        if (def.Rules.CanSelectBears)
        {
            bearSelectionMenu.CommitSelections();
            def.AddModifiersFromBears(bearSelectionMenu.SelectedBears);
        }

        // Ends the heightened internet checks before control passes to the match.
        preMatchSequenceInProgress.Cancel();

        if (matchStarting != null) matchStarting();

        AlphaGame.Instance.StartNewMatch(def);
        // Cleared after the match starts, so quitting mid-match does not refund escrow or report a
        // cancel.
        this.onMatchCancel = null;
    }

    /// <summary>
    /// Starts the Soomla store's in-app billing service in the background once the IAP store
    /// reports it is initialized.
    /// </summary>
    private void OnStoreInit()
    {
        Soomla.Store.SoomlaStore.StartIabServiceInBg();
    }

    private void OnNewsArrived()
    {
        newsToRead = true;
    }

    private void OnNewsRead()
    {
        newsToRead = false;
    }

    /// <summary>
    /// Set by OnNewsArrived, cleared by OnNewsRead, and read by ShowOptionsOrNews.
    /// </summary>
    private bool newsToRead = false;

    /// <summary>
    /// Activates a paywall menu and waits until its finished or canceled flag is set. It is never a
    /// return target, so backing up passes over it.
    /// </summary>
    class PaywallController : IMenuController
    {
        PaywallMenu instance;

        public PaywallController(PaywallMenu instanceToControl)
        {
            this.instance = instanceToControl;
        }

        public IEnumerator Execute()
        {
            instance.gameObject.SetActive(true);
            while (!instance.finished && !instance.canceled) yield return null;
        }

        public bool IsCanceled()
        {
            return instance.canceled;
        }

        public void Cancel()
        {
            instance.Cancel();
        }

        public void Hide()
        {
            instance.gameObject.SetActive(false);
        }

        public bool CanCancelBackToThis { get { return false; } }
    }

    /// <summary>
    /// Looks up bearSelectionMenu through the singleton on every call instead of keeping a
    /// reference. Each Execute reapplies count, affinity and rarity restrictions, so returning to
    /// this step rebuilds the selection screen. It accepts return from later steps.
    /// </summary>
    class BearSelectionMenuController : IMenuController
    {
        int bearSelectionCount;
        Affinity? eventAffinity;
        Rarity[] restrictedRarities;

        public BearSelectionMenuController(int _bearSelectionCount, Affinity? _evAffinity, Rarity[] _restritedRarities)
        {
            this.bearSelectionCount = _bearSelectionCount;
            this.eventAffinity = _evAffinity;
            this.restrictedRarities = _restritedRarities;
        }

        public IEnumerator Execute()
        {
            var instance = AlphaMenu.Instance.bearSelectionMenu;
            instance.gameObject.SetActive(true);
            instance.OnShow(bearSelectionCount, eventAffinity, restrictedRarities);
            while (!instance.finished && !instance.canceled) yield return null;
        }

        public bool IsCanceled()
        {
            return AlphaMenu.Instance.bearSelectionMenu.canceled;
        }

        public void Cancel()
        {
            AlphaMenu.Instance.bearSelectionMenu.SetCanceled();
        }

        public void Hide()
        {
            // OnClose runs while the object is still active, before it is deactivated.
            AlphaMenu.Instance.bearSelectionMenu.OnClose();
            AlphaMenu.Instance.bearSelectionMenu.gameObject.SetActive(false);
        }

        public bool CanCancelBackToThis { get { return true; } }
    }

    class GenericDialogController : IMenuController
    {
        GenericDialog dialog;
        public GenericDialogController(GenericDialog d)
        {
            this.dialog = d;
        }

        /// <summary>
        /// Shows the dialog, lets two frames pass, then polls until it is no longer visible.
        /// Cancellation is read from LastResult afterwards, and Hide has nothing to do.
        /// </summary>
        public IEnumerator Execute()
        {
            dialog.Show();
            yield return null;
            yield return null;
            while (dialog.IsVisible)
            {
                yield return null;
            }
        }

        public bool IsCanceled()
        {
            return dialog.LastResult == GenericDialog.State.Cancelled;
        }

        public void Cancel()
        {
            dialog.Cancel();
        }

        public void Hide()
        {
        }

        public bool CanCancelBackToThis { get { return true; } }
    }
    
    /// <summary>
    /// Shows a one-button pop-up and waits for its callback. IsCanceled always returns true, so
    /// finishing this step always counts as a cancel, and CanCancelBackToThis is false.
    /// </summary>
    class PopUpDialogController : IMenuController
    {
        string id;
        string msgText;
        bool isComplete;

        public PopUpDialogController(string id, string msgText)
        {
            this.msgText = msgText;
            this.id = id;
        }

        public IEnumerator Execute()
        {
            // Reset on each run, so a repeat Execute waits for a new callback.
            isComplete = false;
            new PopUpDialogRequest(id, msgText, PopUpPriority.Info)
                .WithNoLabel("GO BACK", PopUpIcon.Cross)
                .WithCallback(OnComplete)
                .Commit();

            while (!isComplete)
            {
                yield return null;
            }
        }

        public void Hide()
        {

        }

        public bool IsCanceled()
        {
            return true;
        }

        public void Cancel()
        {
            // Cancel marks completion directly, which ends the Execute wait the same way the
            // pop-up callback would.
            OnComplete(false);
        }

        public bool CanCancelBackToThis { get { return false; } }

        private void OnComplete(bool success)
        {
            isComplete = true;
        }
    }
    
    /// <summary>
    /// Wraps an action as a sequence step that runs synchronously within one Execute call. It never
    /// reports cancel and never accepts return, so backing up skips it without running the action
    /// again.
    /// </summary>
    class InterMenuFunction : IMenuController
    {
        Action exec;

        public InterMenuFunction(Action callback)
        {
            exec = callback;
        }

        public IEnumerator Execute()
        {
            exec();
            yield break;
        }
        
        public bool IsCanceled()
        {
            return false;
        }
        
        public void Cancel()
        {
            
        }
        
        public void Hide()
        {
            
        }

        public bool CanCancelBackToThis { get { return false; } }
    }

    /// <summary>
    /// Two-stage post-match prompt: ask whether the player is enjoying the game, then offer either
    /// rating or feedback. IsCanceled means currentRequest is null, so Cancel or Hide ends every
    /// wait.
    /// </summary>
    class EnjoyingGameDialogController : IMenuController
    {
        PopUpDialogRequest currentRequest;
        bool rateGame;

        public EnjoyingGameDialogController()
        {

        }

        public IEnumerator Execute()
        {
            // Records the prompt as shown before the first question is asked.
            MetaGameService.Instance.PleaseRater.CommitNewsletterShow();
            AlphaMenu.Instance.modeMenu.IsVisible = false;

            currentRequest = new PopUpDialogRequest("enjoyingGame", "Are you enjoying Alphabear?", PopUpPriority.Info)
                .WithYesLabel("YES!", PopUpIcon.Check)
                .WithNoLabel("NOT REALLY", PopUpIcon.Cross)
                .WithCallback(OnCompleteEnjoyingGame)
                .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                .Commit();

            while (!IsCanceled() && !currentRequest.IsComplete)
                yield return null;

            {
                // dumb timeout

                double endTime = Time.unscaledTime + 0.5f;
                // Uses unscaled time, so the half-second pause also passes when the time scale is
                // 0.
                while (Time.unscaledTime < endTime)
                {
                    yield return null;
                }
            }

            // A cancel during the first prompt or the pause stops before the second prompt.
            if (IsCanceled()) yield break;
            // rateGame holds the first answer from OnCompleteEnjoyingGame: yes leads to the rating
            // prompt, no to the feedback prompt.
            if (rateGame)
            {
                currentRequest = new PopUpDialogRequest("rateGame", "Great! How about rating the game on the app store?", PopUpPriority.Info)
                    .WithYesLabel("OK, SURE!", PopUpIcon.Check)
                    .WithNoLabel("NOT NOW", PopUpIcon.Cross)
                    .WithCallback(OnCompleteRateGame)
                    .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                    .Commit();
            }
            else
            {
                currentRequest = new PopUpDialogRequest("giveFeedback", "Sorry to hear that! Would you mind giving some feedback? It can help me make Alphabear better.", PopUpPriority.Info)
                    .WithYesLabel("OK, SURE!", PopUpIcon.Check)
                    .WithNoLabel("NO THANKS", PopUpIcon.Cross)
                    .WithCallback(OnCompleteGiveFeedback)
                    .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                    .Commit();
            }

            while (!IsCanceled() && !currentRequest.IsComplete)
                yield return null;
        }

        /// <summary>
        /// Hiding also cancels any pending pop-up and clears currentRequest, so IsCanceled is true
        /// afterwards.
        /// </summary>
        public void Hide()
        {
            Cancel();
        }

        public bool IsCanceled()
        {
            return currentRequest == null;
        }

        public void Cancel()
        {
            if (currentRequest != null) currentRequest.Cancel();
            currentRequest = null;
        }

        public bool CanCancelBackToThis { get { return false; } }

        /// <summary>
        /// The answer is stored before the event is raised, because Execute reads rateGame after
        /// the first prompt completes.
        /// </summary>
        private void OnCompleteEnjoyingGame(bool success)
        {
            rateGame = success;

            if (SingletonBehaviour<AlphaMenu>.Instance.CompletedEnjoyingGamePopup != null)
                SingletonBehaviour<AlphaMenu>.Instance.CompletedEnjoyingGamePopup(success);
        }

        /// <summary>
        /// On yes, PleaseRater records the rating and the app store opens. The event is raised with
        /// the answer in both cases.
        /// </summary>
        private void OnCompleteRateGame(bool success)
        {
            if (success)
            {
                MetaGameService.Instance.PleaseRater.OnRate();
                SingletonBehaviour<AlphaGame>.Instance.appStore.OpenAppStore();
            }
            if (SingletonBehaviour<AlphaMenu>.Instance.CompletedRateGamePopup != null)
                SingletonBehaviour<AlphaMenu>.Instance.CompletedRateGamePopup(success);
        }

        /// <summary>
        /// EscapeURL encodes spaces as "+", which a mailto link does not turn back into spaces, so
        /// each "+" becomes %20. For example, "Feedback about" becomes "Feedback%20about".
        /// </summary>
        private string CustomEscapeURL(string url)
        {
            return WWW.EscapeURL(url).Replace("+", "%20");
        }

        /// <summary>
        /// On yes, opens a mail draft whose body lists the app version and user ID. The event is
        /// raised either way.
        /// </summary>
        private void OnCompleteGiveFeedback(bool success)
        {
            if (success)
            {
                string userInfo = string.Format("\nUseful information:\n- Alphabear version: {0}\n- UserID: {1}", SingletonBehaviour<AlphaGame>.Instance.Info.Version, SingletonBehaviour<AlphaGame>.Instance.Info.UserID);
                Application.OpenURL("mailto:support@studio.example" + "?body=" + CustomEscapeURL(userInfo) + "&subject=" + CustomEscapeURL("Feedback about Alphabear"));
            }

            if (SingletonBehaviour<AlphaMenu>.Instance.CompletedGiveFeedbackPopup != null)
                SingletonBehaviour<AlphaMenu>.Instance.CompletedGiveFeedbackPopup(success);
        }
    }
}
