/*
 * Holds one bear's configured data and derives values from it: its display name, the menu modes it
 * can be played in, its skin loaded from Resources, recharge time, extra powerups, description
 * lines and a score multiplier. The last three are summed or picked from its Modifiers list at a
 * given level. Equality goes by Name, and a bear also compares equal to a bare name string,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BearDefinition : IEquatable<BearDefinition>, IEquatable<string>
{
	public string Name;

	[ConfigAllowMissing]
	public string DisplayNameOverride;

	[ConfigAllowMissing]
	public bool IsUnlockedByDefault;

	public string SkinName;

	public List<AlphaMatchDefinitionModifiers> Modifiers;

	[ConfigAllowMissing]
	public Rarity Rarity;

	[ConfigAllowMissing]
	public Affinity Affinity;

	[ConfigAllowMissing]
	public bool IsInvisibleUntilOwned;

	[ConfigAllowMissing]
	public string DescLine2Override;

	[ConfigIgnore]
	public string Line1;

	[ConfigIgnore]
	public string Line2;

	[ConfigAllowMissing]
	public MenuMode[] OnlyPlayableIn;

	public int RechargeSeconds = 60;

	[ConfigAllowMissing]
	public int MaxLevel = 100;

	[ConfigAllowMissing]
	public int OwningChapter = -1;

	/// <summary>
	/// Falls back to Name when the override is null or empty.
	/// </summary>
	public string DisplayName => (string.IsNullOrEmpty(DisplayNameOverride) ? Name : DisplayNameOverride);

	public bool IsPlayableIn(MenuMode mode)
	{
		// With no list, the bear is playable in Chapter, Treasure and Special modes and in no
		// other mode.
		if (OnlyPlayableIn == null || OnlyPlayableIn.Length == 0)
		{
			return mode == MenuMode.Chapter || mode == MenuMode.Treasure || mode == MenuMode.Special;
		}
		for (int i = 0; i < OnlyPlayableIn.Length; i++)
		{
			if (OnlyPlayableIn[i] == mode)
			{
				return true;
			}
		}
		return false;
	}

	public MenuMode FindOwningMode()
	{
		// Returns the first listed mode other than Chapter, so a list of Chapter then Treasure
		// yields Treasure. An empty list, or one holding only Chapter, yields Chapter.
		if (OnlyPlayableIn == null || OnlyPlayableIn.Length == 0)
		{
			return MenuMode.Chapter;
		}
		for (int i = 0; i < OnlyPlayableIn.Length; i++)
		{
			if (OnlyPlayableIn[i] != MenuMode.Chapter)
			{
				return OnlyPlayableIn[i];
			}
		}
		return MenuMode.Chapter;
	}

	public SkinAlphaBear Skin => GetSkinFromSkinName(SkinName);

	public static SkinAlphaBear GetSkinFromSkinName(string name)
	{
		// Loads by path under the AlphaBearSkins resources folder. The Skin property calls this
		// each time it is read.
		return Resources.Load<SkinAlphaBear>("AlphaBearSkins/" + name);
	}

	public override string ToString()
	{
		return Name + " wearing " + SkinName + " in " + FindOwningMode() + "/" + GetLeagueIndex();
	}

	public override bool Equals(object other)
	{
		// Dispatches to the typed overloads, so comparing a bear with a name string works.
		if (other is BearDefinition)
		{
			return Equals(other as BearDefinition);
		}
		if (other is string)
		{
			return Equals(other as string);
		}
		return false;
	}

	public bool Equals(BearDefinition otherBear)
	{
		// The cast to object makes this a plain reference null check.
		if ((object)otherBear == null)
		{
			return false;
		}
		return Equals(otherBear.Name);
	}

	public bool Equals(string otherBearName)
	{
		if (otherBearName == null)
		{
			return false;
		}
		// Ordinal and case-insensitive, so "Ted" equals "TED".
		return string.Equals(otherBearName, Name, StringComparison.OrdinalIgnoreCase);
	}

	public override int GetHashCode()
	{
		return Name.GetHashCode();
	}

	public int GetRechargeTimeWithQuantity(int quantity)
	{
		// Only the quantity above MaxLevel shortens recharge. excess is 1 at or below MaxLevel,
		// which gives no reduction.
		int excess = Mathf.Max(1, 1 + quantity - MaxLevel);
		// The reduction fraction rises toward 0.6 and never reaches it. With RechargeSeconds 60
		// and 3 extra (excess 4), reduction is 1.8/6 = 0.3, giving 42 seconds.
		float reduction = 0.6f * (float)(excess - 1) / (float)(excess + 2);
		// CeilToInt rounds up, so a result of 41.2 becomes 42.
		return Mathf.CeilToInt((float)RechargeSeconds - (float)RechargeSeconds * reduction);
	}

	public int GetExtraPowerups(int level)
	{
		int extraPowerups = 0;
		// Each modifier adds its floor value at the level. An empty list gives 0.
		for (int i = 0; i < Modifiers.Count; i++)
		{
			extraPowerups += Modifiers[i].ExtraPowerups.GetFloorValueAtLevel(level);
		}
		return extraPowerups;
	}

	public string GetDescriptionLineAtLevel(int level, int line, float scoreMultiplier)
	{
		if (line == 1 || Modifiers.Count == 2)
		{
			return Modifiers[line - 1].GetDescriptionAtLevel(level, scoreMultiplier);
		}
		if (!string.IsNullOrEmpty(DescLine2Override))
		{
			return DescLine2Override;
		}
		return string.Empty;
	}

	public FinalScoreBonus GetFirstFinalScoreBonus()
	{
		for (int i = 0; i < Modifiers.Count; i++)
		{
			AlphaMatchDefinitionModifiers modifier = Modifiers[i];
			if (modifier.FinalScoreBonus != null)
			{
				return modifier.FinalScoreBonus;
			}
		}
		return null;
	}

	public int GetLeagueIndex()
	{
		// OwningChapter 1 maps to index 0 and 3 maps to 2. Zero or the default -1 give -1.
		return (OwningChapter <= 0) ? (-1) : (OwningChapter - 1);
	}

	public float ComputeScoreMultiplierForBearAtLevel(int level)
	{
		float bonus = 0f;
		// Only the first modifier with a FinalScoreBonus counts, and its multiplier is added to 1.
		// A bonus of 0.25 gives 1.25, and no bonus gives 1.
		for (int i = 0; i < Modifiers.Count; i++)
		{
			AlphaMatchDefinitionModifiers modifier = Modifiers[i];
			if (modifier.FinalScoreBonus != null)
			{
				bonus = modifier.FinalScoreBonus.GetMultiplierAtLevel(level);
				break;
			}
		}
		return 1f + bonus;
	}

	public void SanityCheck()
	{
	}
}
