/*
 * Shows the score of the word being spelled. When a word is accepted, it floats that score from
 * this label toward the match's score target. Start clones its own object to make a floater,
 * removes this component from the clone, and places the clone beside the label. Letter changes
 * update the label's text and colour. An accepted word starts FloatScore, which resets any running
 * tween, shows the score on the floater, and tweens the floater to the target while shrinking it
 * to nothing.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Holoville.HOTween;
using Holoville.HOTween.Core;

[RequireComponent(typeof(Text))]
public class WordScoreLabel : MonoBehaviour
{
    Text label;
    AlphaMatch match;
    Vector2 anchorOrigin;
    Text floaterText;
    RectTransform floaterRect;
    bool isFloatDelayAborted;

    [SerializeField] Color validColor;
    [SerializeField] Color invalidColor;

    void Start()
    {
        label = GetComponent<Text>();
        match = GetComponentInParent<AlphaMatch>();
        
        floaterRect = (RectTransform) Instantiate(gameObject).transform;
        floaterRect.gameObject.name = "score floater";
        floaterText = floaterRect.GetComponent<Text>();
        floaterText.color = validColor;
        floaterText.text = string.Empty;
        // The clone copies this component too, and without removal it would make its own floater.
        Destroy(floaterRect.GetComponent<WordScoreLabel>());
        floaterRect.SetParent(transform.parent, false);
        // Saved so TryCancelFloat can put the floater back after a tween has moved it.
        anchorOrigin = floaterRect.anchoredPosition;

        match.OnSelectedLettersChanged += OnSelectedLettersChanged;
        match.OnWordAccepted += OnWordAccepted;

        OnSelectedLettersChanged(string.Empty, 0);
    }

    void OnDestroy()
    {
        TryCancelFloat();

        if (match != null)
        {
            match.OnSelectedLettersChanged -= OnSelectedLettersChanged;
            match.OnWordAccepted -= OnWordAccepted;
        }
    }
        
    void OnSelectedLettersChanged(string currentWord, int currentWordScore)
    {
        // A letter change ends FloatScore's wait before that wait reaches the tween.
        isFloatDelayAborted = true;

        if (currentWord.Length == 0)
            label.text = string.Empty;
        else 
            label.text = currentWordScore.ToString();

        label.color = match.CanAccept ? validColor : invalidColor;
    }

    void TryCancelFloat()
    {
        if (floaterRect != null)
        {
            // Stops tweens on the floater and restores its start position and full scale.
            HOTween.Kill(floaterRect);
            floaterRect.anchoredPosition = anchorOrigin;
            floaterRect.localScale = Vector3.one;
        }
    }


    void OnWordAccepted(string word, int wordScore)
    {
        StartCoroutine(FloatScore(wordScore));
    }

    IEnumerator FloatScore(int wordScore)
    {
        TryCancelFloat();

        floaterText.text = wordScore.ToString();
        isFloatDelayAborted = false;
        
        // The end time equals the current time, so the loop yields for one frame. It ends early if
        // letters changed in the meantime.
        float delayEndTime = Time.unscaledTime;
        while (!isFloatDelayAborted && Time.unscaledTime <= delayEndTime)
            yield return null;

        HOTween.To(floaterRect, .7f, new TweenParms().Prop("position", SingletonBehaviour<AlphaMatch>.Instance.scoreTextTarget.position).Ease(EaseType.EaseInOutQuad));
        // This tween starts 0.5 s in, so the floater shrinks over the last 0.2 s of the 0.7 s
        // move. When it completes, it clears the text and resets the match's ScoreOffset.
        HOTween.To(floaterRect, .2f, new TweenParms().Prop("localScale", Vector3.zero).Delay(.5f).OnComplete(() =>
        {
            floaterText.text = string.Empty;

            SingletonBehaviour<AlphaMatch>.Instance.ScoreOffset = 0;
        }));
    }
}
