/*
 * A button that lets the player wake the selected sleeping bear by watching a rewarded video ad.
 * The bear selection passes in buttons through OnNewBearSelected, which subscribes to that bear's
 * wake and sleep events. It shows the object only for bears that are asleep, cost something to
 * wake, and are no rarer than Uncommon. Update keeps the label and visibility in step every frame,
 * and the ad reward wakes the bear at zero cost.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))] // even when invisible, still hoovered.
class WakeBearWithAdButton : MonoBehaviour
{
    [SerializeField] UnityEngine.UI.Text label;
    [SerializeField] string showAdText;
    [SerializeField] string noAdsAvailableText;
    [SerializeField] string tooRareText;
    [SerializeField] BearSelection controller;

    CanvasGroup barGroup;
    BearButton currentBearButton;
    BearButton earlyButton;
    VideoAdManager videos;

    public void OnAction()
    {
        videos.ShowAd(AwakenCurrentBearForFree,"wake bear");
    }

    /// <summary>
    /// A button passed in before Awake has found the ad manager is stored, and Awake replays it.
    /// </summary>
    public void OnNewBearSelected(BearButton newButton)
    {
        if(videos == null)
        {
            earlyButton = newButton;
            return;
        }

        // Unsubscribes from the previous bear before subscribing to the new one, so passing the
        // same button again does not subscribe it twice.
        ClearBearButton();

        if (newButton == null)
            gameObject.SetActive(false);
        else
        {
            gameObject.SetActive( IsWakeableWithAds(newButton.UnlockedBear));
            UpdateLabel(newButton.UnlockedBear);
        }
        currentBearButton = newButton;

        if (currentBearButton != null)
        {
            currentBearButton.BearAwakes += OnBearSleepStateChange;
            currentBearButton.BearSleeps += OnBearSleepStateChange;
        }
    }

    public void Refresh()
    {
        OnNewBearSelected(currentBearButton);
    }

    void Awake()
    {
        videos = FindObjectOfType<VideoAdManager>();
        currentBearButton = null;
        barGroup = GetComponent<CanvasGroup>();

        // Starts hidden; OnNewBearSelected decides when it appears.
        gameObject.SetActive(false);

        if (earlyButton != null)
        {
            OnNewBearSelected(earlyButton);
            earlyButton = null;
        }
    }

    // stop listening to events
    void OnDisable()
    {
        ClearBearButton();
    }

    bool IsWakeableWithAds(UnlockedBear bear)
    {
        return bear.IsSleeping() && bear.GetWakeCost() > 0 && bear.Definition.Rarity <= Rarity.Uncommon;
    }

    /// <summary>
    /// Polls every frame, so the label and visibility follow ad availability, which this class has
    /// no event for.
    /// </summary>
    void Update()
    {
        if (currentBearButton != null)
        {
            bool isWakeableWithAds = IsWakeableWithAds(currentBearButton.UnlockedBear);

            UpdateLabel(currentBearButton.UnlockedBear);

            if (gameObject.activeSelf != isWakeableWithAds)
                gameObject.SetActive(isWakeableWithAds);
        }
    }

    /// <summary>
    /// Having no ad available takes precedence over rarity. Both failure cases disable clicks and
    /// dim the bar to 40% alpha.
    /// </summary>
    void UpdateLabel(UnlockedBear currentBear)
    {
        if (videos.GetAdAvailability() == VideoAdAvailability.None)
        {
            label.text = noAdsAvailableText;
            barGroup.interactable = false;
            barGroup.alpha = .4f;
        }
        else if (currentBear.Definition.Rarity > Rarity.Uncommon)
        {
            label.text = tooRareText;
            barGroup.interactable = false;
            barGroup.alpha = .4f;
        }
        else
        {
            label.text = showAdText;
            barGroup.interactable = true;
            barGroup.alpha = 1;
        }
    }

    void ClearBearButton()
    {
        if (currentBearButton != null)
        {
            currentBearButton.BearAwakes -= OnBearSleepStateChange;
            currentBearButton.BearSleeps -= OnBearSleepStateChange;
        }
        currentBearButton = null;
    }


    void OnBearSleepStateChange()
    {
        OnNewBearSelected(currentBearButton);
    }

    /// <summary>
    /// Reward callback passed to VideoAdManager. It wakes the current bear at cost 0, plays the
    /// purchase sound, and selects the bear again if it is clickable.
    /// </summary>
    void AwakenCurrentBearForFree()
    {
        MetaGameService.Instance.ManuallyWakeUpBear(currentBearButton.UnlockedBear, 0);
		SingletonBehaviour<SoundManager>.Instance.PurchaseComplete.Play();

        if (currentBearButton.Clickable)
            currentBearButton.Selected = true;

        // forces this to update
        OnNewBearSelected(currentBearButton);
    }
}
