/*
 * Each frame, shows a countdown to EndTimeUTC with an icon, then switches to a hidden icon and
 * "ENDED … AGO" text once that time has passed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using VeldeNia.Common;


internal class CountdownView : MonoBehaviour
{
	[SerializeField] GameObject icon;
	[SerializeField] Text label;
	
	public DateTime EndTimeUTC { get; set; }
	
	void Update()
	{
		// MinValue means no end time is set, and the label is left untouched.
		if (EndTimeUTC == DateTime.MinValue)
		{
			return;
		}
		
		var utcNow = DateTime.UtcNow;
		// True until the end time is reached, including the exact moment of the end.
		bool isDone = utcNow <= EndTimeUTC;
		icon.SetActive(isDone);
		
		if(isDone)
		{
			var remainingTimeInterval = EndTimeUTC - utcNow;
			// Days are folded into hours, so 1 day 2 h 5 m 9 s shows as "26:05:09".
			int remainingHours = remainingTimeInterval.Days * 24 + remainingTimeInterval.Hours;
			string timeString = string.Format("{0:D2}:{1:D2}:{2:D2}", remainingHours, remainingTimeInterval.Minutes, remainingTimeInterval.Seconds);
			label.text = timeString;
		}
		else
		{
			var elapsedTimeInterval = DateTime.UtcNow - EndTimeUTC;
			long elapsedSeconds = (long)elapsedTimeInterval.TotalSeconds;
			string remainingTime = elapsedSeconds.SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Default).ToUpper();
			label.text = string.Format("ENDED {0} AGO", remainingTime);
		}
	}
}
