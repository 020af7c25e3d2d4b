/*
 * Shows pop-up requests one at a time from the shared queue. Each frame, once the shown request is
 * complete or none is shown, Refresh takes the next one from PeekNext and fills in its message,
 * the buttons that have labels and the parts its modifiers flag. A button click completes the
 * shown request and moves straight on to the next.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pop-up message box: shows the next queued request (its message and up to three answer
/// buttons) and hides when none waits.
/// </summary>
public class PopUpDialog : MonoBehaviour
{
	/// <summary>
	/// Keep this order: a request's Result casts its answer to this enum by number.
	/// </summary>
	public enum Choice
	{
		Yes,
		No,
		Maybe
	}

	/// <summary>
	/// Values are single bits so they combine with |, as WithModifiers does, and each part is
	/// tested by its own bit.
	/// </summary>
	[Flags]
	public enum Modifiers
	{
		None = 0,
		ShowBear = 1,
		ShowUserID = 2,
		DoNotCloseOnInput = 4,
		ShowCurrencyLabel = 8
	}

	[SerializeField] Text messageLabel;
	[SerializeField] Button yesButton;
	[SerializeField] Text yesLabel;
	[SerializeField] Button noButton;
	[SerializeField] Text noLabel;
	[SerializeField] Button maybeButton;
	[SerializeField] Text maybeLabel;
	[SerializeField] GameObject bear;
	[SerializeField] Text userIDLabel;
	[SerializeField] GameObject currencyLabel;

	PopUpDialogRequest showing;

	void Awake()
	{
		yesButton.onClick.AddListener(() => Answer(r => r.ChooseYes()));
		noButton.onClick.AddListener(() => Answer(r => r.ChooseNo()));
		maybeButton.onClick.AddListener(() => Answer(r => r.ChooseMaybe()));
		SetShown(false);
	}

	void Answer(Action<PopUpDialogRequest> choose)
	{
		if (showing == null) return;
		// The request leaves the dialog before its choice runs. Refresh then shows whichever
		// request waits next, which may be one that the callbacks just committed.
		var answered = showing;
		showing = null;
		choose(answered);
		Refresh();
	}

	void Update()
	{
		// A live request stays up. Otherwise, including a request cancelled elsewhere, the queue
		// is checked again every frame.
		if (showing != null && !showing.IsComplete) return;
		showing = null;
		Refresh();
	}

	void Refresh()
	{
		showing = PopUpDialogRequest.PeekNext();
		SetShown(showing != null);
		if (showing == null) return;
		messageLabel.text = showing.Message;
		SetButton(yesButton, yesLabel, showing.YesLabel);
		SetButton(noButton, noLabel, showing.NoLabel);
		SetButton(maybeButton, maybeLabel, showing.MaybeLabel);
		bear.SetActive((showing.Modifiers & Modifiers.ShowBear) != 0);
		currencyLabel.SetActive((showing.Modifiers & Modifiers.ShowCurrencyLabel) != 0);
		bool showUserID = (showing.Modifiers & Modifiers.ShowUserID) != 0;
		userIDLabel.gameObject.SetActive(showUserID);
		if (showUserID) userIDLabel.text = "ID: " + AlphaGame.Instance.Info.UserID;
	}

	/// <summary>
	/// The dialog's parts are its children; hidden together when no request waits.
	/// </summary>
	void SetShown(bool shown)
	{
		foreach (Transform part in transform) part.gameObject.SetActive(shown);
	}

	static void SetButton(Button button, Text label, string text)
	{
		// A request without that answer hides its button, and the label is blanked so old text
		// does not remain.
		button.gameObject.SetActive(text != null);
		label.text = text ?? string.Empty;
	}
}
