/*
 * Shares a challenge, a won bear's polaroid or a finished match to Facebook or to the platform's
 * sharing service. Each AskFor method fills the shared fields: share text, Facebook parameters,
 * link, challenge ID, and bear and madlib data. It then restarts the polaroid upload and starts
 * either the Facebook coroutine or a social share. Both share coroutines first run WaitForLinks,
 * which blocks input until the uploaded image URL arrives and, for new challenges, the generated
 * challenge link too. A share ends by raising Shared and advancing the dialog, while a failed link
 * stores the "no url" sentinel, which stops the share. A new AskFor call overwrites these fields
 * even if an earlier share is still waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

[RequireComponent(typeof(GenericDialog))]
public class ShareDialog : MonoBehaviour
{
	/// <summary>
	/// Raised after a share with the challenge ID (null for non-challenge shares), the bear ID
	/// passed in the bearName slot, the madlib template and text, the tease template index (-1 when
	/// none was picked) and the banner URL.
	/// </summary>
	public delegate void SharedCallback(string challengeID, string bearName, string madlibTemplate, string completeMadlib, int teaseIndex, string bannerURL);
	public event SharedCallback Shared;

	/// <summary>
	/// Receives the generated challenge link, and is set only by AskForChallengeShare.
	/// </summary>
	public delegate void ShareLinkCallback(string shareLink);

	[SerializeField]
	private GameObject linkOnlyButtonRoot;

	[SerializeField]
	private GameObject challengeExplainationRoot;

	[SerializeField]
	private string[] teaseTemplates;

	[SerializeField]
	private string[] bannerURLs;

	private GenericDialog dialog;

	private string linkToShare;

	/// <summary>
	/// The running upload coroutine, kept so that a newer upload can stop it.
	/// </summary>
	private IEnumerator polaroidUploader;

	/// <summary>
	/// Sentinel for "no URL". In polaroidURL it means the upload was skipped or failed; in
	/// linkToShare it means link generation failed and the share is abandoned.
	/// </summary>
	private static readonly string s_urlError = "no url";

	/// <summary>
	/// Null means the upload is still pending, and WaitForLinks waits until this becomes non-null.
	/// </summary>
	private string polaroidURL;

	private FBShareParameters fbImageShare;

	private FBShareParameters fbNoImageShareFallback;

	/// <summary>
	/// Composite format for the social message, whose {0} receives the share link.
	/// </summary>
	private string preLinkSocialShareText;

	private string bearID;

	private string madlibTemplate;

	private string madlib;

	private string chosenBannerURL;

	private string currentChallengeID = null;

	private ShareDialog.ShareLinkCallback currentLinkCallback;

	private int chosenTeaseTemplateIndex = -1;

	/// <summary>
	/// Removes anything in angle brackets, so "&lt;b&gt;Hi&lt;/b&gt; there" becomes "Hi there".
	/// </summary>
	private Regex madlibCleaner = new Regex("<[^>]*>");

	public void AskForChallengeShare(string challengeID, int score, string bearID = null, string madlib = null, string madlibTemplate = null, Texture2D image = null, ShareDialog.ShareLinkCallback onShareLink = null)
	{
		// Clearing linkToShare after setup, with a challenge ID set, makes WaitForLinks request a
		// fresh challenge link.
		this.SetUpChallengeShare(challengeID, score, madlib, image, bearID, madlibTemplate);
		this.linkToShare = null;
		this.currentLinkCallback = onShareLink;
		this.TryPolaroidUpload(image);
		if (PlatformSpecifics.IsFacebook())
		{
			this.ChooseShareToFB();
		}
		else
		{
			// Outside Facebook this only shows the dialog and does not start a share.
			this.dialog.Show();
		}
	}

	public void AskForChallengeReshare(string challengeID, string challengeLink, int score, string madlibText)
	{
		// The link is already known, so no link request is made. The sentinel polaroidURL means
		// nothing waits for an upload.
		this.linkToShare = challengeLink;
		this.currentLinkCallback = null;
		this.polaroidURL = ShareDialog.s_urlError;
		this.SetUpChallengeShare(challengeID, score, madlibText, null, null, null);
		if (PlatformSpecifics.IsFacebook())
		{
			this.ChooseShareToFB();
		}
		else
		{
			this.ChooseShareLinkOnlyToSocial();
		}
	}

	public void AskForCompleteChallengeShare(string challengerName, string responderName, bool isChallengerWinner, Texture2D image)
	{
		this.TryPolaroidUpload(image);
		this.chosenTeaseTemplateIndex = -1;
		this.chosenBannerURL = this.GetRandomBannerChoice();
		// A fixed landing link and a null challenge ID mean no challenge link is requested.
		this.linkToShare = "http://share-landing.example";
		this.currentChallengeID = null;
		this.currentLinkCallback = null;
		this.fbImageShare = new FBShareParameters
		{
			LinkCaption = "Alphabear Word Puzzle Game, iOS/Android",
			Image = image
		};
		string nickname = MetaGameService.Instance.Nickname;
		if (nickname == challengerName)
		{
			string format = (!isChallengerWinner) ? "I lost to {0} in {{0}}!" : "I beat {0} in {{0}}!";
			this.fbImageShare.LinkName = string.Format(format, responderName);
		}
		else if (nickname == responderName)
		{
			string format = (!isChallengerWinner) ? "I beat {0} in {{0}}!" : "I lost to {0} in {{0}}!";
			this.fbImageShare.LinkName = string.Format(format, challengerName);
		}
		else
		{
			// Neither player is the local user, so both names are filled in with the winner named
			// first.
			string format = (!isChallengerWinner) ? "{1} beat {0} in {{0}}!" : "{0} beat {1} in {{0}}!";
			this.fbImageShare.LinkName = string.Format(format, challengerName, responderName);
		}
		// This must run before LinkName is overwritten, since both results are built from the same
		// placeholder text.
		this.preLinkSocialShareText = string.Format(this.fbImageShare.LinkName, "#alphabear");
		this.fbImageShare.LinkName = string.Format(this.fbImageShare.LinkName, "Alphabear Verses Mode");
		// The fallback keeps the text but drops the image and points at the random banner instead.
		this.fbNoImageShareFallback = this.fbImageShare;
		this.fbNoImageShareFallback.Image = null;
		this.fbNoImageShareFallback.ImageLink = this.chosenBannerURL;
		this.bearID = null;
		this.madlib = null;
		this.madlibTemplate = null;
		this.linkOnlyButtonRoot.SetActive(false);
		this.challengeExplainationRoot.SetActive(false);
		if (PlatformSpecifics.IsFacebook())
		{
			this.ChooseShareToFB();
		}
		else
		{
			this.ChooseShareLinkAndImageToSocial();
		}
	}

	public void AskForPolaroidShare(string bearID, string madlib, string madlibTemplate, Texture2D image)
	{
		this.TryPolaroidUpload(image);
		this.chosenTeaseTemplateIndex = -1;
		this.chosenBannerURL = this.GetRandomBannerChoice();
		this.linkToShare = "http://share-landing.example";
		this.currentChallengeID = null;
		this.currentLinkCallback = null;
		// The share link is appended after the hashtag when this text is formatted.
		this.preLinkSocialShareText = "#alphabear {0}";
		BearDefinition bearDefinition = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(bearID);
		// Bear IDs not found in the database fall back to "a bear".
		string bearName = (!(bearDefinition == null)) ? bearDefinition.DisplayName : "a bear";
		this.fbImageShare = new FBShareParameters
		{
			LinkName = string.Format("I just won {0} in Alphabear!", bearName),
			LinkCaption = "Alphabear Word Puzzle Game, iOS/Android",
			Image = image
		};
		this.fbNoImageShareFallback = this.fbImageShare;
		this.fbNoImageShareFallback.Image = null;
		this.fbNoImageShareFallback.ImageLink = this.chosenBannerURL;
		// A null madlib gives an empty quote.
		string cleanMadlib = (madlib != null) ? this.madlibCleaner.Replace(madlib, string.Empty) : string.Empty;
		this.fbNoImageShareFallback.LinkDescription = "My bear said: \"" + cleanMadlib + "\"";
		this.bearID = bearID;
		this.madlib = madlib;
		this.madlibTemplate = madlibTemplate;
		this.linkOnlyButtonRoot.SetActive(false);
		this.challengeExplainationRoot.SetActive(false);
		if (PlatformSpecifics.IsFacebook())
		{
			this.ChooseShareToFB();
		}
		else
		{
			this.ChooseShareLinkAndImageToSocial();
		}
	}

	public void ChooseShareToFB()
	{
		// Waits for the links, then posts the no-image fallback parameters, with the polaroid URL
		// swapped in when the upload succeeded.
		base.StartCoroutine(this.WaitForLinkThenShareToFB());
	}

	public void ChooseShareLinkOnlyToSocial()
	{
		base.StartCoroutine(this.WaitForLinkThen(this.ShareLinkOnlyToSocial));
	}

	public void ChooseShareLinkAndImageToSocial()
	{
		base.StartCoroutine(this.WaitForLinkThen(this.ShareLinkAndImageToSocial));
	}

	private void Awake()
	{
		this.dialog = base.GetComponent<GenericDialog>();
	}

	private int GetRandomTeaseTemplateIndex()
	{
		// The integer overload excludes the maximum, so this yields 0 to Length-1.
		return UnityEngine.Random.Range(0, this.teaseTemplates.Length);
	}

	private string GetRandomBannerChoice()
	{
		return this.bannerURLs[UnityEngine.Random.Range(0, this.bannerURLs.Length)];
	}

	private void OnBranchLinkGenerated(string link)
	{
		this.linkToShare = link;
		// A null link means generation failed. The user is told, the dialog is cancelled and the
		// sentinel is stored, which ends WaitForLinks' loop and makes the share coroutine abort.
		if (this.linkToShare == null)
		{
			string label = "Sorry, but I couldn't make your challenge link right now. Please try again later from the Active Challenge screen.";
			new PopUpDialogRequest("linkgenerror", label, PopUpPriority.Info).WithYesLabel("BACK", PopUpIcon.Cross).WithModifiers(PopUpDialog.Modifiers.ShowBear).Commit();
			this.dialog.Cancel();
			this.linkToShare = ShareDialog.s_urlError;
		}
		else if (this.currentLinkCallback != null)
		{
			this.currentLinkCallback(link);
		}
	}

	private void ShareLinkAndImageToSocial()
	{
		// Without an image this falls back to a text-and-link share.
		if (this.fbImageShare.Image == null)
		{
			this.ShareLinkOnlyToSocial();
			return;
		}
		// With "#alphabear {0}" and link L, the message is "#alphabear L".
		string message = string.Format(this.preLinkSocialShareText, this.linkToShare);
		ISharingService sharingService = SharingServiceFactory.Create();
		// If the factory gives no service, the share is skipped without notice.
		if (sharingService != null)
		{
			sharingService.Share(this.fbImageShare.Image, message);
		}
	}

	private void ShareLinkOnlyToSocial()
	{
		string message = string.Format(this.preLinkSocialShareText, this.linkToShare);
		ISharingService sharingService = SharingServiceFactory.Create();
		if (sharingService != null)
		{
			sharingService.Share(message);
		}
	}

	private IEnumerator WaitForLinks()
	{
		// TryPolaroidUpload stores the sentinel at once when there is no image, so this wait only
		// happens while an upload runs.
		if (this.polaroidURL == null)
		{
			// The token blocks input and shows the please-wait overlay until it is cancelled.
			CancellationToken waiting = this.CreateWaitingToken("waiting for polaroid");
			while (this.polaroidURL == null)
			{
				yield return null;
			}
			waiting.Cancel();
		}
		// Only challenge shares with no known link need a generated link.
		bool isChallengeLinkNeeded = !string.IsNullOrEmpty(this.currentChallengeID) && this.linkToShare == null;
		if (isChallengeLinkNeeded)
		{
			CancellationToken waiting = this.CreateWaitingToken("waiting for branch challenge link");
			// The sentinel is not forwarded, and null is passed in its place.
			string branchPolaroidURL = (!(this.polaroidURL == ShareDialog.s_urlError)) ? this.polaroidURL : null;
			SingletonBehaviour<AlphaGame>.Instance.branch.CreateChallengeShareID(this.currentChallengeID, branchPolaroidURL, this.fbImageShare.LinkName, this.OnBranchLinkGenerated);
			// Ends when OnBranchLinkGenerated stores either a real link or the sentinel.
			while (this.linkToShare == null)
			{
				yield return null;
			}
			waiting.Cancel();
		}
		yield break;
	}

	private CancellationToken CreateWaitingToken(string reason)
	{
		CancellationToken cancellationToken = new CancellationToken();
		InputManager.instance.DisallowInputUntil(cancellationToken, reason);
		SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(cancellationToken);
		return cancellationToken;
	}

	private IEnumerator WaitForLinkThen(Action shareAction)
	{
		yield return base.StartCoroutine(this.WaitForLinks());
		// Link generation failed and the user has already been told, so nothing is shared or
		// reported.
		if (this.linkToShare == ShareDialog.s_urlError)
		{
			yield break;
		}
		shareAction();
		this.MakeShareCallback();
		this.dialog.Next();
		yield break;
	}

	private IEnumerator WaitForLinkThenShareToFB()
	{
		yield return base.StartCoroutine(this.WaitForLinks());
		if (this.linkToShare == ShareDialog.s_urlError)
		{
			yield break;
		}
		// Replaces the random banner with the uploaded polaroid when the upload succeeded.
		if (this.polaroidURL != null && this.polaroidURL != ShareDialog.s_urlError)
		{
			this.fbImageShare.ImageLink = (this.fbNoImageShareFallback.ImageLink = this.polaroidURL);
		}
		this.fbImageShare.Link = (this.fbNoImageShareFallback.Link = new Uri(this.linkToShare));
		SharingFBService sharer = new SharingFBService(this.fbNoImageShareFallback);
		// Waits for the Facebook share coroutine to finish before raising Shared and advancing the
		// dialog.
		yield return base.StartCoroutine(sharer.Share());
		this.MakeShareCallback();
		this.dialog.Next();
		yield break;
	}

	private void MakeShareCallback()
	{
		if (this.Shared != null)
		{
			this.Shared(this.currentChallengeID, this.bearID, this.madlibTemplate, this.madlib, this.chosenTeaseTemplateIndex, this.chosenBannerURL);
		}
	}

	private void TryPolaroidUpload(Texture2D polaroid)
	{
		// Stops any earlier upload and resets polaroidURL to null, marking a new pending upload.
		if (this.polaroidUploader != null)
		{
			base.StopCoroutine(this.polaroidUploader);
		}
		this.polaroidUploader = null;
		this.polaroidURL = null;
		if (polaroid != null)
		{
			AlphaClient alphaClient = new AlphaClient();
			this.polaroidUploader = alphaClient.UploadPolaroid(polaroid, this.OnPolaroidURL);
			base.StartCoroutine(this.polaroidUploader);
		}
		else
		{
			this.polaroidURL = ShareDialog.s_urlError;
		}
	}

	private void OnPolaroidURL(string newImageURL)
	{
		// A null or empty URL counts as failure and stores the sentinel, which still releases
		// WaitForLinks.
		bool isUploadFailed = string.IsNullOrEmpty(newImageURL);
		this.polaroidURL = ((!isUploadFailed) ? newImageURL : ShareDialog.s_urlError);
		UnityEngine.Debug.Log("polaroid returned: " + this.polaroidURL);
		this.polaroidUploader = null;
	}

	private void SetUpChallengeShare(string challengeID, int score, string madlibText, Texture2D polaroid = null, string bearID = null, string madlibTemplate = null)
	{
		// The picked index is reported later through MakeShareCallback.
		this.chosenTeaseTemplateIndex = this.GetRandomTeaseTemplateIndex();
		this.chosenBannerURL = this.GetRandomBannerChoice();
		this.currentChallengeID = challengeID;
		string teaseTemplate = this.teaseTemplates[this.chosenTeaseTemplateIndex];
		string format = teaseTemplate + " {{0}} #alphabear";
		this.preLinkSocialShareText = string.Format(format, score);
		this.fbImageShare = new FBShareParameters
		{
			LinkName = string.Format(teaseTemplate, score),
			LinkCaption = "Alphabear Word Puzzle Game, iOS/Android",
			Image = polaroid,
			LinkDescription = "Alphabear Verses Mode"
		};
		this.fbNoImageShareFallback = this.fbImageShare;
		this.fbNoImageShareFallback.Image = null;
		this.fbNoImageShareFallback.ImageLink = this.chosenBannerURL;
		string cleanMadlib = (madlibText != null) ? this.madlibCleaner.Replace(madlibText, string.Empty) : string.Empty;
		this.fbNoImageShareFallback.LinkDescription = string.Format("My bear said \"{0}\"", cleanMadlib);
		this.madlib = madlibText;
		this.bearID = bearID;
		this.madlibTemplate = madlibTemplate;
		// The link-only button is shown only when a polaroid was supplied.
		this.linkOnlyButtonRoot.SetActive(polaroid != null);
		this.challengeExplainationRoot.SetActive(true);
	}
}
