/*
 * A single instance is made on first use of Instance, and its constructor starts the SDK; once
 * initialised, an existing session fetches the user id from the "me" request. FacebookLogin first
 * waits for initialisation, then asks for publish permission and fetches the id. LoggedIn is
 * raised only when that id has been parsed, and each callback receives whether the whole chain
 * succeeded.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using LitJson;

/// <summary>
/// The game's one door to Facebook: initialises the SDK, logs the player in and keeps their
/// Facebook user id.
/// </summary>
public class FacebookMediator
{
	static FacebookMediator s_instance;
	public static FacebookMediator Instance
	{
		get
		{
			if (s_instance == null) s_instance = new FacebookMediator();
			return s_instance;
		}
	}

	public event Action LoggedIn;

	/// <summary>
	/// The id is set only by a successful fetch, so this stays false after a login whose fetch
	/// failed.
	/// </summary>
	public bool IsLoggedIn { get { return FB.IsInitialized && FB.IsLoggedIn && !string.IsNullOrEmpty(FBUserId); } }
	public string FBUserId { get; private set; }

	FacebookMediator()
	{
		FBUserId = string.Empty;
		FB.Init(OnInit);
	}

	void OnInit()
	{
		if (FB.IsLoggedIn) FetchUserId(null);
	}

	public void FacebookLogin(Action<bool> callback)
	{
		if (!FB.IsInitialized)
		{
			FB.Init(() => FacebookLogin(callback));
			return;
		}
		FB.LogInWithPublishPermissions(new List<string> { "publish_actions" }, result =>
		{
			if (!string.IsNullOrEmpty(result.Error) || !FB.IsLoggedIn)
			{
				if (callback != null) callback(false);
				return;
			}
			FetchUserId(callback);
		});
	}

	void FetchUserId(Action<bool> callback)
	{
		FB.API("me", HttpMethod.GET, result =>
		{
			bool ok = string.IsNullOrEmpty(result.Error);
			if (ok)
			{
				FBUserId = (string)JsonMapper.ToObject(result.RawResult)["id"];
				if (LoggedIn != null) LoggedIn();
			}
			if (callback != null) callback(ok);
		});
	}
}
