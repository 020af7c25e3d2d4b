/*
 * Runs the intro at the start of a match and shows the countdown clock every frame. For
 * non-tutorial matches, OnNewMatchStarted pauses the match timer and blocks input with introHold.
 * It then builds a tween sequence that shows the rewards and banner, brings the timer text into
 * place, and cancels introHold at the end to release both. Update formats AlphaMatch's secondsLeft
 * as minutes and seconds into the timer text through a reused StringBuilder.
 */
using Holoville.HOTween;
using VeldeNia.Common;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

class TimerUIController : MonoBehaviour {
    [SerializeField]
    Text timerText;
    [SerializeField]
    RectTransform startPosition;
    [SerializeField]
    CanvasGroup introBanner;
    [SerializeField]
    RewardsIntro rewardsIntro;
    [SerializeField]
    GameObject timerVisuals;

    [SerializeField]
    CanvasGroup timerGroup;
    [SerializeField]
    CanvasGroup rewardsGroup;

    private StringBuilder timeBuilder = new StringBuilder();

    private CancellationToken introHold = new CancellationToken();

    void Awake() {
        SingletonBehaviour<AlphaGame>.Instance.StartedMatch += OnNewMatchStarted;
        // All intro groups start hidden until the sequence fades them in.
        introBanner.alpha = 0;
        timerGroup.alpha = 0;
        rewardsGroup.alpha = 0;
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.StartedMatch -= OnNewMatchStarted;
        }
        introHold.EnsureCancelled();
    }

    void OnNewMatchStarted(AlphaMatch newMatch) {
        // Matches that are already ending get no intro.
        if (newMatch.CurrentState == AlphaMatch.State.Finishing || newMatch.CurrentState == AlphaMatch.State.Finished) {
            return;
        }

        rewardsIntro.Init(newMatch);

        timerVisuals.SetActive(newMatch.MatchDefinition.IsTimed);

        // Tutorials skip the intro, the timer pause and the input block, and only play the start
        // sound.
        if (newMatch.MatchDefinition.IsTutorial) {
            SingletonBehaviour<SoundManager>.Instance.GameStart.Play();
            return;
        }

        // Ends any earlier hold before re-arming the same token for this match.
        introHold.EnsureCancelled();
        introHold.Reset();
        var match = SingletonBehaviour<AlphaMatch>.Instance;
        match.RequestTimerPause(introHold);
        InputManager.instance.DisallowInputUntil(introHold, "timer mode intro");

        const float rewardIntroDuration = 3f;
        var timerTextTransform = (RectTransform)timerText.transform;
        var pos = timerTextTransform.position;
        var color = timerText.color;
        // The timer text starts at startPosition as transparent white. pos and color are saved so
        // the sequence can move it back and restore its colour.
        timerTextTransform.position = startPosition.position;
        timerText.color = Color.white;
        timerText.color = timerText.color.SetA(0);
        Sequence s = new Sequence();
        // The 60 s padding gives the sequence room for the inserts below, which are placed at
        // absolute times.
        s.AppendInterval(60f);
        float waiting = 0;

        // Offline matches and matches without rewards skip the rewards panel and wait 1 s instead.
        bool hasRewards = match.CurrentMatchMode != MenuMode.Offline && match.MatchDefinition.Rewards.Length > 0;
        if (hasRewards) {
            rewardsGroup.gameObject.SetActive(true);
            s.Insert(waiting, HOTween.To(rewardsGroup, 0, "alpha", 1f));
            s.Insert(waiting, HOTween.To(introBanner, 0.5f, "alpha", 1f));
            waiting += 0.5f;
            // With rewards, the banner fades in over 0 to 0.5 s and the rewards stay up until 3.5
            // s. They fade out by 4.0 s and are then deactivated.
            waiting += rewardIntroDuration;
            s.Insert(waiting, HOTween.To(rewardsGroup, 0.5f, "alpha", 0f));
            s.InsertCallback(waiting + 0.5f, () => rewardsGroup.gameObject.SetActive(false));
        } else {
            rewardsGroup.gameObject.SetActive(false);
            waiting += 1;
        }

        // In a timed match with rewards, the timer fades in at 3.5 s and moves home at 5.0 s. The
        // hold releases at 5.5 s. Without rewards, these times are 1, 2.5 and 3 s.
        if (newMatch.MatchDefinition.IsTimed) {
            s.Insert(waiting, HOTween.To(timerGroup, 0.5f, "alpha", 1f));
            s.Insert(waiting, HOTween.To(timerText, 0.5f, "color", timerText.color.SetA(1)));
            waiting += 1.5f;
            s.Insert(waiting, HOTween.To(timerTextTransform, 0.5f, "position", pos));
            s.Insert(waiting, HOTween.To(introBanner, 0.5f, "alpha", 0f));
            s.Insert(waiting, HOTween.To(timerText, 0.5f, "color", color));
            waiting += 0.5f;
            s.InsertCallback(waiting, () => {
                introHold.EnsureCancelled();
                SingletonBehaviour<SoundManager>.Instance.TimerStart.Play();
            });
        } else {
            // In untimed matches, the banner fades out and the hold is released at the same
            // moment.
            s.Insert(waiting, HOTween.To(introBanner, 0.5f, "alpha", 0f));
            s.InsertCallback(waiting, () => {
                introHold.EnsureCancelled();
                SingletonBehaviour<SoundManager>.Instance.GameStart.Play();
            });
        }
        s.Play();
    }

    void Update() {
        var match = SingletonBehaviour<AlphaMatch>.Instance;

        var timeLeftString = CalculateTimeLeftString(match.secondsLeft);
        timerText.text = timeLeftString;
    }

    /// <summary>
    /// Whole minutes, a colon, then the seconds part padded to two digits. trueMinutes holds that
    /// seconds part. For example, 125.7 gives 2 and 5, so "2:05".
    /// </summary>
    string CalculateTimeLeftString(float secondsLeft) {
        timeBuilder.Length = 0;
        timeBuilder.Append((int)(secondsLeft / 60f));
        timeBuilder.Append(":");
        int trueMinutes = (int)(secondsLeft % 60f);
        if (trueMinutes < 10) {
            timeBuilder.Append("0");
        }
        timeBuilder.Append(trueMinutes);
        return timeBuilder.ToString();
    }
}
