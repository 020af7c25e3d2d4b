/*
 * Drives a score bar that counts up from zero to a final score and plays a marker animation each
 * time the count crosses a reward threshold. Reset must be called before Animate. It stores the
 * target and the full-bar value, places the bronze and silver markers along the bar, and records
 * up to three markers in bronze, silver, gold order. Animate starts a coroutine that eases the
 * shown score upward and pauses at each recorded marker in turn. After a final hold it raises
 * AnimationCompleted with the first child of the last marker reached, or null when none was
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Serialization;
using UnityEngine;

public class RewardBarController : MonoBehaviour
{
    [SerializeField]
    private Image fillBar;
    [SerializeField]
    private Text scoreText;
    [SerializeField]
    private AnimationCurve easing;

    [SerializeField]
    private RectTransform bronzeMarker;
    [SerializeField]
    private RectTransform silverMarker;
    [SerializeField]
    private RectTransform goldMarker;

    [SerializeField]
    private float duration;
    [SerializeField]
    private float hitMarkerPauseDuration = 0.2f;
    [SerializeField]
    private float endPauseDuration = 1f;

    /// <summary>
    /// Starts at -1 so the first assignment of 0 in Reset always passes the setter's equality guard
    /// and writes the text and fill.
    /// </summary>
    private int currentScore = -1;
    private int targetScore;
    private int maxRewardThreshold;
    /// <summary>
    /// Filled by RecordMarker in bronze, silver, gold order; Animator walks it by index and expects
    /// thresholds to rise in that order.
    /// </summary>
    private IList<Marker> markerThresholds = new List<Marker>();

    public event Action<Reward> AnimationCompleted;

    public void Reset(AlphaMatchDefinition matchDef, int score) {
        AnimationCompleted = null;// if it was cut short, don't complete it in future.

        this.targetScore = score;
        // The last reward's Above becomes the full-bar value that fill and marker positions are
        // fractions of; an empty Rewards array makes this index -1 and throws.
        this.maxRewardThreshold = matchDef.Rewards[matchDef.Rewards.Length - 1].Above;

        CurrentScore = 0;

        float width = ((RectTransform)fillBar.transform).rect.width;
        markerThresholds.Clear();

        MatchRewardsCard bronzeCard = matchDef.GetRewardForTier(MatchRewardTier.Bronze);
        bool hasBronze = (bronzeCard != null);
        if (hasBronze) {
            int threshold = bronzeCard.Above;
            RecordMarker(bronzeMarker, threshold);
            PositionMarker(bronzeMarker, width, threshold);
        }
        bronzeMarker.gameObject.SetActive(hasBronze);

        MatchRewardsCard silverCard = matchDef.GetRewardForTier(MatchRewardTier.Silver);
        bool hasSilver = (silverCard != null);
        if (hasSilver) {
            int threshold = silverCard.Above;
            RecordMarker(silverMarker, threshold);
            PositionMarker(silverMarker, width, threshold);
        }
        silverMarker.gameObject.SetActive(hasSilver);

        MatchRewardsCard goldCard = matchDef.GetRewardForTier(MatchRewardTier.Gold);
        // Without a gold tier the full-bar value becomes the player's own score, so the bar ends
        // completely filled; bronze and silver were already placed against the last reward's
        // threshold above.
        if (goldCard == null) {
            maxRewardThreshold = score;
            goldMarker.gameObject.SetActive(false);
        } else {
            // The gold marker is recorded for animation but not moved, so it keeps the position
            // set in the layout.
            RecordMarker(goldMarker, goldCard.Above);
            goldMarker.gameObject.SetActive(true);
        }
    }

    public void Animate() {
        StartCoroutine(Animator());
    }

    void RecordMarker(RectTransform marker, int threshold) {
        Animator anim = marker.GetComponent<Animator>();
        // The "reset" trigger is sent before the marker is reused for a new run.
        anim.SetTrigger("reset");

        markerThresholds.Add(new Marker() {
            Anim = anim,
            Threshold = threshold
        });
    }

    private void PositionMarker(RectTransform marker, float barWidth, int threshold) {
        // Example: threshold 500, full-bar value 2000 and bar width 400 give t = 0.25 and x = 100;
        // thresholds above the full-bar value are clamped to the bar's end.
        float t = Mathf.Clamp01((float)threshold / (float)maxRewardThreshold);
        Vector2 p = marker.anchoredPosition;
        p.x = barWidth * t;
        marker.anchoredPosition = p;
    }

    private int CurrentScore {
        get {
            return currentScore;
        }
        set {
            // Skips rewriting the text and fill on frames where the floored score has not changed.
            if (currentScore == value) return;
            currentScore = value;
            // "n0" formats with group separators and no decimals, so 12345 shows as "12,345pts"
            // under an English culture.
            scoreText.text = value.ToString("n0") + "pts";
            fillBar.fillAmount = Mathf.Clamp01((float)value / (float)maxRewardThreshold);
        }
    }

    IEnumerator Animator() {
        float remainingTime = duration;
        int nextMarker = 0;

        SingletonBehaviour<SoundManager>.Instance.ProgressBarCountingUpAndSlowingDown.Play();

        while (CurrentScore < targetScore) {
            // normalisedT rises from 0 toward 1 as remainingTime falls; example: duration 2, one
            // second elapsed, linear curve and target 1000 give t = 0.5 and a score of 500. The
            // loop ends only once the floored value reaches targetScore.
            var normalisedT = 1f - (remainingTime / duration);
            var currentEasing = easing.Evaluate(normalisedT);
            CurrentScore = Mathf.FloorToInt(Mathf.Lerp(0f, targetScore, currentEasing));

            if (nextMarker < markerThresholds.Count) {
                // One marker is tested per frame; when a frame jumps past several thresholds, the
                // next frames catch the later ones because the eased value stays above them.
                if (CurrentScore >= markerThresholds[nextMarker].Threshold) {
                    // Snaps the shown score to the threshold so the bar stops exactly on the
                    // marker during the pause.
                    CurrentScore = markerThresholds[nextMarker].Threshold;

                    // Deactivates the previous marker so only the most recently reached one is
                    // active.
                    if (nextMarker > 0) markerThresholds[nextMarker - 1].Anim.SetTrigger("deactivate");
                    markerThresholds[nextMarker].Anim.SetTrigger("activate");
                    nextMarker++;

                    var pauseRemaining = hitMarkerPauseDuration;
                    // The pause counts unscaled time, so it runs while Time.timeScale is 0, and
                    // remainingTime is not reduced, so the easing resumes where it stopped.
                    while (pauseRemaining >= 0f) {
                        yield return null;
                        pauseRemaining -= Time.unscaledDeltaTime;
                    }
                }
            }
            yield return null;
            remainingTime -= Time.unscaledDeltaTime;
        }

        // Ensures the final display equals the exact target whatever rounding the floor produced.
        CurrentScore = targetScore;

        var endPauseRemaining = endPauseDuration;
        while (endPauseRemaining >= 0f) {
            yield return null;
            endPauseRemaining -= Time.unscaledDeltaTime;
        }

        if (AnimationCompleted != null) {
            // Uses the last marker reached, i.e. the highest tier earned; with no marker reached
            // the Reward carries a null Marker.
            var rewardMarker = nextMarker > 0 ? markerThresholds[nextMarker - 1].Anim.transform.GetChild(0) : null;
            AnimationCompleted(new Reward() {
                Marker = rewardMarker
            });
        }
    }

    struct Marker
    {
        public Animator Anim;
        public int Threshold;
    }

    public struct Reward
    {
        public Transform Marker;
    }
}
