using System;
using UnityEngine;

/// <summary>
/// A bear the player owns: its definition, how many copies were collected (the level), and its
/// sleep after being played, which lasts the definition's recharge time.
/// </summary>
public class UnlockedBear
{
	public class Model
	{
		public string name = "";
		public int count = 1;
		public string lastWake = "";
		public bool sleeping;
		public double lastWakeDuration;
	}

	readonly Model data;
	BearDefinition definition;

	public UnlockedBear(Model model)
	{
		data = model;
	}

	public UnlockedBear(BearDefinition def, int count)
	{
		data = new Model { name = def.Name, count = count };
		definition = def;
	}

	public Model Data { get { return data; } }

	/// <summary>
	/// Looked up by name once the bears are loaded, since progress loads before the config.
	/// </summary>
	public BearDefinition Definition
	{
		get
		{
			if (definition == null)
			{
				definition = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(data.name);
			}
			return definition;
		}
	}
	public int Count { get { return data.count; } }
	public int Level { get { return Mathf.Min(data.count, Definition.MaxLevel); } }
	public bool IsMaxLevel { get { return Level >= Definition.MaxLevel; } }
	public string Line1 { get { return Definition.GetDescriptionLineAtLevel(Level, 1, GetFinalScoreMultiplier()); } }
	public string Line2 { get { return Definition.GetDescriptionLineAtLevel(Level, 2, GetFinalScoreMultiplier()); } }

	public void AddCopies(int count)
	{
		data.count += count;
	}

	public float GetFinalScoreMultiplier()
	{
		return Definition.ComputeScoreMultiplierForBearAtLevel(Level);
	}

	/// <summary>
	/// The bonus on top of 1 that the bear adds against a weak affinity (its level counts double).
	/// </summary>
	public float GetFinalScoreMultiplierAgainstAffinity(Affinity? weakAffinity)
	{
		return Definition.ComputeScoreMultiplierForBearAtLevel(this.GetAffinityModifiedLevel(weakAffinity)) - 1f;
	}

	public FinalScoreBonus GetFirstFinalScoreBonus()
	{
		return Definition.GetFirstFinalScoreBonus();
	}

	/// <summary>
	/// Seconds the bear sleeps after a match.
	/// </summary>
	public long GetRechargeTime()
	{
		return Definition.GetRechargeTimeWithQuantity(data.count);
	}

	public TimeSpan CalculateWallTimeSinceWake()
	{
		DateTime last;
		if (!DateTime.TryParse(data.lastWake, null, System.Globalization.DateTimeStyles.RoundtripKind, out last))
		{
			return TimeSpan.MaxValue;
		}
		return DateTime.UtcNow - last;
	}

	public TimeSpan LastWakeDuration { get { return TimeSpan.FromSeconds(data.lastWakeDuration); } }

	public bool IsSleeping()
	{
		if (data.sleeping && GetRechargeTimeLeft() <= 0)
		{
			data.sleeping = false;
		}
		return data.sleeping;
	}

	/// <summary>
	/// Whole seconds of sleep left; 0 when awake.
	/// </summary>
	public long GetRechargeTimeLeft()
	{
		if (!data.sleeping) return 0;
		long left = (long)Math.Ceiling(GetRechargeTime() - CalculateWallTimeSinceWake().TotalSeconds);
		return Math.Max(0, left);
	}

	/// <summary>
	/// Coins to wake the bear now: one per ten seconds of sleep left, 0 when awake.
	/// </summary>
	public int GetWakeCost()
	{
		return IsSleeping() ? (int)Math.Ceiling(GetRechargeTimeLeft() / 10.0) : 0;
	}

	public void Sleep()
	{
		data.sleeping = true;
		data.lastWakeDuration = CalculateWallTimeSinceWake() == TimeSpan.MaxValue ? 0 : CalculateWallTimeSinceWake().TotalSeconds;
		data.lastWake = DateTime.UtcNow.ToString("o");
	}

	public void Wake()
	{
		data.sleeping = false;
	}
}
