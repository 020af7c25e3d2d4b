using System;
using System.Collections.Generic;

/// <summary>
/// A message for the pop-up dialog, built with the With* calls and queued by Commit. The dialog
/// shows the next request (Blocker before Info, oldest first) and ends it with ChooseYes, ChooseNo
/// or ChooseMaybe; Cancel takes it away without an answer. The bool callbacks get true for yes, the
/// plain ones run on any answer; neither runs on Cancel.
/// </summary>
public partial class PopUpDialogRequest
{
    /// <summary>
    /// The answer given, in the order of the dialog's choices: yes, no, maybe.
    /// </summary>
    enum Answer
    {
        Yes,
        No,
        Maybe,
    }

    static readonly List<PopUpDialogRequest> s_pending = new List<PopUpDialogRequest>();

    /// <summary>
    /// Raised when a request joins the queue.
    /// </summary>
    public static event Action<PopUpDialogRequest> Committed;

    Action<bool> answered;
    Action closed;
    bool isCommitted;
    Answer answer = Answer.No;

    public PopUpDialogRequest(string title, string message, PopUpPriority priority)
    {
        Title = title;
        Message = message;
        Priority = priority;
    }

    /// <summary>
    /// Identifies the request (for logs and analytics); the text shown is Message.
    /// </summary>
    public string Title { get; private set; }
    public string Message { get; private set; }
    public PopUpPriority Priority { get; private set; }

    /// <summary>
    /// A button's label is null when the request has no such button.
    /// </summary>
    public string YesLabel { get; private set; }
    public PopUpIcon YesIcon { get; private set; }
    public string NoLabel { get; private set; }
    public PopUpIcon NoIcon { get; private set; }
    public string MaybeLabel { get; private set; }

    /// <summary>
    /// True once the request was answered or cancelled.
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Shows message under title with a single "OK" button.
    /// </summary>
    public static PopUpDialogRequest MessageBox(string title, string message)
    {
        return new PopUpDialogRequest(title, message, PopUpPriority.Info)
            .WithYesLabel("OK", PopUpIcon.Check)
            .Commit();
    }

    /// <summary>
    /// The request the dialog should show now, or null when none waits.
    /// </summary>
    public static PopUpDialogRequest PeekNext()
    {
        PopUpDialogRequest next = null;
        for (int i = 0; i < s_pending.Count; ++i)
        {
            if (next == null || s_pending[i].Priority > next.Priority)
            {
                next = s_pending[i];
            }
        }
        return next;
    }

    public PopUpDialogRequest WithYesLabel(string label, PopUpIcon icon)
    {
        YesLabel = label;
        YesIcon = icon;
        return this;
    }

    public PopUpDialogRequest WithNoLabel(string label, PopUpIcon icon)
    {
        NoLabel = label;
        NoIcon = icon;
        return this;
    }

    public PopUpDialogRequest WithMaybeLabel(string label)
    {
        MaybeLabel = label;
        return this;
    }

    /// <summary>
    /// onAnswered gets true when yes was chosen, false otherwise.
    /// </summary>
    public PopUpDialogRequest WithCallback(Action<bool> onAnswered)
    {
        answered += onAnswered;
        return this;
    }

    /// <summary>
    /// onClosed runs whichever answer was chosen.
    /// </summary>
    public PopUpDialogRequest WithCallback(Action onClosed)
    {
        closed += onClosed;
        return this;
    }

    /// <summary>
    /// Queues the request for the dialog; a request is queued once, and never after it ended.
    /// </summary>
    public PopUpDialogRequest Commit()
    {
        if (isCommitted || IsComplete)
        {
            return this;
        }

        isCommitted = true;
        s_pending.Add(this);
        if (Committed != null)
        {
            Committed(this);
        }
        return this;
    }

    /// <summary>
    /// Ends the request without an answer: it leaves the queue (and the dialog, which sees it
    /// complete) and no callback runs.
    /// </summary>
    public void Cancel()
    {
        if (IsComplete)
        {
            return;
        }
        IsComplete = true;
        s_pending.Remove(this);
    }

    public void ChooseYes()
    {
        Complete(Answer.Yes);
    }

    public void ChooseNo()
    {
        Complete(Answer.No);
    }

    public void ChooseMaybe()
    {
        Complete(Answer.Maybe);
    }

    void Complete(Answer chosen)
    {
        if (IsComplete)
        {
            return;
        }
        IsComplete = true;
        answer = chosen;
        s_pending.Remove(this);

        if (answered != null)
        {
            answered(chosen == Answer.Yes);
        }
        if (closed != null)
        {
            closed();
        }
    }
}
