/*
 * Tracks whether the local user is signed in to the social platform and broadcasts changes.
 * Sign-in starts from an explicit player request, from a prompt shown after a match or from a
 * silent post-match attempt, and every path ends in OnAuthenticationResult. That method records
 * the outcome in PlayerPrefs and raises AuthenticationChanged and AuthenticationCompleted.
 * activeSignIn is live only while a player-started sign-in is pending; it keeps the wait overlay
 * and sign-in screen up and decides whether a failure shows an error dialog. Returning from pause
 * re-raises AuthenticationChanged when the sign-in state has changed.
 */
#region

using System;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.SocialPlatforms;

#endregion

public class SocialController : MonoBehaviour
{
	private enum AuthenticationHistory
	{
		Unknown,
		SignedIn,
		SignedOut
	}

	private Action<bool> authenticationChanged;

	private bool prePauseState;

	private CancellationToken activeSignIn = new CancellationToken();

	private static readonly string s_authenticationHistoryPref = "social-wasSignedIn";

	/// <summary>
	/// A new subscriber is called at once with the current state, so it needs no separate initial
	/// check.
	/// </summary>
	public event Action<bool> AuthenticationChanged
	{
		add
		{
			this.authenticationChanged += value;
			value(Social.localUser.authenticated);
		}
		remove
		{
			this.authenticationChanged -= value;
		}
	}

	public event Action AuthenticationStarted;

	public event Action<bool> AuthenticationCompleted;

	/// <summary>
	/// Ignored while a player-started sign-in is pending. Resetting the token marks the attempt as
	/// player-started and keeps the overlay and the NativeSignIn screen up until
	/// OnAuthenticationResult cancels it.
	/// </summary>
	public void AttemptAuthenticate()
	{
		if (!this.activeSignIn.IsCancelled)
		{
			return;
		}
		this.activeSignIn.Reset();
		AlphaGame.Instance.pleaseWaitOverlay.ActivateWhile(this.activeSignIn);
		AlphaMenu.Instance.OpenScreens.PushUntil("NativeSignIn", ScreenStack.Type.Dialog, this.activeSignIn);
		this.StartAuthentication();
	}

	public void AttemptSignout()
	{
		PlayGamesPlatform playGamesPlatform = Social.Active as PlayGamesPlatform;
		if (playGamesPlatform != null)
		{
			playGamesPlatform.SignOut();
		}
		// Recorded as SignedOut, so automatic post-match sign-in is not tried again.
		PlayerPrefs.SetInt(SocialController.s_authenticationHistoryPref, (int)SocialController.AuthenticationHistory.SignedOut);
		if (this.authenticationChanged != null)
		{
			this.authenticationChanged(false);
		}
	}

	/// <summary>
	/// True only when the last recorded outcome was SignedIn; a missing pref reads as 0, which is
	/// Unknown.
	/// </summary>
	public static bool IsAutoSignedIn
	{
		get
		{
			SocialController.AuthenticationHistory authHistory = (SocialController.AuthenticationHistory)PlayerPrefs.GetInt(SocialController.s_authenticationHistoryPref, 0);
			return authHistory == SocialController.AuthenticationHistory.SignedIn;
		}
	}

	/// <summary>
	/// Lets outside code route a result through the same recording and event path.
	/// </summary>
	public void AdoptAuthenticationResult(bool isSuccess)
	{
		this.OnAuthenticationResult(isSuccess);
	}

	private void Awake()
	{
		if (PlatformSpecifics.IsFacebook() && Social.Active.GetType() != typeof(FacebookSocialPlatform))
		{
			Social.Active = new FacebookSocialPlatform();
		}
		// Cancelled at startup so that no result counts as player-started until
		// AttemptAuthenticate resets the token.
		this.activeSignIn.Cancel();
		if (Social.localUser.authenticated)
		{
			this.AdoptAuthenticationResult(true);
		}
	}

	private void Start()
	{
		if (PlatformSpecifics.IsDemo())
		{
			return;
		}
		// Only one handler is added; OnDestroy removes both, and removing the one that was never
		// added has no effect.
		if (PlatformSpecifics.SignInWantsPrompt())
		{
			AlphaGame.Instance.ReturningToMenu += this.AttemptPostMatchSignInWithPrompt;
		}
		else
		{
			AlphaGame.Instance.ReturningToMenu += this.AttemptPostMatchSignIn;
		}
	}

	private void OnDestroy()
	{
		if (AlphaGame.HasInstance)
		{
			AlphaGame.Instance.ReturningToMenu -= this.AttemptPostMatchSignIn;
			AlphaGame.Instance.ReturningToMenu -= this.AttemptPostMatchSignInWithPrompt;
		}
	}

	private void AttemptPostMatchSignInWithPrompt()
	{
		// Runs once the player has completed at least 3 games while online; for example, returning
		// after the second game does nothing.
		if (MetaGameService.Instance.GetAutoSignedInBefore() || MetaGameService.Instance.GetLifetimeGamesCompleted() < 3 || !AlphaGame.Instance.internet.IsConnected)
		{
			return;
		}
		if (!Social.localUser.authenticated)
		{
			SocialController.AuthenticationHistory authHistory = (SocialController.AuthenticationHistory)PlayerPrefs.GetInt(SocialController.s_authenticationHistoryPref, 0);
			if (authHistory == SocialController.AuthenticationHistory.Unknown)
			{
				string info = string.Format("Hey, would you like to sign into {0}?\n\nSigning in will automatically save your progress. If you ever change devices, you'll keep your bears and coins!", PlatformSpecifics.GetSocialThingName());
				new PopUpDialogRequest("sign-in upsell", info, PopUpPriority.Info).WithYesLabel("SIGN IN", PopUpIcon.Check).WithNoLabel("SKIP", PopUpIcon.Cross).WithCallback(new Action<bool>(this.OnSignInRequested)).WithModifiers(PopUpDialog.Modifiers.ShowBear).Commit();
			}
		}
		// Set whenever the checks above pass, even if no prompt was shown, so the chance is spent
		// on the first qualifying return.
		MetaGameService.Instance.SetAutoSignedInBefore();
	}

	private void OnSignInRequested(bool isRequest)
	{
		if (isRequest)
		{
			this.StartAuthentication();
		}
	}

	private void OnApplicationPause(bool isPausing)
	{
		if (isPausing)
		{
			// Stores the state before pausing so that only a real change is reported on resume.
			this.prePauseState = (Social.localUser != null && Social.localUser.authenticated);
		}
		else
		{
			bool isSignedIn = Social.localUser != null && Social.localUser.authenticated;
			if (isSignedIn != this.prePauseState && this.authenticationChanged != null)
			{
				this.authenticationChanged(isSignedIn);
			}
		}
	}

	private void AttemptPostMatchSignIn()
	{
		Debug.Log("Attempt Post Match Sign In");

        if (MetaGameService.Instance.GetAutoSignedInBefore())
        {
            Debug.Log("Not doing it because GetAutoSignedInBefore");
            return;
        }

        if (!Social.localUser.authenticated)
		{
			SocialController.AuthenticationHistory authHistory = (SocialController.AuthenticationHistory)PlayerPrefs.GetInt(SocialController.s_authenticationHistoryPref, 0);
			if (authHistory == SocialController.AuthenticationHistory.Unknown)
			{
				// Unlike the prompt path, the once-only flag is set only when an attempt is
				// actually made.
				this.StartAuthentication();
				MetaGameService.Instance.SetAutoSignedInBefore();
			}
		}
	}

	private void StartAuthentication()
	{
		Debug.Log("starting social sign-in");
		Social.localUser.Authenticate(new Action<bool>(this.OnAuthenticationResult));
		if (this.AuthenticationStarted != null)
		{
			this.AuthenticationStarted();
		}
	}

	private void OnAuthenticationResult(bool isSuccess)
	{
		// Read before cancelling, because cancelling is what ends the player-started attempt.
		bool isPlayerStarted = !this.activeSignIn.IsCancelled;
		if (isPlayerStarted)
		{
			this.activeSignIn.Cancel();
		}
		if (isPlayerStarted && !isSuccess)
		{
			new PopUpDialogRequest("signin-error", "You could not be signed in.\n If this is an error, please try again later.", PopUpPriority.Info).WithNoLabel("CONTINUE", PopUpIcon.Cross).WithModifiers(PopUpDialog.Modifiers.ShowUserID).Commit();
		}
		// Success records SignedIn; a failed player-started attempt records SignedOut; a failed
		// automatic attempt leaves Unknown, so it is not treated as the player declining.
		SocialController.AuthenticationHistory authHistory = (!isSuccess) ? ((!isPlayerStarted) ? SocialController.AuthenticationHistory.Unknown : SocialController.AuthenticationHistory.SignedOut) : SocialController.AuthenticationHistory.SignedIn;
		PlayerPrefs.SetInt(SocialController.s_authenticationHistoryPref, (int)authHistory);
		PlayerPrefs.Save();
		// Listeners to AuthenticationChanged, such as the cloud save loader, run before
		// AuthenticationCompleted is raised.
		if (this.authenticationChanged != null)
		{
			this.authenticationChanged(isSuccess);
		}
		if (this.AuthenticationCompleted != null)
		{
			this.AuthenticationCompleted(isSuccess);
		}
		Debug.Log("completed social sign-in with success " + isSuccess);
	}
}
