/*
 * Fills one event card's labels: the description, the entry cost with its energy or coin tag, the
 * player's high score with an egg tier icon, an event type header and an affinity badge.
 * UpdateLabelForEvent does the full refresh and subscribes to the service's currency or energy
 * change events. Those handlers only set a dirty flag, and Update then recomputes whether the "tap
 * to get more" hint shows. UpdateOffset fades the whole label group by how far the card sits from
 * centre. Awake must run first, because it captures the high score label's authored text as the
 * format string.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameModeLabelController : MonoBehaviour
{
    /// <summary>
    /// Maps normalised distance from centre (0 centred, 1 at or past the limit) to the alpha of the
    /// label group.
    /// </summary>
    [SerializeField] private AnimationCurve offcenterAlphaCurve;
    [SerializeField] private UnityEngine.UI.Text eventDescLabel;
    [SerializeField] private FreePlayTimerView freePlayTimer;
    [SerializeField] private CanvasGroup labelGroup;

    [Header("Event type disaplay")]
    [SerializeField] private GameObject eventTypeGroup;
    [SerializeField] private UnityEngine.UI.Text eventTypeLabel;
    [SerializeField] private UnityEngine.UI.Image[] eventTypeBookends;
    [SerializeField] private EventHeader challengeHeader;
    [SerializeField] private EventHeader treasureHeader;
    [SerializeField] private EventHeader bossHeader;
    [SerializeField] private LayoutElement optionalBookendPadding;

    [SerializeField] private AffinityView affinityLabel;

    [Header("Entry cost display")]
    [SerializeField] private UnityEngine.UI.Text entryDescLabel;
    [SerializeField] private GameObject entryDescGroup;
    [SerializeField] private Sprite energyTag;
    [SerializeField] private Sprite coinTag;
    [SerializeField] private Image costTypeImage;
    [SerializeField] private Text tapToGetMore;

    [Header("High score display")]
    [SerializeField] private GameObject highScoreGroup;
    [SerializeField] private EggIconTiersMap eggIconMap;
    [SerializeField] private Image highScoreEggIcon;
    [SerializeField] private UnityEngine.UI.Text highScoreLabel;
    /// <summary>
    /// Captured from the label's text in Awake and later used as a format with the score as
    /// argument 0.
    /// </summary>
    string highScoreFormat;

    [System.Serializable]
    private struct EventHeader
    {
        /// <summary>
        /// Sentinel whose null title marks "no header"; events of other rarities use it and the
        /// type group is hidden.
        /// </summary>
        static public readonly EventHeader s_invalid = new EventHeader {Title = null };
        public Sprite Bookend;
        public int BookendWidth;
        public float Padding;
        public string Title;
        public bool IsValid => Title != null;
    }

    /// <summary>
    /// Set by UpdateLabelForEvent and by the change handlers, and cleared by Update once the hint
    /// has been recomputed.
    /// </summary>
    bool isEntryCostDirty = false;
    /// <summary>
    /// -1 until an event is applied; Update treats a cost of 0 or below as no cost of that type.
    /// </summary>
    int coinEntryCost = -1, energyEntryCost = -1;

    public void UpdateLabelForEvent(MatchEventInstance instance, AlphaMatchDefinition matchDef)
    {
        var ev = instance.Event;

        var visibility = instance.Visibility;
        // Ended events get fixed text, playable ones their trimmed description (prefixed for the
        // current boss), and all others the goal text at local time.
        if (visibility == MatchEventInstance.VisibilityState.Previous)
        {
            eventDescLabel.text = "This event ended";
        }
        else if (visibility == MatchEventInstance.VisibilityState.Playable)
        {
            eventDescLabel.text = ev.Description.Trim();
            if (SingletonBehaviour<AlphaGame>.Instance.events.IsCurrentBoss(ev))
            {
                eventDescLabel.text = "Extremely hard, unlocks next chapter\n" + eventDescLabel.text;
            }
        }
        else
        {
            eventDescLabel.text = instance.GetGoalText(System.DateTime.Now);
        }

        coinEntryCost = ev.EntryCurrencyCost;
        var energyController = SingletonBehaviour<AlphaGame>.Instance.energyController;
        energyEntryCost = energyController.GetEntryCostOfEvent(ev);
        var isEnergyPLayer = energyController.IsEnergyPlayer;
        // && binds tighter than ||, so this reads as (energy player without removed ads, or paid
        // entry) and playable. Example: a coin player on a free, playable event gets false.
        var couldShowTapForMore =  (isEnergyPLayer && !MetaGameService.Instance.GetIAPRemovedAds()
                                 || !ev.IsFreeCurrencyEntry) && instance.IsPlayable;
        entryDescGroup.SetActive(couldShowTapForMore);
        tapToGetMore.gameObject.SetActive(couldShowTapForMore);
        isEntryCostDirty = couldShowTapForMore;

        // The energy tag is used only for energy players with a positive energy cost. Otherwise
        // the coin tag shows, and the free-play timer is requested only for non-energy players on
        // playable free events.
        if (isEnergyPLayer && energyEntryCost > 0)
        {
            entryDescLabel.text = energyEntryCost.ToString();
            MetaGameService.Instance.EnergyUpdated += OnEnergyChanged;
            costTypeImage.sprite = energyTag;
            freePlayTimer.IsRequested = false;
        }
        else
        {
            costTypeImage.sprite = coinTag;
            freePlayTimer.IsRequested = !isEnergyPLayer && instance.IsPlayable && ev.IsFreeCurrencyEntry;
            if (couldShowTapForMore)
            {
                entryDescLabel.text = ev.EntryCurrencyCost.ToString();
                MetaGameService.Instance.CurrencyUpdated += OnCurrencyChanged;
            }
        }
        
        var localLeaderboards = MetaGameService.Instance.LocalLeaderboards;
        var highScore = localLeaderboards.GetHighScoreForEventID(instance.Event.ID);
        // With no valid score the whole group hides; the egg icon shows only for a tier other than
        // None.
        highScoreGroup.SetActive(highScore.IsValid);
        if (highScore.IsValid)
        {
            highScoreLabel.text = string.Format(highScoreFormat, highScore.Score);
            var tier = highScore.GetTier(instance.Event.ID, instance.Event.Rewards);
            var showEggTier = tier != MatchRewardTier.None;
            highScoreEggIcon.gameObject.SetActive(showEggTier);
            if (showEggTier)
            {
                var icon = eggIconMap.GetIconForTier(tier);
                highScoreEggIcon.sprite = icon;
            }
        }

        // Challenge rarity splits on whether the event is the current boss: not the boss gives the
        // challenge header, the boss gives the boss header, and Treasure gives the treasure
        // header.
        var isChallenge = ev.Rarity == Rarity.Challenge && !SingletonBehaviour<AlphaGame>.Instance.events.IsCurrentBoss(ev);
        var header = isChallenge
            ? challengeHeader
            : ev.Rarity == Rarity.Challenge
                ? bossHeader
                : ev.Rarity == Rarity.Treasure
                    ? treasureHeader
                    : EventHeader.s_invalid;

        if (header.IsValid)
        {
            // Every bookend image must carry a LayoutElement, because its preferred width is set
            // from the header.
            foreach (var bookend in eventTypeBookends)
            {
                bookend.sprite = header.Bookend;
                bookend.GetComponent<LayoutElement>().preferredWidth = header.BookendWidth;
            }
            optionalBookendPadding.minWidth = header.Padding;
            eventTypeGroup.SetActive(true);
            eventTypeLabel.text = header.Title;
        }
        else
        {
            eventTypeGroup.SetActive(false);
        }

        // Shown only when the definition marks affinity as valid and the event is playable, but
        // the affinity value is assigned either way.
        affinityLabel.gameObject.SetActive(matchDef.IsAffinityValid && instance.IsPlayable);
        affinityLabel.Affinity = matchDef.EventWeakAffinity;
    }

    /// <summary>
    /// Called every frame by the owning button with its distance from screen centre, already
    /// clamped to 0..1.
    /// </summary>
    public void UpdateOffset(float normalisedVisibility)
    {
        labelGroup.alpha = offcenterAlphaCurve.Evaluate(normalisedVisibility);
    }

    void Awake()
    {
        highScoreFormat = highScoreLabel.text;
        var fix = tapToGetMore.text;
        // TapStringFix takes the text by ref, and its return value replaces the label text.
        tapToGetMore.text = PlatformSpecifics.TapStringFix(ref fix);
    }

    void Update()
    {
        if (isEntryCostDirty)
        {
            // Example: energy cost 5 with 3 energy and coin cost -1 gives false, because neither
            // branch can be afforded.
            var wasCanAfford = energyEntryCost > 0 && MetaGameService.Instance.Energy >= energyEntryCost
                            || coinEntryCost > 0 && MetaGameService.Instance.Currency >= coinEntryCost;
            entryDescLabel.color = Color.white;
            // The hint depends only on energy: events with only a coin cost hide it here even when
            // the player cannot afford them.
            var noFreeEnergyLeft = energyEntryCost > 0 && entryDescGroup.activeSelf && !wasCanAfford;
            tapToGetMore.gameObject.SetActive(noFreeEnergyLeft);
            isEntryCostDirty = false;
        }
    }
    
    void OnCurrencyChanged(int newValue)
    {
        isEntryCostDirty = true;
        
    }
    void OnEnergyChanged(int newValue)
    {
        isEntryCostDirty = true;
    }
    
    void OnDisable()
    {
        // Removing a handler that was never added does nothing to a C# event, so both are removed
        // whichever one was subscribed.
        if (MetaGameService.HasInstance)
        {
            MetaGameService.Instance.CurrencyUpdated -= OnCurrencyChanged;
            MetaGameService.Instance.EnergyUpdated -= OnEnergyChanged;
        }
    }
}
