/*
 * Runs an autoplay coroutine during matches while the serialized isEngaged flag is set. Update
 * starts it when a match exists and none is running, and stops it when the flag is cleared.
 * Match-start and return-to-menu events also start and stop it. FindRandomUnselectedLetter picks a
 * selectable letter toggle that is not on from a board.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

internal class Autoplayer : MonoBehaviour {

    [SerializeField]
    private bool isEngaged;
    /// <summary>
    /// Null whenever no autoplay coroutine runs; StartAutoplayer and Update check this so a second
    /// one is never started.
    /// </summary>
    private IEnumerator autoPlayCoro;

    private void Start ()
    {
        SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu += OnReturningToMenu;
        SingletonBehaviour<AlphaGame>.Instance.StartedMatch += OnStartedMatch;
    }

    private void OnDestroy()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu -= OnReturningToMenu;
            SingletonBehaviour<AlphaGame>.Instance.StartedMatch -= OnStartedMatch;
        }
    }

    private void OnStartedMatch (AlphaMatch obj)
    {
        if (isEngaged) {
            StartAutoplayer();
        }
    }
    
    private void OnReturningToMenu ()
    {
        // StopAutoplayer needs a running coroutine, so the null check guards its StopCoroutine
        // call.
        if (autoPlayCoro != null) {
            StopAutoplayer();
        }
    }
      
    private void StopAutoplayer ()
    {
        StopCoroutine(autoPlayCoro);
        autoPlayCoro = null;
    }

    // Update is called once per frame
    void Update () {
        if (isEngaged) {
            if (SingletonBehaviour<AlphaMatch>.HasInstance && autoPlayCoro == null) {
                StartAutoplayer();
            }
        }
        else if (autoPlayCoro != null) {
            StopAutoplayer();
        }
    }

    private void StartAutoplayer ()
    {
        if (autoPlayCoro == null) {
            autoPlayCoro = Autoplay();
            StartCoroutine(autoPlayCoro);
        }
    }

    private IEnumerator Autoplay ()
    {
        while (true) {
            yield return null;
        }
    }

    private AToggle FindRandomUnselectedLetter (AlphaBoard board)
    {
        var allLetters = board.AllAlphaLetters;

        if (allLetters.Count == 0) {
            return null;
        }

        // The scan starts at a random index and wraps: with 5 letters and start 3 it tries 3, 4,
        // 0, 1, 2, so each letter is checked once.
        var selectIndex = UnityEngine.Random.Range(0, allLetters.Count);
        for (var i = 0; i < allLetters.Count; i++) {
            var tryIndex = (selectIndex + i) % allLetters.Count;
            var letter = allLetters[tryIndex];
            if (!letter.IsSelectable) {
                continue;
            }
            var t = allLetters[tryIndex].GetComponent<AToggle>();
            if (!t.isOn) {
                Debug.Log("selecting " + letter.Characters + " while animating " + board.IsAnimatingStateChange);
                return t;
            }
        }

        // Reached when no letter is both selectable and off.
        return null;
    }
}
