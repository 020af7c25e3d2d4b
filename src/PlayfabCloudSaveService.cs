/*
 * Cloud save backend that keeps compressed save text in PlayFab user data. Availability depends
 * only on whether a PlayFab user id exists. Login to PlayFab follows Facebook login, both at Init
 * and on each later LoggedIn event. The returned coroutines end at once, and results arrive later
 * through the ContentDownloaded and UploadCompleted callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlayfabCloudSaveService : ScriptableObject, ICloudSaveService
{
	// --
	// -- fields
	// --

	const string ContentsKey = "contents";
	const string PlaytimeKey = "playtime";
	
	// --
	// -- properties
	// --
	
	public event Action<string> ContentDownloaded;
	public event Action<string, string> UploadCompleted;	

	// --
	//	
	// service
	//
	// --
	
	public void Init()
	{
		// Covers a Facebook login that finished before this subscription was made.
		if(FacebookMediator.Instance.IsLoggedIn) OnFacebookLogin();

		FacebookMediator.Instance.LoggedIn += OnFacebookLogin;
	}

	public void Shutdown()
	{
		FacebookMediator.Instance.LoggedIn -= OnFacebookLogin;
	}

	public CloudSaveController.AvailabilityState Availability
	{
		get { return string.IsNullOrEmpty(AlphaGame.Instance.PlayfabMediation.PlayFabUserId) ? CloudSaveController.AvailabilityState.UserActionRequired : CloudSaveController.AvailabilityState.FullyAvailable; }
	}

	public void DebugAvailability()
	{
		Debug.Log("PlayfabCloudSaveService.Availability: " + Availability);
	}

	public IEnumerator TryDownload()
	{
		AlphaGame.Instance.PlayfabMediation.UserData_Download(ContentsKey, data => {
			// The text is decompressed before it is raised, so listeners receive the plain save
			// text.
			string content = CLZF.DecompressString(data);
			if(ContentDownloaded != null) ContentDownloaded(content);
		});

		yield break;
	}

	public IEnumerator TryUpload(string contents, string saveID, long playtime)
	{
		Debug.Log("Playfab attempting upload " + saveID);

		string compressed = CLZF.CompressString(contents);

		Dictionary<string, string> args = new Dictionary<string, string> {
			{ PlaytimeKey, playtime.ToString() },
			{ ContentsKey, compressed },
		};

		AlphaGame.Instance.PlayfabMediation.RunCloudScript("TryUpload", args, result => {
			if(UploadCompleted != null) 
			{
				// A missing "success" key counts as failure. Failure is reported as a non-empty
				// error and success as null, which is the form CloudSaveController checks.
				string success = result.ContainsKey("success")? result["success"] : "false";
				bool hasSucceeded = Convert.ToBoolean(success);
				UploadCompleted(saveID, hasSucceeded ? null : "conflict-ignored");
			}
		});

		yield break;
	}

	public void AttemptClearUpload()
	{
		// Removes both the contents and playtime entries.
		AlphaGame.Instance.PlayfabMediation.UserData_Remove(ContentsKey);
		AlphaGame.Instance.PlayfabMediation.UserData_Remove(PlaytimeKey);
	}
	
	public void ForceUserAction()
	{
		// Starts platform social authentication rather than Facebook, and only when the local user
		// is not already authenticated.
		if(!UnityEngine.Social.localUser.authenticated)
		{
			AlphaGame.Instance.socialControl.AttemptAuthenticate();
		}
	}

    private void OnFacebookLogin()
    {
		AlphaGame.Instance.PlayfabMediation.Login(FacebookMediator.Instance.FBUserId);
    }
}
