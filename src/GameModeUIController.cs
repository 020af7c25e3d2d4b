/*
 * Drives one event button in the event menu. SetEvent configures it from a MatchEventInstance: it
 * copies rules and identity into a reused AlphaMatchDefinition, picks a pedestal by rarity, spawns
 * or removes the bear or shows a special icon, and then has GameModeLabelController fill the
 * labels. StartNewMatch runs StartGameSequence for a playable event or shows a locked popup. The
 * sequence checks access and coin cost, passes coins to escrow, blocks input on a cancellation
 * token and hands off to AlphaMenu after a pause. Awake records the base positions that SetEvent
 * offsets from, and OnDisable destroys spawned objects and cancels the token.
 */
using System.Collections;
using System.Text;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class GameModeUIController : MonoBehaviour
{
    public DottedLine dottedLine;

    /// <summary>
    /// One instance is reused across SetEvent calls; its fields are overwritten each time, and
    /// player modifications are reset in OnEnable.
    /// </summary>
    AlphaMatchDefinition modeType = new AlphaMatchDefinition();

    [SerializeField] private GameObject bearPrefab;
    [SerializeField] private RectTransform bearAnchor;
    [SerializeField] private UnityEngine.UI.Text nameLabel;
    [SerializeField] private UnityEngine.UI.Image icon;
    [SerializeField] private SkinAlphaBear defaultSkin;
    /// <summary>
    /// Seconds between the click feedback and the handoff to AlphaMenu.
    /// </summary>
    [SerializeField] private float postSelectionPause = 0.25f;
    [Header("Pedestals")]
    [SerializeField] private Pedestal rarePedestal;
    [SerializeField] private Pedestal uncommonPedestal;
    [SerializeField] private Pedestal commonPedestal;
    [SerializeField] private Pedestal challengePedestral;
    [SerializeField] private Pedestal bossPedestal;
    [SerializeField] private Pedestal treasurePedestral;
    [SerializeField] private SpriteRenderer pedestalRenderer;
    [SerializeField] private SpriteRenderer pedestralBottom;
    [SerializeField] private SpriteRenderer pedestalRippleRenderer;

    [SerializeField] GameModeLabelController labelController;

    GameObject bearInstance;
    GameObject pedestralInstance;

    SkinAlphaBear currentSkin;
    MatchEventInstance.VisibilityState currentVisibility;

    System.Action matchStarting;
    System.Action matchCancelled;

    /// <summary>
    /// Per-rarity visuals. YOffset and RippleYAdjust are added to the base positions captured in
    /// Awake, RippleScaler multiplies the base ripple scale, and a prefab, when set, is spawned in
    /// place of the bottom sprite.
    /// </summary>
    [System.Serializable]
    struct Pedestal
    {
        public Sprite Sprite;
        public float YOffset;
        public GameObject pedestralPrefab;
        public Sprite Ripple;
        public float RippleScaler;
        public float RippleYAdjust;
    }

    /// <summary>
    /// Captured once so that repeated SetEvent calls offset from the authored position instead of
    /// adding up.
    /// </summary>
    float bearAnchorBaseY;

    float rippleBaseY;
    Vector3 rippleBaseScale;
    RectTransform rippleTransform;


    public MatchEventInstance eventInstance;
    public AlphaMatchDefinition ModeDefinition => modeType;

    /// <summary>
    /// Reset in OnEnable and cancelled in OnDisable; InputManager keeps input blocked until it is
    /// cancelled.
    /// </summary>
    CancellationToken startSequenceActive = new CancellationToken();

    public void StartNewMatch()
    {
        // Only Playable starts a match; every other visibility state shows the locked popup with
        // the goal text.
        if (currentVisibility == MatchEventInstance.VisibilityState.Playable)
        {
            StartCoroutine(StartGameSequence());
        }
        else
        {
            var dialogText = "This event is locked!\n\n" + eventInstance.GetGoalText(System.DateTime.Now);
            new PopUpDialogRequest("locked event", dialogText, PopUpPriority.Info)
                .WithNoLabel("CLOSE", PopUpIcon.Cross)
                .WithCallback(OnCloseLockedPopup)
                .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                .Commit();
            Debug.Log(eventInstance.DebugLock());
        }
    }

    public override string ToString()
    {
        return nameLabel.text;
    }

    /// <summary>
    /// -1 until SetEvent writes the event's coin cost, which StartGameSequence then reads.
    /// </summary>
    int coinEntryCost = -1;

    public void SetEvent(MatchEventInstance instance, System.Action matchStartingCallback, MatchEventMenu.EntranceType entrance)
    {
        currentVisibility = instance.Visibility;
        bool isCurrent = currentVisibility == MatchEventInstance.VisibilityState.Playable;
        var innerColor = SingletonBehaviour<AlphaGame>.Instance.menuBg.PedestalShadowColor;
        // Future and past events get the menu's shadow colour fully opaque; the others keep the
        // current pedestal colour with alpha set to zero.
        var removeShadow = instance.Visibility == MatchEventInstance.VisibilityState.Future || instance.Visibility == MatchEventInstance.VisibilityState.Previous;
        var colorout = removeShadow ? innerColor.SetA(1f) : pedestalRenderer.color.SetA(0f);

        var anim = GetComponent<Animator>();
        var isLocked = currentVisibility == MatchEventInstance.VisibilityState.Locked;
        anim.SetBool("is-locked", isLocked);
        // The unlock animation triggers only when the player returns from a match, not on other
        // menu entrances.
        if (instance.IsRecentlyUnlocked && entrance == MatchEventMenu.EntranceType.ReturnedFromMatch)
        {
            anim.SetTrigger("is-recently-unlocked");
        }

        eventInstance = instance;
        var serverEvent = instance.Event;

        modeType.Rules = serverEvent.Rules;
        modeType.EventRarity = serverEvent.Rarity;
        modeType.ID = serverEvent.ID;
        modeType.CoverStarName = serverEvent.BearCoverStar;
        
        SetLabel(serverEvent.DisplayName);
        var nameColor = nameLabel.color;
        // Names of events that are not playable are drawn at half opacity.
        nameColor.a = isCurrent ? 1f : 0.5f;
        nameLabel.color = nameColor;

        icon.sprite = FindIcon();
        // A special icon and the bear are exclusive: when the icon shows, the bear is removed
        // further down, and otherwise one is created.
        icon.enabled = icon.sprite != null;

        Pedestal pedestal = SelectPedestal(serverEvent);
        pedestalRenderer.sprite = pedestal.Sprite;
        pedestalRenderer.color = colorout;
        var bearAnchorPosition = bearAnchor.anchoredPosition;
        bearAnchorPosition.y = bearAnchorBaseY + pedestal.YOffset;
        bearAnchor.anchoredPosition = bearAnchorPosition;
        pedestalRippleRenderer.sprite = pedestal.Ripple;
        var ripplePosition = ((Vector3)rippleTransform.anchoredPosition).SetY(rippleBaseY + pedestal.RippleYAdjust);
        rippleTransform.anchoredPosition = ripplePosition;
        rippleTransform.localScale = rippleBaseScale * pedestal.RippleScaler;

        // Destroys any pedestal spawned earlier before maybe spawning a new one, so at most one
        // exists.
        HidePesestral();
        if (pedestal.pedestralPrefab != null)
        {
            pedestralInstance = GameObject.Instantiate(pedestal.pedestralPrefab);
            // Assigning parent keeps the world transform, so the local position, rotation and
            // scale are reset afterwards.
            pedestralInstance.transform.parent = pedestalRenderer.transform;
            pedestralInstance.transform.localPosition = Vector3.zero;
            pedestralInstance.transform.localRotation = Quaternion.identity;
            pedestralInstance.transform.localScale = Vector3.one * 2.4478486f;
            // Pedestal prefabs must carry a SpecialPedestral component, because its colour is set
            // straight away.
            var specialPedestral = pedestralInstance.GetComponent<SpecialPedestral>();
            specialPedestral.SetColor(colorout);
        }
        // The bottom sprite shows only when no special pedestal was spawned.
        pedestralBottom.enabled = pedestralInstance == null;

        matchStarting = matchStartingCallback;
        // Cleared on every SetEvent, so StartNewMatch receives null as the cancel callback.
        matchCancelled = null;

        // Without a cover star the default skin is used and affinity is invalid. A named bear that
        // is not found also falls back to the default skin, while a found one enables affinity
        // only when the new meta test is on.
        if (string.IsNullOrEmpty(serverEvent.BearCoverStar))
        {
            currentSkin = defaultSkin;
            modeType.IsAffinityValid = false;
        }
        else
        {
            var coverBear = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(serverEvent.BearCoverStar);
            currentSkin = coverBear == null
                ? defaultSkin
                : coverBear.Skin;

            modeType.IsAffinityValid = coverBear != null && SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled();
            if (coverBear != null)
            {
                modeType.EventWeakAffinity = coverBear.Affinity;
            }
        }

        // Must follow the modeType updates above, because the label reads IsAffinityValid and
        // EventWeakAffinity from it.
        labelController.UpdateLabelForEvent(instance, modeType);

        if (icon.enabled)
        {
            if (bearInstance != null)
            {
                HideBear();
            }
        }
        else
        {
            if (bearInstance == null)
            {
                CreateBear();
            }

            var showCoverStar = serverEvent.IsCoverStarVisible();
            ApplyCurrentSkinToBearWithColours(showCoverStar);
        }
        coinEntryCost = instance.Event.EntryCurrencyCost;
    }

    public Transform BearAnchor => bearAnchor;

    protected void SetLabel(string label)
    {
        nameLabel.text = label.ToUpper();
    }

    protected virtual void OnEnable()
    {
        // Re-arms the token that the previous OnDisable cancelled, so input blocking works again.
        startSequenceActive.Reset();
        modeType.ResetPlayerModifications();
    }

    protected virtual void OnDisable()
    {
        if (bearInstance != null)
        {
            HideBear();
        }
        HidePesestral();
        startSequenceActive.EnsureCancelled();
    }

    void Awake()
    {
        currentSkin = defaultSkin;
        bearAnchorBaseY = bearAnchor.anchoredPosition.y;
        rippleTransform = (RectTransform)pedestalRippleRenderer.transform;
        rippleBaseY = rippleTransform.anchoredPosition.y;
        rippleBaseScale = rippleTransform.localScale;
    }

    IEnumerator StartGameSequence()
    {
        // Example: cost 50 with a balance of 40 opens the store with "You need 50 coins to play
        // this event.".
        bool isEntryAffordable = MetaGameService.Instance.Currency >= coinEntryCost;
        AlphaGame.AccessAbility spendAbility = SingletonBehaviour<AlphaGame>.Instance.CanStartEvent();
        // Access is checked before cost. Offline forces the reconnect dialog and the
        // blocked-offline menu; any other reason shows a popup whose OK asks the internet service
        // to retry.
        if (spendAbility != AlphaGame.AccessAbility.CanAccess)
        {
            if (spendAbility == AlphaGame.AccessAbility.NotOnline)
            {
                SingletonBehaviour<AlphaGame>.Instance.antiTimeScumming.ForceReconnectDialog();
                SingletonBehaviour<AlphaMenu>.Instance.InvokeBlockedWhileOffline("main_menu");
            }
            else
            {
                var message = AlphaGame.GetCantAccessMessage(spendAbility, "play an event");
                new PopUpDialogRequest("nointernet-noenter", message, PopUpPriority.Info)
                    .WithYesLabel("OK", PopUpIcon.Check)
                    .WithCallback(SingletonBehaviour<AlphaGame>.Instance.internet.RequestRetry)
                    .Commit();
            }
        }
        else if (!isEntryAffordable)
        {
            SingletonBehaviour<AlphaMenu>.Instance.OpenStoreOnSuccess(true, "You need " + coinEntryCost + " coins to play this event.");
        }
        else
        {
            // Free entries skip the escrow and the purchase sound; paid ones pass the cost to the
            // service's pre-match escrow.
            if (coinEntryCost != 0)
            {
                var metaService = MetaGameService.Instance;
                metaService.AddPreMatchCurrencyEscrow(coinEntryCost);
                SingletonBehaviour<SoundManager>.Instance.PurchaseComplete.Play();
            }

            var buttonAnimator = GetComponent<Animator>();
            buttonAnimator.SetTrigger("is-clicked");

            if (bearInstance != null)
            {
                // BroadcastMessage calls OnSelected on the bear and all of its children.
                bearInstance.BroadcastMessage("OnSelected");
            }

            // Input stays blocked until startSequenceActive is cancelled, which happens in
            // OnDisable.
            InputManager.instance.DisallowInputUntil(startSequenceActive, "mode select");
            SingletonBehaviour<SoundManager>.Instance.GameStart.Play();

            yield return new WaitForSeconds(postSelectionPause);
            SingletonBehaviour<AlphaMenu>.Instance.StartNewMatch(modeType, eventInstance, matchStarting, matchCancelled);
        }
    }

    void CreateBear()
    {
        bearInstance = GameObject.Instantiate(bearPrefab) as GameObject;
        // SetParent with true keeps the world position, so the local position is zeroed
        // afterwards.
        bearInstance.transform.SetParent(bearAnchor, true);
        bearInstance.transform.localPosition = Vector3.zero;
        bearInstance.GetComponent<AlphaBear>().DisableCollider();
    }

    void ApplyCurrentSkinToBearWithColours(bool isColoured)
    {
        var bear = bearInstance.GetComponent<AlphaBear>();
        currentSkin.Apply(bear);
        // The bear is drawn as a silhouette when the event is Locked or Future or the cover star
        // is not visible. Example: a playable event with a visible cover star gets false, so full
        // colour.
        bool isColoured2 = currentVisibility == MatchEventInstance.VisibilityState.Locked || currentVisibility == MatchEventInstance.VisibilityState.Future || !isColoured;
        bear.SetSilhouette(isColoured2);
    }

    void HideBear()
    {
        Destroy(bearInstance);
        bearInstance = null;
    }

    void HidePesestral()
    {
        if(pedestralInstance == null)
        {
            return;
        }

        Destroy(pedestralInstance);
        pedestralInstance = null;
    }

    Canvas parentCanvas;
    
    void Update()
    {
        // Looked up lazily and cached; Unity's bool conversion also treats a destroyed canvas as
        // missing.
        if (!parentCanvas)
        {
            parentCanvas = GetComponentInParent<Canvas>();
        }

        // Example: width 1080 (half 540), x 695 and scale 1 give distance 155, and 155/305 ≈ 0.51;
        // distances of 305 or more clamp to 1.
        float distance = Mathf.Abs(Screen.width / 2 - transform.position.x) / parentCanvas.scaleFactor;
        float normalisedVisibility = Mathf.InverseLerp(0f, 1f, distance / 305f);
        labelController.UpdateOffset(normalisedVisibility);
    }

    /// <summary>
    /// Example: 125 gives "2min 5s", 60 gives "1min", and 0 gives an empty string.
    /// </summary>
    string DurationToString(int duration)
    {
        StringBuilder sb = new StringBuilder();

        int minutes = duration / 60;
        int seconds = duration % 60;

        if (minutes > 0)
        {
            sb.AppendFormat("{0}min", minutes);
            if (seconds > 0) sb.Append(" ");
        }
        if (seconds > 0)
        {
            sb.AppendFormat("{0}s", seconds);
        }
        return sb.ToString();
    }

    Pedestal SelectPedestal(MatchEventCard ev)
    {
        switch (ev.Rarity)
        {
            case Rarity.Treasure:
                return treasurePedestral;
            case Rarity.Rare:
                return rarePedestal;
            case Rarity.Uncommon:
                return uncommonPedestal;
            case Rarity.Challenge:
                // Challenge events get the boss pedestal only while they are the current boss.
                return SingletonBehaviour<AlphaGame>.Instance.events.IsCurrentBoss(ev) ? bossPedestal : challengePedestral;
            default:
                return commonPedestal;
        }
    }

    Sprite FindIcon()
    {
        // An icon appears only in the Special menu mode; null makes SetEvent show the bear
        // instead.
        if (AlphaGame.CurrentMenuMode != MenuMode.Special)
        {
            return null;
        }

        var events = SingletonBehaviour<AlphaGame>.Instance.events;
        var specialEvent = events.CurrentOrNextSpecial;
        return specialEvent == null ? null : specialEvent.LoadIcon();
    }


    void OnCloseLockedPopup(bool isCheat)
    {
    }
}
