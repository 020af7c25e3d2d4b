/*
 * Drives a bear's Animator through random idle animations, menu highlight and click reactions,
 * celebration and panic states, and a selfie pose event. On enable it starts an idle coroutine
 * and, only with an AlphaMatch among its parents, a panic coroutine that sets the panic flag every
 * frame. It listens to a parent ScrollSnap so the bear plays a highlight when its notch is
 * scrolled to. Idle animations listed in audioAnims are spaced apart by static timing shared by
 * all bears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class BearAnimationMediator : MonoBehaviour {

    [SerializeField] private List<int> audioAnims;
    /// <summary>
    /// Static, so the 10 to 20 second gap between audio idle animations holds across all instances.
    /// </summary>
    private static float timeLastAudioAnim = 0;
    private static float minTimeBetweenAudioAnims = 0;

    [SerializeField] private float maxIdlePause = 1; // random between pause-time

    [SerializeField] private int idleAnimCount = 5;
    [SerializeField] private int selectedAnimCount = 2;

    [SerializeField] private float maxPanicTime = 30;

    private Animator animator;
    private ScrollSnap selector;
    /// <summary>
    /// Notch index set by OnUpdatedSiblingOrder; it stays -1 until set.
    /// </summary>
    private int ourNotchIndex = -1;
    /// <summary>
    /// Read by PanicAnims, where a request forces panic whatever the match clock says.
    /// </summary>
    private bool isPanicOverrideRequested;
    
    public event Action SelfiePosed;

    #region external interface

    public void OnSelected()
    {
        animator.SetTrigger("menu-clicked");
    }

    public void OnUpdatedSiblingOrder (int newOrder)
    {
        this.ourNotchIndex = newOrder;
    }

    public void OnSpeech()
    {
        // -1 makes OnScrolledTo treat this bear as pointed to, so it plays a highlight.
        OnScrolledTo(-1);
    }

    public void OnPowerUse()
    {
        OnSelected();
    }

    public bool IsIdleAllowed { get; set; }

    public void EnableSelfie ()
    {
        animator.SetBool("selfie", true);
    }

    public bool IsWinningChallenge
    {
        set {
            IsCelebrating = value;
            // Winning sets celebration and clears panic; losing does the reverse.
            IsPanicing = !value;
        }
    }

    public bool IsCelebrating
    {
        set {
            animator.SetBool("score", value);
        }
    }

    public bool IsPanicing
    {
        set {
            animator.SetBool("is-panic-time!", value); // nb will be overridden when in a timed match
            // Kept so that PanicAnims, which rewrites the animator flag every frame, still honours
            // the request.
            this.isPanicOverrideRequested = value;
        }
    }

    #endregion

    #region Mono callbacks

    private void Awake ()
    {
        IsIdleAllowed = true;
    }

    private void OnEnable()
    {
        animator = GetComponent<Animator>();
        StartCoroutine(AnimateIdleAnims());

        // On the first enable selector is still null because Start has not run, and Start
        // subscribes; later enables subscribe here and OnDisable unsubscribes.
        if (selector != null) {
            selector.CurrentNotchIndexChanged += OnScrolledTo;
        }

        // Panic is only driven when a match is among the parents.
        var isInMatch = GetComponentInParent<AlphaMatch>() != null;
        if (isInMatch ) {
            StartCoroutine(PanicAnims());
        }

        var resetter = GetComponent<ResetAnimBeforeDisappear>();
        if(resetter != null)
            resetter.ResetStarted += OnReset;
    }

    private void Start()
    {
        selector = GetComponentInParent<ScrollSnap>();
        if (selector != null) {
            selector.CurrentNotchIndexChanged += OnScrolledTo;
        }
    }

    private void OnReset(GameObject self)
    {
        // Animator parameters are set only while the object is active; IsPanicing is cleared
        // either way.
        if (gameObject.activeSelf) {
            animator.SetBool("merge", false);
            animator.SetBool("score", false);
            animator.SetBool("selfie", false);
        }
        IsPanicing = false;
    }

    private void OnDisable ()
    {
        if (selector != null) {
            selector.CurrentNotchIndexChanged -= OnScrolledTo;
        }

        // Reset so the next enable starts with idle animations allowed.
        IsIdleAllowed = true;
    }

    #endregion

    #region animator hooks

    private void OnSelfiePosed ()
    {
        if(SelfiePosed!=null)
            SelfiePosed();
    }


    private void OnScrolledTo (int newSelectionIndex)
    {
        // -1 matches every bear; otherwise only the bear whose notch equals the new index reacts.
        var isThisTilePointedTo = newSelectionIndex == -1 || newSelectionIndex == ourNotchIndex;

        if (isThisTilePointedTo) {
            animator.SetTrigger("menu-highlighted");
            // Random variant in [0, selectedAnimCount), so 0 or 1 with the default of 2.
            var selectedAnim = UnityEngine.Random.Range(0, selectedAnimCount);
            animator.SetInteger("menu-highlighted-index", selectedAnim);
        }
    }

    #endregion
    
    private System.Collections.IEnumerator PanicAnims ()
    {
        // A random start delay of up to maxIdlePause staggers the bears.
        var fuzzTime = UnityEngine.Random.value * maxIdlePause;
        yield return new WaitForSeconds (fuzzTime);

        // Example: maxPanicTime 30 gives a threshold between 28.5 and 30.5 seconds left.
        var fuzzyMaxPanicTime = maxPanicTime + UnityEngine.Random.Range(-1.5f, 0.5f);

        while (true) {
            
            // Panic when requested, or in a timed, unfinished match whose seconds left are at or
            // under the threshold.
            var isTimeToPanic = isPanicOverrideRequested || 
                SingletonBehaviour<AlphaMatch>.HasInstance &&
                    SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsTimed &&
                    SingletonBehaviour<AlphaMatch>.Instance.secondsLeft <= fuzzyMaxPanicTime &&
                    SingletonBehaviour<AlphaMatch>.Instance.CurrentState != AlphaMatch.State.Finished;

            animator.SetBool("is-panic-time!", isTimeToPanic);
            yield return null;
        }
    }
    
    private IEnumerator AnimateIdleAnims()
    {
        var lastIdleAnim = -1;
        animator.SetInteger("idle", -1);

        while (true) {
            var timeToNextIdleAnim = (UnityEngine.Random.value * maxIdlePause);
            yield return new WaitForSeconds (timeToNextIdleAnim);
                    
            // Statics kill CPU when they're offscreen, so check if that's the case
            var isVisible = GetComponent<AlphaBear>().armLeft.isVisible && GetComponent<AlphaBear>().armRight.isVisible;
            
            // An audio animation needs both arms visible and the shared gap elapsed.
            var isAudioPlayable = isVisible && ( Time.time - timeLastAudioAnim >= minTimeBetweenAudioAnims );

            // Anim "random" walk
            int newIdleAnim; // 0 - idleAnimCount
            bool newIdleIsAudioAnim;

            // The inner loop retries up to five draws in total to avoid repeating the last
            // animation; the outer loop redraws while an unplayable audio animation is chosen,
            // sharing the same counter.
            var attemptsRemaining = 5;
            // first to be unplayable
            do {
                // then to be equal
                do {
                    newIdleAnim = UnityEngine.Random.Range(0, idleAnimCount);
                    newIdleIsAudioAnim = audioAnims.Contains(newIdleAnim);
                    attemptsRemaining--;
                } while ((newIdleAnim == lastIdleAnim) && (attemptsRemaining > 0)); 
            } while (newIdleIsAudioAnim && !isAudioPlayable);

            // Indices 1, 3 and 7 may play even when idle animations are not allowed.
            if (IsIdleAllowed || newIdleAnim == 1 || newIdleAnim == 7 || newIdleAnim == 3) {
                animator.SetInteger("idle", newIdleAnim);

                // Wait until leaving idle to reset
                while (animator.GetCurrentAnimatorStateInfo(0).IsName("Base.Static")) {
                    if (newIdleIsAudioAnim) {
                        timeLastAudioAnim = Time.time;
                        minTimeBetweenAudioAnims = UnityEngine.Random.Range(10f, 20f);
                    }
                    yield return null;
                }
                // Resets the idle parameter to -1 once the animator has left Base.Static.
                animator.SetInteger("idle", -1);
                lastIdleAnim = newIdleAnim;
                // Wait until back to idle to be eligible for next anticipation start
                while (!animator.GetCurrentAnimatorStateInfo(0).IsName("Base.Static")) {
                    // An audio animation keeps the shared timestamp current until the animator is
                    // back in Base.Static.
                    if (newIdleIsAudioAnim) {
                        timeLastAudioAnim = Time.time;
                    }
                    yield return null;
                }
            }
            else {
                // if we can't idle, wait 4 to 8 seconds and try again
                yield return new WaitForSeconds(4f + 4f * UnityEngine.Random.value);
            }
        }
    }
}
