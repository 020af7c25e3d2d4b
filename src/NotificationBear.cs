/*
 * Slides a spawner's bear between a resting spot and an off-screen marker and fades a text bubble
 * in and out with HOTween tweens. The first Update records both positions and parks the bear off
 * screen, so the show and hide calls depend on that frame having run. A show requested while the
 * object is inactive is stored in a flag and played by Update once it runs again. The tutorial
 * coroutine chains these calls: it blocks input, shows each text until a tap, then hides
 * everything and restores input.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class NotificationBear : MonoBehaviour
{
    public BearSpawner spawner;
    public GameObject textBubble;
    public Transform offscreenMarker;
    public Text textBubbleText;
    public Vector3 startPosition = Vector3.zero;
    Vector3 offScreenPosition = Vector3.zero;

    /// <summary>
    /// Set by ShowBear when the object is inactive, because a tween started then would not be seen;
    /// Update consumes it.
    /// </summary>
    bool isBearShownOnEnable;

    CancellationToken token;

    void Start()
    {
        if (textBubble != null)
        {
            textBubble.GetComponent<SetAlphaChildren>().alpha = 0f;
            textBubble.SetActive(false);
        }
    }

    void Update()
    {
        // Both vectors start at zero, so this runs on the first frame and captures the layout
        // once.
        if (offScreenPosition == startPosition)
        {
            startPosition = spawner.transform.position;
            offScreenPosition = offscreenMarker.position;
            // Parks the bear off screen so that the first ShowBear has somewhere to slide in from.
            spawner.transform.position = offScreenPosition;
        }
        if (isBearShownOnEnable)
        {
            SlideBearOnScreen();
            isBearShownOnEnable = false;
        }
    }

    public void ApplySkin(SkinAlphaBear skin)
    {
        Debug.Log("Spawner Bear: " + (spawner.Bear == null ? "NULL" : spawner.Bear.gameObject.name));
        skin.Apply(spawner.Bear);
    }

    private void SlideBearOnScreen()
    {
        // Uses time-scale independent updating, so the slide still plays while the game is paused.
        HOTween.To(spawner.transform, 0.5f, new TweenParms().
                                            Prop("position", startPosition).
                                            Delay(0f).
                                            Ease(EaseType.EaseOutBack).
                                            UpdateType(UpdateType.TimeScaleIndependentUpdate));
    }

    public void ShowBear(bool instant = false)
    {
        // Returning early keeps repeated calls from restarting the slide.
        if (spawner.IsBearVisible)
        {
            return;
        }
        spawner.Show();
        if (instant)
        {
            spawner.transform.position = startPosition;
        }
        else
        {
            if (!gameObject.activeInHierarchy)
            {
                isBearShownOnEnable = true;
                return;
            }
            SlideBearOnScreen();
        }
    }

    public void HideBear(bool instant = false)
    {
        if (!spawner.IsBearVisible)
        {
            return;
        }
        if (instant)
        {
            // Hides first, then snaps into place, with no tween.
            spawner.Hide();
            spawner.transform.position = offScreenPosition;
        }
        else
        {
            // The longer 1.5 second slide-out calls Hide only on completion, so the bear stays
            // visible while it moves.
            HOTween.To(spawner.transform, 1.5f, new TweenParms().
                                                Prop("position", offScreenPosition).
                                                Ease(EaseType.EaseInBack).
                                                OnComplete(delegate
            {
                spawner.Hide();
            }));
        }
    }

    public void ShowText(string text)
    {
        PlatformSpecifics.TapStringFix(ref text);
        textBubbleText.text = text;
        // Completing any running fade first matters: a pending HideText tween would otherwise fire
        // its OnComplete later and deactivate the bubble just shown.
        HOTween.Complete(textBubble.GetComponent<SetAlphaChildren>());
        textBubble.SetActive(true);
        textBubble.GetComponent<SetAlphaChildren>().alpha = 0f;
        HOTween.To(textBubble.GetComponent<SetAlphaChildren>(), 0.5f, new TweenParms().
                                                                      Prop("alpha", 1f).
                                                                      Delay(0f).
                                                                      Ease(EaseType.Linear));
    }

    public void HideText()
    {
        HOTween.To(textBubble.GetComponent<SetAlphaChildren>(), 0.5f, new TweenParms().
                                                                      Prop("alpha", 0f).
                                                                      Delay(0f).
                                                                      Ease(EaseType.Linear).
                                                                      OnComplete(delegate
            {
                textBubble.SetActive(false);
            }));
    }

    public void ShowTutorialTexts(string[] texts, System.Action onFinish)
    {
        StartCoroutine(DoTutorialTexts(texts, onFinish));
    }

    IEnumerator DoTutorialTexts(string[] texts, System.Action onFinish)
    {
        token = new CancellationToken();
        // Input stays blocked until the token is cancelled at the end of this coroutine.
        InputManager.instance.DisallowInputUntil(token, "mode tutorial");
        yield return null;
        yield return null;

        ShowBear();
        yield return new WaitForSeconds(0.3f);
        foreach (string text in texts)
        {
            ShowText(text);
            yield return new WaitForSeconds(0.2f);
            // Each text stays up until the next press; the 0.2 second wait before it keeps the
            // press that closed the last text from also closing this one.
            while (!PlatformSpecifics.GetInputDown(0)) { yield return null; }
        }
        HideBear();
        HideText();
        // Waits out the 0.5 second text fade, so onFinish runs before the 1.5 second bear
        // slide-out has ended.
        yield return new WaitForSeconds(0.5f);
        
        token.Cancel();
        token = null;
        onFinish();
    }
}
