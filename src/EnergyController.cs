using System;
using UnityEngine;

/// <summary>
/// Honey: events cost it, it refills by one every interval up to the maximum, and coins or a
/// video can top it up. Only players in the new meta's A/B group play with honey.
/// </summary>
public class EnergyController : MonoBehaviour
{
	static readonly string s_lastIncrementPref = "energy-last-increment";

	public event Action<int> EnergyIncremented;

	[SerializeField] int maxEnergy = 10;
	[SerializeField] int secondsPerIncrement = 600;
	[SerializeField] int defaultEntryCost = 1;
	[SerializeField] int exchangeCurrencyCost = 100;
	[SerializeField] int exchangeReward = 5;
	[SerializeField] int rewardForWatchingVid = 2;

	public int ExchangeCurrencyCost { get { return exchangeCurrencyCost; } }
	public int ExchangeReward { get { return exchangeReward; } }
	public int RewardForWatchingVid { get { return rewardForWatchingVid; } }

	public bool IsEnergyPlayer
	{
		get { return AlphaGame.Instance.Tests.IsNewMetaEnabled(); }
	}

	public int DeltaAboveMaxEnergy
	{
		get { return MetaGameService.Instance.Energy - maxEnergy; }
	}

	public bool IsMaxedOut
	{
		get { return MetaGameService.Instance.Energy >= maxEnergy; }
	}

	public int GetEntryCostOfEvent(MatchEventCard ev)
	{
		return ev.EntryEnergyCost >= 0 ? ev.EntryEnergyCost : defaultEntryCost;
	}

	DateTime? lastIncrement;
	bool wasMaxedOut;

	DateTime LastIncrement
	{
		get
		{
			if (lastIncrement == null)
			{
				DateTime last;
				bool saved = DateTime.TryParse(PlayerPrefs.GetString(s_lastIncrementPref, string.Empty), null, System.Globalization.DateTimeStyles.RoundtripKind, out last);
				LastIncrement = saved ? last : DateTime.UtcNow;
			}
			return lastIncrement.Value;
		}
		set
		{
			lastIncrement = value;
			PlayerPrefs.SetString(s_lastIncrementPref, value.ToString("o"));
		}
	}

	public TimeSpan TimeToNextIncrement
	{
		get { return LastIncrement + TimeSpan.FromSeconds(secondsPerIncrement) - DateTime.UtcNow; }
	}

	void Update()
	{
		if (IsMaxedOut)
		{
			wasMaxedOut = true;
			return;
		}
		if (wasMaxedOut)
		{
			// The refill clock only runs below the maximum: it starts when honey is spent.
			wasMaxedOut = false;
			LastIncrement = DateTime.UtcNow;
			return;
		}
		if (TimeToNextIncrement > TimeSpan.Zero)
		{
			return;
		}
		int increments = (int)((DateTime.UtcNow - LastIncrement).TotalSeconds / secondsPerIncrement);
		increments = Mathf.Clamp(increments, 1, maxEnergy - MetaGameService.Instance.Energy);
		LastIncrement = LastIncrement + TimeSpan.FromSeconds(secondsPerIncrement * increments);
		MetaGameService.Instance.AddEnergy(increments);
		if (EnergyIncremented != null) EnergyIncremented(MetaGameService.Instance.Energy);
	}
}
