using System;
using DarkConfig;
using UnityEngine;

/// <summary>
/// The daily bonus: coins accrue per hour since the last bonus, up to the biggest entry of the
/// reward bucket, claimable once the minimum interval has passed; players who removed ads get a
/// bonus fraction on top.
/// </summary>
public class DailyBonusController : MonoBehaviour
{
	public struct Reward
	{
		public static readonly Reward s_invalid = new Reward { BaseCoins = -1 };

		public int BaseCoins;
		public int TotalCoins;
		public float Bonus;
		public TimeSpan Since;

		public bool IsValid { get { return BaseCoins > 0; } }
	}

	static readonly string s_lastRewardPref = "daily-bonus-last";

	public event Action<Reward> RewardConsumed;

	GoldRewardCard card = new GoldRewardCard();

	public float NoAdsBonus { get { return card.NoAdsDailyBonus; } }

	void Awake()
	{
		Config.Apply("Configs/gold-rewards", card);
	}

	DateTime LastRewardTime
	{
		get
		{
			DateTime last;
			if (!DateTime.TryParse(PlayerPrefs.GetString(s_lastRewardPref, string.Empty), null, System.Globalization.DateTimeStyles.RoundtripKind, out last))
			{
				// A first start counts as a full day ago, so the first bonus is the biggest.
				return DateTime.UtcNow - TimeSpan.FromDays(1);
			}
			return last;
		}
	}

	public Reward FindAnyAvailableReward()
	{
		DateTime last = LastRewardTime;
		TimeSpan since = DateTime.UtcNow - last;
		if (since < card.MinRewardInterval)
		{
			return Reward.s_invalid;
		}
		int cap = card.FindBiggestRewardIn(card.RewardBucket);
		int baseCoins = Mathf.Min(cap, Mathf.FloorToInt((float)since.TotalHours * card.DailyPerHour));
		if (baseCoins <= 0)
		{
			return Reward.s_invalid;
		}
		float bonus = MetaGameService.Instance.GetIAPRemovedAds() ? card.NoAdsDailyBonus : 0f;
		return new Reward
		{
			BaseCoins = baseCoins,
			TotalCoins = baseCoins + Mathf.RoundToInt(baseCoins * bonus),
			Bonus = bonus,
			Since = since
		};
	}

	public void CommitReward(Reward reward)
	{
		if (!reward.IsValid)
		{
			return;
		}
		PlayerPrefs.SetString(s_lastRewardPref, DateTime.UtcNow.ToString("o"));
		MetaGameService.Instance.AddCurrency(reward.TotalCoins);
		if (RewardConsumed != null) RewardConsumed(reward);
	}
}
