/*
 * Shows one competitive challenge as a card with a title, a cover bear, a countdown, a rank line
 * and a reward marker. Each Set method records the challenge ID, resets the card and asks the
 * game's summary cache for that challenge; when the summary arrives, OnChallengeSummary fills in
 * rank, timer and reward. The summary listener is removed when the ID is replaced or the card is
 * disabled. ViewDetails raises DetailedViewRequested with the current ID, and Update fades the
 * details by how far the card sits from screen center.
 */
using System;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

class ChallengeInstanceButton : MonoBehaviour {
    [SerializeField] private Text title;
    [SerializeField] private CountdownView challengeTimer;
    [SerializeField] private Text detailsLabel;
    [SerializeField] private CanvasGroup detailsGroup;
    [SerializeField] private AnimationCurve offcenterAlphaCurve;
    [SerializeField] private GameObject rewardNotification;
    [SerializeField] private BearPoolSpawner bearSpawner;

    /// <summary>
    /// ID of the challenge whose summary listener is registered; UnlistenToSummaries needs it, so
    /// it is replaced only after unregistering.
    /// </summary>
    string currentChallengeID;
    
    DateTime currentEndTime;

    public event Action<string> DetailedViewRequested;
    
    public void ViewDetails() {
        if (DetailedViewRequested != null) {
            DetailedViewRequested.Invoke(currentChallengeID);
        }
    }
    
    public void SetForInstance(AlphaClient.CompetitiveModeData data) {
        SetHistorical(data.ChallengeID);
        
        // SetHistorical hid the timer; it is shown again here only for a placeholder.
        challengeTimer.gameObject.SetActive(data.IsPlaceholder);

        if (data.IsPlaceholder) {
            title.text = "[LOADING...]";
        } else if (data.EndTimeUTC < DateTime.UtcNow) {
            title.text = "OLD CHALLENGE #" + data.ChallengeID;
        } else {
            title.text = "YOUR ACTIVE CHALLENGE";
        }
    }
    
    public void SetForHistoricalResponse(string challengeID) {
        title.text = "RECENT RESPONSE #" + challengeID;
        SetHistorical(challengeID);
    }
    
    public void SetForHistoricalChallenge(string challengeID) {
        title.text = "PREVIOUS CHALLENGE #" + challengeID;
        SetHistorical(challengeID);
    }
    
    public void OnHide() {
        if (bearSpawner.IsVisible) {
            bearSpawner.Hide();
        }
    }
    
    void SetHistorical(string challengeID) {
        UnlistenToSummaries();
        
        currentChallengeID = challengeID;
        
        challengeTimer.gameObject.SetActive(false);
        detailsLabel.gameObject.SetActive(false);
        rewardNotification.SetActive(false);

        if (!bearSpawner.IsVisible) {
            // The seed comes from the ID's hash, so the same ID string picks the same cover star;
            // a bear that is already visible is kept.
            var seed = Mathf.Abs(challengeID.GetHashCode());
            var bearDef = SingletonBehaviour<AlphaGame>.Instance.bearDB.GetRandomCompetitiveCoverStar(seed);
            bearSpawner.Skin = bearDef.Skin;
            bearSpawner.Appear();
        }

        SingletonBehaviour<AlphaGame>.Instance.competModeCache.GetSummaryForChallenge(challengeID, OnChallengeSummary);
    }
    
    void OnChallengeSummary(string challengeID, AlphaClient.ChallengeSummary summary) {
        // we could've been destroyed or deactivated while waiting for the summary
        if (this == null || gameObject == null || !gameObject.activeInHierarchy) {
            return;
        }
        
        var weAreChallenged = summary.ChallengerID != SingletonBehaviour<AlphaGame>.Instance.Info.UserID;
        if (weAreChallenged) {
            title.text = "CHALLENGE FROM " + summary.ChallengerNick;
        }
        
        detailsLabel.gameObject.SetActive(true);

        // OurRank is zero-based: with OurRank 2 and ResponseCount 5 the label reads rank 3 of 5,
        // with the ordinal suffix.
        int r = summary.OurRank + 1;
        if (summary.ResponseCount == 1) {
            detailsLabel.text = "NO RESPONSES";
        } else {
            var ordinal = StringExtensions.OridinalIndicatorFor(r);
            detailsLabel.text = string.Format("RANK {0}{1} OF {2}", r, ordinal, summary.ResponseCount);
        }

        challengeTimer.gameObject.SetActive(true);

        challengeTimer.EndTimeUTC = summary.EndTimeUTC;

        // The reward marker needs both an available reward and an ended challenge.
        var rewardActive = summary.IsRewardAvailable && summary.EndTimeUTC < DateTime.UtcNow;
        rewardNotification.SetActive(rewardActive);
    }

    void OnDisable() {
        UnlistenToSummaries();
    }
    
    void UnlistenToSummaries() {
        if (!string.IsNullOrEmpty(currentChallengeID) && SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.competModeCache.UnregisterSummaryListener(currentChallengeID, OnChallengeSummary);
        }
    }

    void Update() {
        // 0 when the card's x is at screen center and 1 at either edge, clamped beyond that; on a
        // 1000-pixel-wide screen, x = 250 gives 0.5.
        var pixelsTowardCenterIsh = Mathf.Abs((Screen.width / 2 - transform.position.x) / (Screen.width / 2));
        pixelsTowardCenterIsh = Mathf.Clamp01(pixelsTowardCenterIsh);

        detailsGroup.alpha = offcenterAlphaCurve.Evaluate(pixelsTowardCenterIsh);
    }
}
