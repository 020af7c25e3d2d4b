/*
 * Holds the tunable rules for one alpha match: timers, letter, bomb and frozen lifetimes and odds,
 * scoring factors, board shape and selection limits. It is marked serializable and
 * ConfigAllowMissing for DarkConfig, so a config entry may leave fields out, and the initializers
 * here supply the starting values. CreateShallowCopy lets a caller make a variant of a loaded
 * definition.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

[Serializable, ConfigAllowMissing]
public class AlphaMatchRulesDefinition
{
	public int TimeLimit = 180;

	public int LetterLifetime = 3;

	public int FirstTurnLifetime = 4;

	public int SuperLetterLifetime = 10;

	public double SuperLetterProp = 0.18;

	public int BombLifetime = 1;

	public double BaseScoreLettersMultiplier = 5.0;

	public double BaseScoreBearsExp = 1.85;

	public double BaseScoreBearsMultiplier = 1.0;

	public int FrozenLifetime = 5;

	public int FrozenLifetimeLong = 10;

	public bool AvoidGeneratingFrozenNextToLetters = true;

	public bool IsTutorial;

	public bool IsTutorialFirstRock;

	public bool IsTimed;

	public double BombProp;

	public double FrozenProp;

	public Dictionary<string, string[]> AuthoredRandomness;

	public VeldeNia.Common.IntBounds BoardBounds = new VeldeNia.Common.IntBounds(new VeldeNia.Common.Point(-3, -3), new VeldeNia.Common.Point(3, 4));

	public VeldeNia.Common.Point DefaultLayoutCenter = new VeldeNia.Common.Point(0, 0);

	[MultilineAttribute]
	public string BoardLayout;

	public VeldeNia.Common.Point[] RandomBoardSizes;

	public string[] RandomBoardLayouts;

	public VeldeNia.Common.Point[] RandomBoardLayoutPositioning;

	public AlphaMatchDefinitionModifiers Modifiers = new AlphaMatchDefinitionModifiers();

	public bool CanSelectBears = true;

	public bool AutoShowEventInfo = true;

	public int MaxBearsSelected = 3;

	/// <summary>
	/// These three random-odds arrays start empty rather than null when the config gives no values.
	/// </summary>
	public double[] SuperLetterRandomProps = new double[0];

	public double[] BombRandomProps = new double[0];

	public double[] FrozenRandomProps = new double[0];

	public Rarity[] SelectionRestrictedRarities;

	public bool OfflineModeOnly;

	public int SeedOverride;

	/// <summary>
	/// MemberwiseClone copies value fields but shares every reference field with the source,
	/// including the arrays, AuthoredRandomness and Modifiers. Editing their contents through the
	/// copy also changes the original, so assign new instances to those fields instead.
	/// </summary>
	public AlphaMatchRulesDefinition CreateShallowCopy()
	{
		return (AlphaMatchRulesDefinition)MemberwiseClone();
	}
}
