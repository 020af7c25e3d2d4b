/*
 * Shows the player's energy count and recharge countdown, and animates energy changes. Start fills
 * the label from MetaGameService.Energy and subscribes to EnergyUpdated, while OnEnable and
 * OnDisable add and remove the EnergyIncremented handler. OnDestroy removes the subscriptions made
 * in Start. Energy and event updates both recompute mustPulsate, and Update reads it each frame
 * together with the removed-ads state. From these it drives the "is-empty" animator bool, the red
 * label colour and which recharge display is visible.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
class EnergyLabel : MonoBehaviour
{
    [SerializeField]
    private Text label;

    [SerializeField]
    private Text floater;

    [SerializeField]
    private Text recharge;

    [SerializeField]
    private GameObject noAdsAltRecharge;

    [SerializeField]
    private bool isButtonForEnergyPaywall;

    [SerializeField]
    GameObject plusIcon;

    public void ShowEnergyMenu()
    {
        // Only a button configured as the energy paywall opens the menu, so other instances ignore
        // the click.
        if (isButtonForEnergyPaywall)
        {
            SingletonBehaviour<AlphaMenu>.Instance.ShowEnergyMenu();
            PlayQuickPulseAnim();
        }
    }

    private int lastValue;

    private Animator anim;

    void Awake()
    {
        // Destroy is deferred to the end of the frame, so the Animator is still fetched below.
        if (!SingletonBehaviour<AlphaGame>.Instance.energyController.IsEnergyPlayer)
        {
            GameObject.Destroy(this.gameObject);
        }
        
        anim = GetComponent<Animator>();
    }

    void Start()
    {
        MetaGameService mgs = MetaGameService.Instance;
        // OnEnable has already set lastValue, so this first call sees a delta of zero and plays no
        // animation before the subscription starts.
        OnEnergyUpdated(mgs.Energy);
        mgs.EnergyUpdated += OnEnergyUpdated;

        if (floater != null)
        {
            floater.color = Color.white;
        }

        SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated += OnEventsUpdated;
    }

    void OnEnable()
    {
        bool showNoAdsAltButton = isButtonForEnergyPaywall && !MetaGameService.Instance.GetIAPRemovedAds();
        plusIcon.SetActive(showNoAdsAltButton);
        SingletonBehaviour<AlphaGame>.Instance.energyController.EnergyIncremented += OnEnergyIncrement;
        // The EnergyUpdated subscription stays active while this object is disabled, so lastValue
        // keeps tracking. Resetting it here makes the next delta relative to the value at enable
        // time.
        lastValue = MetaGameService.Instance.Energy;
    }

    void OnDisable()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.energyController.EnergyIncremented -= OnEnergyIncrement;
        }
    }

    void OnDestroy()
    {
        if (MetaGameService.HasInstance)
        {
            MetaGameService.Instance.EnergyUpdated -= OnEnergyUpdated;
        }

        if (SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.events != null)
        {
            SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= OnEventsUpdated;
        }
    }

    bool mustPulsate;
    void OnEventsUpdated(MatchEventsView events)
    {
        mustPulsate = CheckIfHoneyShouldPulsate(MetaGameService.Instance.Energy);
    }

    void OnEnergyUpdated(int newValue)
    {
        // Example: going from 5 to 3 gives -2, so the floater shows "-2" and "on-spend" fires.
        // Going from 3 to 6 gives +3 and a pulse. A +1 change plays nothing here.
        int delta = newValue - lastValue;

        if (gameObject.activeInHierarchy)
        {
            if (delta < 0 && floater != null)
            {
                floater.text = delta.ToString();
                anim.SetTrigger("on-spend");
            }
            else if (delta > 1)
            {
                PlayQuickPulseAnim();
            }
        }

        label.text = newValue.ToString();
        lastValue = newValue;

        mustPulsate = CheckIfHoneyShouldPulsate(newValue);
    }

    void OnEnergyIncrement(int newEnergyValue)
    {
        PlayQuickPulseAnim();
    }

    void PlayQuickPulseAnim()
    {
        anim.SetTrigger("on-click");
    }

    /// <summary>
    /// Returns true at zero energy. Returns false as soon as any playable in-progress event has a
    /// positive cost the player can afford. For example, with 3 energy and playable events costing
    /// 5 and 2, the cost-2 event returns false. Otherwise, in Competitive mode it is true only
    /// below the random challenge cost, and in other modes it is true.
    /// </summary>
    bool CheckIfHoneyShouldPulsate(int currentEnergy)
    {
        if (currentEnergy == 0)
        {
            return true;
        }

        MatchEventsView events = SingletonBehaviour<AlphaGame>.Instance.events;
        EnergyController energyController = SingletonBehaviour<AlphaGame>.Instance.energyController;

        // An invalid events view counts as having no events in progress.
        int eventCount = events.IsValid ? events.EventsInProgressCount : 0;
        for (int i = 0; i < eventCount; ++i)
        {
            MatchEventInstance mevi = events.GetEventInProgress(i);
            int cost = energyController.GetEntryCostOfEvent(mevi.Event);

            if (cost > 0 && cost <= currentEnergy && mevi.IsPlayable)
            {
                return false;
            }
        }

        if (AlphaGame.CurrentMenuMode == MenuMode.Competitive)
        {
            return currentEnergy < events.CompetitiveConfig.RandomChallengeEnergyCost;
        }

        return true;
    }

    void Update()
    {
        bool removedAds = MetaGameService.Instance.GetIAPRemovedAds();

        // Red needs four conditions at once: ads not removed, the paywall button, mustPulsate set,
        // and a menu mode other than None.
        bool shouldBeRed = !removedAds && isButtonForEnergyPaywall && mustPulsate &&
                           AlphaGame.CurrentMenuMode != MenuMode.None;

        anim.SetBool("is-empty", shouldBeRed);

        noAdsAltRecharge.SetActive(removedAds);
        label.enabled = !removedAds;
        label.color = shouldBeRed ? SingletonBehaviour<AlphaMenu>.Instance.uiConstants.dangerTextColor : Color.white;

        if (removedAds)
        {
            recharge.enabled = false;
        }
        else
        {
            EnergyController c = SingletonBehaviour<AlphaGame>.Instance.energyController;
            TimeSpan r = c.TimeToNextIncrement;

            recharge.enabled = r.Ticks >= 0 && !c.IsMaxedOut;
            // Only the minutes and seconds components are shown. For example, 2m5s becomes "2:05"
            // and 1h2m5s also becomes "2:05".
            recharge.text = string.Format("{0}:{1:00}", r.Minutes, r.Seconds);
        }
    }
}
