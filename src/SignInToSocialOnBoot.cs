/*
 * Configures Google Play Games once for the type, then on Awake starts sign-in when needed and
 * exposes whether that sign-in is still running.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

#pragma warning disable 618


public class SignInToSocialOnBoot : MonoBehaviour
{
	public bool IsAuthenticationInProgress { get; private set; }

	/// <summary>
	/// Runs once before the type is first used, enabling saved games and activating Play Games as
	/// the social platform.
	/// </summary>
	static SignInToSocialOnBoot()
	{
		var config = new GooglePlayGames.BasicApi.PlayGamesClientConfiguration.Builder()
			.EnableSavedGames()
			.Build();

		GooglePlayGames.PlayGamesPlatform.InitializeInstance(config);
		GooglePlayGames.PlayGamesPlatform.Activate();
	}

	private void Awake()
	{
		if (PlatformSpecifics.IsFacebook())
		{
			Social.Active = new FacebookSocialPlatform();
		}
		// Sign-in starts when auto sign-in is on and the user is not authenticated, and on
		// Facebook whenever the user is not authenticated.
		bool needsAuth = SocialController.IsAutoSignedIn && !Social.localUser.authenticated;
		if (PlatformSpecifics.IsFacebook() && !Social.localUser.authenticated)
		{
			needsAuth = true;
		}

		IsAuthenticationInProgress = needsAuth;
		if (needsAuth)
		{
			Social.localUser.Authenticate(OnStaticAuthComplete);
		}
	}

	/// <summary>
	/// This callback is static, so it looks the component up again to clear the flag, and skips
	/// each step whose target no longer exists.
	/// </summary>
	private static void OnStaticAuthComplete(bool isSuccess)
	{
		if (SingletonBehaviour<AlphaGame>.HasInstance)
		{
			SingletonBehaviour<AlphaGame>.Instance.socialControl.AdoptAuthenticationResult(isSuccess);
		}
		var instance = FindObjectOfType<SignInToSocialOnBoot>();
		if (instance != null)
		{
			instance.IsAuthenticationInProgress = false;
		}
	}
}
