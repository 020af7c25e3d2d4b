/*
 * Keeps a row of event buttons in step with the game's current event list, reusing each button by
 * event ID and destroying those whose events have gone. A rebuild is marked pending by the
 * events-updated callback and performed on the next Update, and also runs directly whenever the
 * menu is enabled. Each rebuild orders the buttons, links their dotted lines, records key buttons
 * and picks a scroll target. Assigning ScrollTarget starts a delayed centring of the scroll view.
 * A coroutine can run a one-time mode introduction that blocks input, hides the chrome and talks
 * through the notification bear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VeldeNia;
using UnityEngine;
using UnityEngine.UI;
using Holoville.HOTween;

public class MatchEventMenu : MonoBehaviour
{
    public enum EntranceType
    {
        CancelledBack,
        ReturnedFromMatch
    }

    [SerializeField]
    private GameObject menuPrefab;

    [SerializeField]
    private LayoutElement spacer;

    /// <summary>
    /// Set during each rebuild to the playable button of that kind with the lowest list index.
    /// </summary>
    public GameModeUIController LastTreasureButton { get; private set; }
    public GameModeUIController LastChallengeButton { get; private set; }
    public GameModeUIController LastBossButton { get; private set; }
    public GameModeUIController FirstEventButton { get; private set; }

    /// <summary>
    /// One button per event ID; a rebuild uses it to find buttons it can reuse.
    /// </summary>
    private Dictionary<string, GameModeUIController> menuItemByEventID = new Dictionary<string, GameModeUIController>();
    /// <summary>
    /// Starts true so the first Update rebuilds; EventsUpdated sets it again so several updates in
    /// a frame cost one rebuild.
    /// </summary>
    private bool isUpdatePending = true;

    /// <summary>
    /// Passed to every button on rebuild. Selecting an event switches it to CancelledBack, and
    /// starting a match switches it back.
    /// </summary>
    private EntranceType nextEntrance = EntranceType.ReturnedFromMatch;

    private ModeMenuChromeController chrome;
    private Transform scrollTarget;
    /// <summary>
    /// Set when an event is selected and cleared when a match starts, so a non-null value means the
    /// player backed out without playing.
    /// </summary>
    private string lastSelectedEventID;

    public event Action Populated;

    /// <summary>
    /// Non-null only while an introduction is running. It both blocks input and guards against a
    /// second introduction starting.
    /// </summary>
    private CancellationToken whileTutorial;

    /// <summary>
    /// Each text waits for an input press before the next one appears. Input stays blocked until
    /// the token is cancelled near the end, just before onFinish runs.
    /// </summary>
    public IEnumerator DoModeIntroduction(GameModeUIController theButton, string[] texts, Action onFinish)
    {
        // check whether we're running this right now
        if (whileTutorial != null)
            yield break;

        whileTutorial = new CancellationToken();
        InputManager.instance.DisallowInputUntil(whileTutorial, "mode tutorial");

        HideElements();
        // Assigning the target starts the scroll towards the introduced button.
        ScrollTarget = theButton.transform;

        // this is to incorporate 9 slice layout controller
        yield return null;
        // Two frames pass so the layout has settled before the scroll and the bear appear.
        yield return null;
        //finish readjust

        var popupBear = AlphaMenu.Instance.notificationBear;
        popupBear.ShowBear(false);
        yield return new WaitForSeconds(0.3f);

        foreach (string text in texts)
        {
            popupBear.ShowText(text);
            yield return new WaitForSeconds(0.2f);
            // The short wait before this loop keeps the tap that dismissed the previous text from
            // also dismissing this one.
            while (!PlatformSpecifics.GetInputDown(0))
                yield return null;
        }

        // Coins equal to the event's fee are granted, so the player can afford the first entry.
        if (theButton.eventInstance.Event.EntryCurrencyCost > 0)
        {
            int entryFee = theButton.eventInstance.Event.EntryCurrencyCost;
            MetaGameService.Instance.ClaimTutorialEventFee(entryFee);
            string instr = string.Format("I've given you {0} extra coins; go ahead and try out the event!", entryFee);
            popupBear.ShowText(instr);
            yield return new WaitForSeconds(0.2f);
            while (!PlatformSpecifics.GetInputDown(0))
                yield return null;
        }

        int energyEntryCost = AlphaGame.Instance.energyController.GetEntryCostOfEvent(theButton.eventInstance.Event);
        int energyAboveMax = AlphaGame.Instance.energyController.DeltaAboveMaxEnergy;
        // A negative value means energy is below the maximum, so the refill happens only when
        // energy is short, the event costs energy and ads were not removed.
        if (energyEntryCost > 0 && energyAboveMax < 0 && !MetaGameService.Instance.GetIAPRemovedAds())
        {    
            MetaGameService.Instance.PayEnergyForItem(MetaGameService.BoughtItem.TutorialFee, energyAboveMax);
            string instr = string.Format("I've refilled your honey; go ahead and try out the event!");
            popupBear.ShowText(instr);
            yield return new WaitForSeconds(0.2f);
            while (!PlatformSpecifics.GetInputDown(0))
                yield return null;
        }

        popupBear.HideBear(false);
        popupBear.HideText();
        ShowElements();
        yield return new WaitForSeconds(0.5f);

        // The token is cleared before onFinish, so the callback may start another introduction.
        this.whileTutorial.Cancel();
        this.whileTutorial = null;

        onFinish();
    }

    private void HideElements()
    {
        chrome.alpha = 0f;
    }

    private void ShowElements()
    {
        // Fades the chrome back in over half a second, undoing the instant hide.
        HOTween.To(chrome, 0.5f, new TweenParms().Prop("alpha", 1f).Delay(0).Ease(EaseType.Linear));
    }

    /// <summary>
    /// These subscriptions last for the object's lifetime, so events and match starts are tracked
    /// while the menu is disabled.
    /// </summary>
    void Awake()
    {
        AlphaGame.Instance.events.EventsUpdated += OnEventsUpdated;
        AlphaGame.Instance.StartedMatch += OnMatchStarted;
        chrome = GetComponentInParent<ModeMenuChromeController>();
    }

    /// <summary>
    /// The scroll target is cleared first, so the rebuild below picks a fresh one and starts
    /// scrolling to it.
    /// </summary>
    void OnEnable()
    {
        AlphaGame.Instance.ResolutionChanged += SetupSpacer;
        AlphaGame.Instance.ReturnedToMenu += OnReturnedToMenu;
        AlphaMenu.Instance.EventSelected += OnEventSelected;
        ScrollTarget = null;

        UpdateEventButtons(AlphaGame.Instance.events);
    }

    /// <summary>
    /// Performs at most one rebuild per frame, however many updates arrived.
    /// </summary>
    void Update()
    {
        if (isUpdatePending)
        {
            UpdateEventButtons(AlphaGame.Instance.events);
            isUpdatePending = false;
        }
    }

    private void OnReturnedToMenu()
    {
        TryBeginScrollTo();
    }

    /// <summary>
    /// HasInstance checks keep teardown from recreating singletons. If an introduction is running,
    /// its closing steps are repeated so input is not left blocked.
    /// </summary>
    void OnDisable()
    {
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.ReturnedToMenu -= OnReturnedToMenu;
            AlphaGame.Instance.ResolutionChanged -= SetupSpacer;
        }

        if (AlphaMenu.HasInstance)
        {
            AlphaMenu.Instance.EventSelected -= OnEventSelected;
        }

        // fix for debug exit out of full tutorial
        if (whileTutorial != null)
        {
            AlphaMenu.Instance.notificationBear.HideBear(false);
            AlphaMenu.Instance.notificationBear.HideText();
            ShowElements();
            whileTutorial.Cancel();
            whileTutorial = null;
        }
    }

    void OnDestroy()
    {
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.events.EventsUpdated -= OnEventsUpdated;
            AlphaGame.Instance.StartedMatch -= OnMatchStarted;
        }
    }

    /// <summary>
    /// Remembers the chosen event, so a return without a match keeps the view on its button.
    /// </summary>
    void OnEventSelected(MatchEventInstance ev, AlphaMatchDefinition matchDef)
    {
        lastSelectedEventID = ev.Event.ID;
        nextEntrance = EntranceType.CancelledBack;
    }

    void OnMatchStarted(AlphaMatch newMatch)
    {
        lastSelectedEventID = null;
        nextEntrance = EntranceType.ReturnedFromMatch;
    }

    /// <summary>
    /// Destroys every button and empties the map, so the next rebuild creates all of them again.
    /// </summary>
    private void ClearMenu()
    {
        foreach (var go in menuItemByEventID.Values)
            Destroy(go.gameObject);

        menuItemByEventID.Clear();
    }

    void OnEventsUpdated(MatchEventsView events)
    {
        isUpdatePending = true;
    }

    /// <summary>
    /// A rebuild clears the pending flag first, so an update raised during it queues another
    /// rebuild.
    /// </summary>
    void UpdateEventButtons(MatchEventsView events)
    {
        isUpdatePending = false;

        // Starts with every known ID; each ID still present is removed, and whatever remains is
        // destroyed afterwards.
        List<string> doomedItems = new List<string>(menuItemByEventID.Keys);
        // The spacer is detached so the sibling reordering below sees only buttons, and it is put
        // back as the last child at the end.
        spacer.transform.SetParent(null, true);

        int numEvents = events.IsValid ? events.EventsInProgressCount : 0;
        for (int i = 0; i < numEvents; i++)
        {
            MatchEventInstance inst = events.GetEventInProgress(i);
            string eventID = inst.Event.ID;

            GameModeUIController newObject = null;
            if (doomedItems.Contains(eventID))
            {
                newObject = menuItemByEventID[eventID];
                doomedItems.Remove(eventID);
            }
            else
            {
                var instance = Instantiate(menuPrefab);
                instance.name = "Button " + inst.DisplayName;
                // The world position is kept during reparenting, so the scale is reset afterwards
                // to undo any canvas scaling.
                instance.transform.SetParent(transform, true);
                instance.transform.localScale = Vector3.one;
                newObject = instance.GetComponent<GameModeUIController>();
                menuItemByEventID[eventID] = newObject;
            }

            // Free-currency events get the free-play consumer as their action, but only for
            // players who are not on the energy system.
            bool needsFree = inst.Event.IsFreeCurrencyEntry && !AlphaGame.Instance.energyController.IsEnergyPlayer;
            var action = needsFree ? MetaGameService.Instance.ConsumeFreePlay : (Action)null;
            newObject.SetEvent(inst, action, nextEntrance);
        }

        // delete old stuff
        foreach (string item in doomedItems)
        {
            // Buttons are detached before Destroy, because destruction completes later and they
            // would otherwise still sit in the layout this frame.
            var doomedGo = menuItemByEventID[item];
            doomedGo.transform.SetParent(null, true);
            Destroy(doomedGo.gameObject);
            menuItemByEventID.Remove(item);
        }

        LastTreasureButton = null;
        LastChallengeButton = null;

        // reorder and set dotted lines in correct order
        for (int i = numEvents - 1; i >= 0; i--)
        {
            // Walking backwards and moving each button to the front leaves them in list order, so
            // FirstEventButton ends as index 0.
            string eventID = events.GetEventInProgress(i).Event.ID;
            GameModeUIController thisObject = menuItemByEventID[eventID];
            bool isPlayable = thisObject.eventInstance.IsPlayable;

            thisObject.transform.SetAsFirstSibling();
            FirstEventButton = thisObject;
            thisObject.BroadcastMessage("OnUpdatedSiblingOrder", i, SendMessageOptions.DontRequireReceiver);

            if (isPlayable)
            {
                // Treasure takes precedence over boss, and boss over challenge, so a boss of
                // Challenge rarity is recorded only as the boss button.
                if (thisObject.eventInstance.Event.Rarity == Rarity.Treasure)
                {
                    LastTreasureButton = thisObject;
                }
                else if (events.IsCurrentBoss(thisObject.eventInstance.Event))
                {
                    LastBossButton = thisObject;
                }
                else if (thisObject.eventInstance.Event.Rarity == Rarity.Challenge)
                {
                    LastChallengeButton = thisObject;
                }
            }

            thisObject.dottedLine.Target = null;
            // Each button's line points at the previous button's line, and the first button has no
            // target.
            if (i > 0)
            {
                string prevID = events.GetEventInProgress(i - 1).Event.ID;
                GameModeUIController prevObject = menuItemByEventID[prevID];
                thisObject.dottedLine.Target = prevObject.dottedLine.transform;

                // The line is drawn at half alpha when it leads from a Previous event or into a
                // Future one.
                float lineAlpha = 1f;
                bool prevVisible = prevObject.eventInstance.Visibility == MatchEventInstance.VisibilityState.Previous;
                if (prevVisible)
                    lineAlpha = 0.5f;
                bool nextVisible = thisObject.eventInstance.Visibility == MatchEventInstance.VisibilityState.Future;
                if (nextVisible)
                    lineAlpha = 0.5f;

                thisObject.dottedLine.GetComponent<SetAlphaChildren>().alpha = lineAlpha;
            }
        }

        // An existing target, such as one set by the introduction, is kept.
        if (ScrollTarget == null)
            ScrollTarget = FindScrollTarget(events);

        SetupSpacer();
        spacer.transform.SetParent(transform, true);
        spacer.transform.SetAsLastSibling();

        if (Populated != null)
            Populated();
    }

    void SetupSpacer()
    {
        StartCoroutine(_SetupSpacer());
    }

    private IEnumerator _SetupSpacer()
    {
        yield return null; // wait for canvas to resize
        var canvas = GetComponentInParent<Canvas>();
        // Converts half the screen width into canvas units, then leaves room for the bear. For
        // example, 1080 px at scale 1.5 gives 540/1.5 = 360, so the spacer is 208. Screen.width /
        // 2 is integer division.
        var halfScreen = (Screen.width / 2) * (1f / canvas.scaleFactor);
        var halfBear = 152;
        spacer.preferredWidth = halfScreen - halfBear;
    }

    // since MatchEventInstances are persistent, we need to return the button so we can examine (say) RecentlyUnlocked or VisibilityState
    Transform FindScrollTarget(MatchEventsView events)
    {
        // if coming from a cancelled (passive) entry, keep everything where it is...
        if (!string.IsNullOrEmpty(lastSelectedEventID))
        {
            // The first choice is the button the player backed out of, if that event is still
            // active and visible.
            var lastInstance = events.FindActiveEventByID(lastSelectedEventID);
            if (lastInstance != null && lastInstance.IsVisible)
            {
                var prevButton = menuItemByEventID[lastSelectedEventID];
                return prevButton.transform;
            }
        }

        // otherwise, scroll to and emphasize a newly unlocked event
        int numEvents = events.IsValid ? events.EventsInProgressCount : 0;
        // The search runs from the end, so the recently unlocked event with the highest index
        // wins.
        for (int i = numEvents - 1; i >= 0; i--)
        {
            MatchEventInstance inst = events.GetEventInProgress(i);
            if (inst.IsRecentlyUnlocked)
            {
                var newButton = menuItemByEventID[inst.Event.ID];
                return newButton.transform;
            }
        }

        // if any have been played, so show what's next
        var lastEventID = MetaGameService.Instance.GetLastCompletedEventID();
        // Next comes the last completed event, but only if it is still active and playable.
        var lastEventInstance = string.IsNullOrEmpty(lastEventID) ? null : events.FindActiveEventByID(lastEventID);
        if (lastEventInstance != null && lastEventInstance.IsPlayable)
        {
            var nextButton = menuItemByEventID[lastEventID];
            return nextButton.transform;
        }

        // fallback is simply the next played
        for (int i = 0; i < numEvents; i++)
        {
            // The final fallback is the first playable event in list order.
            MatchEventInstance inst = events.GetEventInProgress(i);
            if (inst.IsPlayable)
            {
                var fallbackButton = menuItemByEventID[inst.Event.ID];
                return fallbackButton.transform;
            }
        }

        // Null leaves the scroll position unchanged.
        return null;
    }

    void TryBeginScrollTo()
    {
        if (ScrollTarget != null)
        {
            StartCoroutine(ScrollTo());
        }
    }

    /// <summary>
    /// Waits two frames for the layout to settle, then centres once and clears the target.
    /// </summary>
    IEnumerator ScrollTo()
    {
        yield return null;
        yield return null;

        // latest may have gotten nulled in the meantime
        if (ScrollTarget != null)
        {
            transform.parent.GetComponent<AScrollRect>().CenterXOn(ScrollTarget.position);
            ScrollTarget = null;
        }
    }

    Transform ScrollTarget
    {
        get { return scrollTarget; }
        // Only a changed, non-null value starts a scroll; setting null or the same target does
        // nothing.
        set
        {
            if (scrollTarget == value)
                return;
            scrollTarget = value;
            TryBeginScrollTo();
        }
    }
}
