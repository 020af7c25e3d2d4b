/*
 * Shows a one-time tutorial that prompts the player to use regen. It appears only after at least
 * two completed games, when the reward screen has a madlib and regen has never been used. Awake
 * hides the object when those conditions fail. OnEnable checks them again and runs ShowTutorial,
 * which waits, plays the intro animation, polls until regen is used, then plays the outro and
 * stops the panel taking input.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(Animator))]
public class RegenMadlibsTutorial : MonoBehaviour
{
    [SerializeField] TeaseOnce regenUsed;
    [SerializeField] EggRewardScreen rewardScreen;

    void Awake ()
    {
        gameObject.SetActive(IsTutorialRequired);
    }

    void OnEnable ()
    {
        if (IsTutorialRequired)
            StartCoroutine(ShowTutorial());
    }

    bool IsTutorialRequired
    {
        get
        {
            int played = MetaGameService.Instance.GetLifetimeGamesCompleted();
            // Two or more lifetime completed games are needed: played = 1 gives false, played = 2
            // gives true.
            var playedLevels = played >= 2;
            return playedLevels && rewardScreen.IsMadlibPresent && !regenUsed.IsUsedEver;
        }
    }

    IEnumerator ShowTutorial ()
    {
        const float introPause = 1f;
        // Unscaled time keeps the one-second delay running even while the time scale is zero.
        var startTime = Time.unscaledTime + introPause;
        while (Time.unscaledTime < startTime)
            yield return null;
        SingletonBehaviour<AlphaMatch>.Instance.TriggerMadlibTutorialShown();
        var tutAnim = GetComponent<Animator>();
        tutAnim.SetTrigger("on-start");
        // Polled once per frame; the tutorial stays on screen until regen has been used at least
        // once.
        while (!regenUsed.IsUsedEver)
            yield return null;
        tutAnim.SetTrigger("on-complete");
        var group = GetComponent<CanvasGroup>();
        // The panel remains while its outro plays, but clicks pass through it and its controls are
        // disabled.
        group.blocksRaycasts = false;
        group.interactable = false;
    }
}
