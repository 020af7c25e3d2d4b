/*
 * Shows and hides a dialog with Animator triggers and registers it in the dialog screen stack
 * while shown. Visibility is read from the CanvasGroup's interactable flag, which this code sets
 * false only in Awake, so the show animation has to change it. Show raises Showing and starts
 * TrackHide, which waits until the flag clears, then pops the stack and raises FullyHidden. Cancel
 * and Next record LastResult before hiding, and cancellable dialogs register Cancel with
 * InputManager while shown.
 */
using System;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(Animator))]
public class GenericDialog : MonoBehaviour
{
    public enum State
    {
        Cancelled,
        Continued
    };

#pragma warning disable 0649
    [SerializeField] bool isCancellable = true;
#pragma warning restore 0649
    
    Animator anim;
    CanvasGroup dialogGroup;
    ScreenStacker stacker = new ScreenStacker(ScreenStack.Type.Dialog);

    public event Action Showing;
    public event Action FullyHidden;

    /// <summary>
    /// The dialog closes as Continued once the token is cancelled.
    /// </summary>
    public void ShowWhile(CancellationToken showToken)
    {
        Show();
        showToken.OnCancel += Next;
    }

    public void Show()
    {
        // An early return while visible avoids a second stack push, hide-tracking coroutine and
        // cancel action.
        if (IsVisible)
        {
            return;
        }
        
        stacker.OnShow(gameObject);
        if (Showing != null)
        {
            Showing();
        }
    
        // Clears any pending hide trigger so it cannot close the dialog straight after it opens.
        anim.ResetTrigger("on-hide");
        anim.SetTrigger("on-show");
        StartCoroutine(TrackHide());

        if (isCancellable)
        {
            InputManager.instance.PushCancelAction(Cancel);
        }
    }

    public bool IsVisible { get { return dialogGroup.interactable; } }
    public State LastResult { get; private set; }

    public void Cancel()
    {
        LastResult = State.Cancelled;
        Hide();
    }

    public void Next()
    {
        LastResult = State.Continued;
        Hide();
    }

    void Awake()
    {
        anim = GetComponent<Animator>();
        dialogGroup = GetComponent<CanvasGroup>();
        dialogGroup.interactable = false;
    }

    void Hide()
    {
        if (isCancellable)
        {
            // The cancel action is removed even when the dialog is not visible.
            InputManager.instance.RemoveCancelAction(Cancel);
        }
        if (IsVisible)
        {
            anim.SetTrigger("on-hide");
            anim.ResetTrigger("on-show");
        }
    }

    IEnumerator TrackHide()
    {
        //since it takes two frames to update the state machine
        yield return null;
        yield return null;
        // Waits until the hide animation makes the group non-interactable before popping the
        // stack.
        while (IsVisible)
        {
            yield return null;
        }
        stacker.OnHide();
        if (FullyHidden != null)
        {
            FullyHidden();
        }
    }
}
