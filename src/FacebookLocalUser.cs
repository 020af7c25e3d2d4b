/*
 * Adapts Facebook login to Unity's ILocalUser. It reads the login state and user id live from the
 * FacebookMediator singleton and hands Authenticate to its login flow. Friends, image, friend,
 * state and age members all throw NotSupportedException.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System;

public class FacebookLocalUser :  ILocalUser
{
	public bool authenticated {
		get{
			return FacebookMediator.Instance.IsLoggedIn;
		}
	}

	public string id {
		get{
            return FacebookMediator.Instance.FBUserId;
		}
	}

	/// <summary>
	/// Returns the same FBUserId as id, not a separate display name.
	/// </summary>
	public string userName {
        get {
            return FacebookMediator.Instance.FBUserId;
        }
	}

	
	/// <summary>
	/// The callback is passed straight to FacebookMediator and receives the login result.
	/// </summary>
	public void Authenticate (Action<bool> callback)
	{
		FacebookMediator.Instance.FacebookLogin(callback);
	}

	public void LoadFriends (Action<bool> callback)
	{
		throw new System.NotSupportedException();
	}
	
	public Texture2D image {
		get {
			throw new System.NotSupportedException ();
		}
	}
	
	public bool isFriend {
		get {
			throw new System.NotSupportedException ();
		}
	}
	
	public UserState state {
		get {
			throw new System.NotSupportedException ();
		}
	}
	
	public IUserProfile[] friends {
		get {
			throw new System.NotSupportedException ();
		}
	}
	
	public bool underage {
		get {
			throw new System.NotSupportedException ();
		}
	}
}
