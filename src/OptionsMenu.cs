using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The options screen: sound on/off (kept in the player's progress), credits, the newsletter
/// sign-up until it is complete, and support by mail.
/// </summary>
public class OptionsMenu : MonoBehaviour
{
	public enum SupportRequest
	{
		Email,
		Cancelled
	}

	public event Action<SupportRequest> AskedForSupport;

	[SerializeField] Toggle soundToggle;
	[SerializeField] Button supportButton;
	[SerializeField] string supportAddress = "support@studio.example";
	[SerializeField] GameObject newsletterButton;

	ScreenStacker stacker = new ScreenStacker(ScreenStack.Type.ChildMenu);

	void Awake()
	{
		soundToggle.onValueChanged.AddListener(OnSoundToggled);
		supportButton.onClick.AddListener(AskForSupport);
	}

	public void Show()
	{
		soundToggle.isOn = !MetaGameService.Instance.GetMuted();
		newsletterButton.SetActive(!MetaGameService.Instance.NewsletterController.IsComplete);
		gameObject.SetActive(true);
		stacker.OnShow(gameObject);
	}

	public void Hide()
	{
		stacker.OnHide();
		gameObject.SetActive(false);
	}

	/// <summary>
	/// The sound manager keeps the choice in the player's progress and mutes again at the next start.
	/// </summary>
	void OnSoundToggled(bool isOn)
	{
		if (isOn) SoundManager.Instance.UnMute();
		else SoundManager.Instance.Mute();
	}

	/// <summary>
	/// Posts the log first (LogWatcher), so the mail carries its link when the post succeeded.
	/// </summary>
	void AskForSupport()
	{
		AlphaGame.Instance.Logger.CreateLogPost(logURL =>
		{
			string subject = WWW.EscapeURL("Support request " + AlphaGame.Instance.Info.UserID);
			string body = logURL == null ? "" : "&body=" + WWW.EscapeURL("Log: " + logURL);
			Application.OpenURL("mailto:" + supportAddress + "?subject=" + subject + body);
			if (AskedForSupport != null) AskedForSupport(SupportRequest.Email);
		});
	}
}
