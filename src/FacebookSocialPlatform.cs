/*
 * Exposes Facebook as a Unity ISocialPlatform. It owns one FacebookLocalUser and routes
 * Authenticate and LoadFriends to whichever user is passed in. Every achievement, leaderboard,
 * score and user-loading member throws NotSupportedException.
 */
using System;
using UnityEngine.SocialPlatforms;

public class FacebookSocialPlatform : ISocialPlatform
{
	/// <summary>
	/// Created with the platform and returned on every localUser read, so callers share one user
	/// object.
	/// </summary>
	private FacebookLocalUser facebookUser = new FacebookLocalUser();

	public ILocalUser localUser {
		get {
			return this.facebookUser;
		}
	}
	
	/// <summary>
	/// The platform adds nothing of its own: passing localUser ends up in FacebookMediator's login.
	/// </summary>
	public void Authenticate (ILocalUser user, Action<bool> callback)
	{
		user.Authenticate (callback);
	}
	
	/// <summary>
	/// For FacebookLocalUser this call throws NotSupportedException.
	/// </summary>
	public void LoadFriends (ILocalUser user, Action<bool> callback)
	{
		user.LoadFriends (callback);
	}
	
	public IAchievement CreateAchievement ()
	{
		throw new System.NotSupportedException();
	}
	
	public ILeaderboard CreateLeaderboard ()
	{
		throw new System.NotSupportedException();
	}
	
	public void ShowAchievementsUI ()
	{
		throw new System.NotSupportedException();
	}
	
	public void ShowLeaderboardUI ()
	{
		throw new System.NotSupportedException();
	}
	
	public void LoadAchievementDescriptions (Action<IAchievementDescription[]> callback)
	{
		throw new System.NotSupportedException();
	}
	
	public void LoadAchievements (Action<IAchievement[]> callback)
	{
		throw new System.NotSupportedException();
	}
	
	public void LoadScores (string leaderboardID, Action<IScore[]> callback)
	{
		throw new System.NotSupportedException();
	}
	
	public void LoadScores (ILeaderboard board, Action<bool> callback)
	{
		throw new System.NotSupportedException();
	}
	
	public bool GetLoading (ILeaderboard board)
	{
	    throw new System.NotSupportedException();
	}
	
	public void LoadUsers (string[] userIDs, Action<IUserProfile[]> callback)
	{
	    throw new System.NotSupportedException();
	}
	
	public void ReportProgress (string achievementID, double progress, Action<bool> callback)
	{
	    throw new System.NotSupportedException();
	}
	
	public void ReportScore (long score, string board, Action<bool> callback)
	{
	    throw new System.NotSupportedException();
	}
}
