/*
 * Config for gold rewards: a reward bucket, a daily per-hour rate, a minimum interval and a no-ads
 * bonus.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using DarkConfig;

[Serializable, ConfigMandatory]
public class GoldRewardCard {

	public int[] RewardBucket = null;
	public float DailyPerHour;
	public TimeSpan MinRewardInterval;
	public float NoAdsDailyBonus;

	public GoldRewardCard()
	{
	}

	/// <summary>
	/// Returns the largest entry, or -1 for an empty bucket.
	/// </summary>
	public int FindBiggestRewardIn( IList<int> bucket ) {
		int biggestRewardSoFar = -1;

		for ( int i = 0; i < bucket.Count; ++i ) {
			biggestRewardSoFar = Mathf.Max( bucket[i], biggestRewardSoFar );
		}

		return biggestRewardSoFar;
	}
}
