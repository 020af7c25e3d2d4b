using System;
using UnityEngine;

/// <summary>
/// Asks the player, at most once a week and only while notifications are off, whether the game
/// may send notifications, and keeps the answer in the player's progress.
/// </summary>
public class EnableNotificationsRequestController
{
	static readonly string s_lastRequestPref = "notifications-last-request";
	static readonly TimeSpan s_requestInterval = TimeSpan.FromDays(7);

	public event Action<bool> CompletedNotificationsPopup;

	public bool IsTimeToRequestPrefs()
	{
		if (MetaGameService.Instance.GetNotificationsEnabled())
		{
			return false;
		}
		DateTime last;
		if (!DateTime.TryParse(PlayerPrefs.GetString(s_lastRequestPref, string.Empty), null, System.Globalization.DateTimeStyles.RoundtripKind, out last))
		{
			return true;
		}
		return DateTime.UtcNow - last >= s_requestInterval;
	}

	public void MakeRequest()
	{
		PlayerPrefs.SetString(s_lastRequestPref, DateTime.UtcNow.ToString("o"));
		new PopUpDialogRequest("enableNotifications", "Would you like a notification when your bears wake up and your daily bonus is ready?", PopUpPriority.Info)
			.WithYesLabel("YES", PopUpIcon.Check)
			.WithNoLabel("NO", PopUpIcon.Cross)
			.WithCallback(OnAnswer)
			.Commit();
	}

	void OnAnswer(bool enable)
	{
		MetaGameService.Instance.SetNotificationsEnabled(enable);
		if (CompletedNotificationsPopup != null) CompletedNotificationsPopup(enable);
	}
}
