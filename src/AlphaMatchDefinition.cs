/*
 * Holds one match's settings and the modifiers contributed by the player's chosen bears, and
 * computes scores, clock time, letter bans, letter weights and sparkle flags from them. Every
 * modifier query walks a virtual list where index 0 is built fresh from Rules.Modifiers at level 1
 * and indices from 1 map onto BearModifiers, so rule defaults are always applied first.
 * AddModifiersFromBears must run before scoring: it sets the final score multiplier cache that
 * every points value is scaled by, and fills BearModifiers and SelectedBearNames. Scoring collects
 * ScoreComponent entries per tile and per word, adds the Addition entries, sums the Multiplier
 * entries into one factor, and then splits the extra points back out to each modifier's Owner.
 * LetterShouldSpark reuses the same per-letter helpers with a null list, which makes them raise a
 * flag instead of adding components.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

/// <summary>
/// What quest is this match for
/// </summary>
[Serializable]
public class AlphaMatchDefinition
{
    /// <summary>
    /// Pairs a modifier set with the bear level its curves are read at, plus an Owner key that is
    /// recorded as the Source of every score component the modifier produces.
    /// </summary>
    [Serializable]
    public struct LevelledModifier
    {
        public string Owner;  //'owner' combines the bear name and the description to make it unique
        public string _BearName; 
        public string Description;
        public int Level;
        /// <summary>
        /// Only active modifiers are numbered, consecutively across all bears in the order they
        /// were added; inactive ones and the rule defaults get -1.
        /// </summary>
        public int ActiveIndex; //index that mods should be applied in.
        public AlphaMatchDefinitionModifiers Modifiers;

        /// <summary>
        /// Owner joins bear name and description with "::", so bear B with description "+5 pts for
        /// A" gets the owner "B::+5 pts for A"; FindLevelledModifierNamed matches on this exact
        /// string.
        /// </summary>
        public LevelledModifier( int level, AlphaMatchDefinitionModifiers mods, int activeIndex, string bearName, string desc )
        {
            ActiveIndex = activeIndex;
            Level = level;
            Modifiers = mods;
            Owner = bearName + "::" + desc;
            _BearName = bearName;
            Description = desc;
        }

        /// <summary>
        /// Used for the rule defaults: Owner is empty, so components they produce are left out of
        /// the per-bear contributions in GetWordScore.
        /// </summary>
        public LevelledModifier( int level, AlphaMatchDefinitionModifiers mods )
        {
            Level = level;
            Modifiers = mods;
            ActiveIndex = -1;
            Owner = string.Empty;
            _BearName = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Sentinel returned by both Find methods when nothing matches; its null Modifiers makes
        /// IsValid false, so callers must check IsValid before reading Modifiers.
        /// </summary>
        internal static LevelledModifier s_invalid = new LevelledModifier { Modifiers = null };

        public string BearName
        {
            get
            {
                // With the two-argument constructor both fields are empty, so this returns an
                // empty string.
                return string.IsNullOrEmpty( _BearName ) ? Owner : _BearName; //If bear name wasn't set, assume this is the bears name
            }
        }
        
        public bool IsValid
        {
            // A struct cannot be null, and an invalid one needs an indicator
            get
            {
                return Modifiers != null;
            }
        }
    }

    /// <summary>
    /// In GetWordScore, Addition quantities are summed into the base total and Multiplier
    /// quantities are summed into one factor that scales that total.
    /// </summary>
    public enum ScoreType
    {
        None,
        Multiplier,
        Addition,
    }

    /// <summary>
    /// Source holds the producing modifier's Owner; it is empty for the base letter score and for
    /// rule-default modifiers.
    /// </summary>
    public struct ScoreComponent
    {
        public ScoreType Type;
        public float Quantity;
        public string Source;
    }

    [MultilineAttribute]
    public string ID;
    [ConfigAllowMissing]
    public string EventName = string.Empty;
    public string EventDesc = string.Empty;
    public int BaseScore;
    public MatchRewardsCard[] Rewards;
    /// <summary>
    /// A non-null value is what marks the match as a competitive response.
    /// </summary>
    public CompetitiveParameters CompetitiveParams;
    public AlphaMatchRulesDefinition Rules;
    public string CoverStarName;
    public Rarity EventRarity;
    public bool IsAffinityValid;
    /// <summary>
    /// Passed to each selected bear in AddModifiersFromBears to get that bear's share of the final
    /// score multiplier.
    /// </summary>
    public Affinity EventWeakAffinity;

    //Keep a copy of the names of the bears the player selected.
    public List<string> SelectedBearNames = new List<string>();

    /// <summary>
    /// Appended to by AddModifiersFromBears in bear order, then modifier order; read through
    /// GetLevelledModifier at position index + 1.
    /// </summary>
    public List<LevelledModifier> BearModifiers = new List<LevelledModifier>();

    /// <summary>
    /// Raised only by the per-letter helpers when they are given a null list; LetterShouldSpark
    /// resets it before the calls and returns it afterwards.
    /// </summary>
    private bool letterModifierAdded;

    /// <summary>
    /// Cleared at the start of each GetWordScore call so one list is reused for every word rather
    /// than allocated per word.
    /// </summary>
    private IList<ScoreComponent> componentCache = new List<ScoreComponent>();

    public AlphaMatchDefinition()
    {
    }

    public bool IsTutorial
    {
        get
        {
            return Rules.IsTutorial;
        }
    }

    public bool IsTutorialFirstRock
    {
        get
        {
            return Rules.IsTutorialFirstRock;
        }
    }

    public bool IsCompetitiveResponseMatch
    {
        get
        {
            return CompetitiveParams != null;
        }
    }

    /// <summary>
    /// Leaves only the rule defaults in effect; the cached final score multiplier keeps whatever
    /// value it had.
    /// </summary>
    public void ResetPlayerModifications()
    {
        BearModifiers.Clear();
        SelectedBearNames.Clear();
    }

    /// <summary>
    /// Linear search returning the first modifier whose Owner matches exactly, or s_invalid.
    /// </summary>
    public LevelledModifier FindLevelledModifierNamed( string modOwner )
    {
        for( int counter = 0; counter < BearModifiers.Count; counter++ )
        {
            LevelledModifier modifier = BearModifiers[counter];
            if( modifier.Owner == modOwner )
            {
                return modifier;
            }
        }

        return LevelledModifier.s_invalid;
    }

    /// <summary>
    /// Matches the description alone, so if two bears carry the same description the one added
    /// first is returned.
    /// </summary>
    public LevelledModifier FindLevelledModifierWithDescription( string modDesc )
    {
        for( int counter = 0; counter < BearModifiers.Count; counter++ )
        {
            LevelledModifier modifier = BearModifiers[counter];
            if( modifier.Description == modDesc )
            {
                return modifier;
            }
        }

        return LevelledModifier.s_invalid;
    }

    /// <summary>
    /// -1 marks "not yet computed"; CacheFinalScoreMultiplier always produces at least 1 because
    /// every FinalScoreBonus term is clamped at 0, so a computed value is never mistaken for the
    /// marker.
    /// </summary>
    private float actualCachedFinalScoreMultiplier = -1.0f;
    public float cachedFinalScoreMultiplier
    {
        get
        {
            if( actualCachedFinalScoreMultiplier == -1.0f )
            {
                CacheFinalScoreMultiplier();
            }

            return actualCachedFinalScoreMultiplier;
        }
    }

    /// <summary>
    /// Example: a rule-default bonus of 0.1 and a bear bonus of 0.05 give 1.15. Calling this
    /// replaces the affinity-based value set by AddModifiersFromBears.
    /// </summary>
    public void CacheFinalScoreMultiplier()
    {
        actualCachedFinalScoreMultiplier = 1f + GetFinalScoreMultiplier();
    }

    public bool IsTimed
    {
        get
        {
            return Rules.IsTimed;
        }
    }

    public IntBounds BoardBounds
    {
        get
        {
            return Rules.BoardBounds;
        }
    }

    public Point BoardSize
    {
        get
        {
            return Rules.BoardBounds.IncSize;
        }
    }

    public int FirstTurnLifetime
    {
        get
        {
            return Rules.FirstTurnLifetime;
        }
    }

    public int BombLifetime
    {
        get
        {
            return Rules.BombLifetime;
        }
    }

    public int SuperLetterLifetime
    {
        get
        {
            return Rules.SuperLetterLifetime;
        }
    }

    public float SuperLetterProportion
    {
        get
        {
            return (float)Rules.SuperLetterProp;
        }
    }

    public float BombProportion
    {
        get
        {
            return (float)Rules.BombProp;
        }
    }

    public float FrozenProportion
    {
        get
        {
            return (float)Rules.FrozenProp;
        }
    }

    public int LetterLifetime
    {
        get
        {
            return Rules.LetterLifetime;
        }
    }

    public MatchRewardsCard.TieredRewards GetRewardsForScore( int score )
    {
        return MatchRewardsCard.GetRewardTierForScore( score, Rewards );
    }

    public MatchRewardsCard GetRewardForTier( MatchRewardTier tier )
    {
        return MatchRewardsCard.GetRewardForTier( tier, Rewards );
    }

    /// <summary>
    /// Example: multiplier 10, exponent 1.5, a 2x2 bear gives 10 * 4^1.5 = 80; with a final
    /// multiplier of 1.2 that is 96.
    /// </summary>
    public int GetBaseBearScore( int bearWidth, int bearHeight )
    {
        return Mathf.FloorToInt( (float)Rules.BaseScoreBearsMultiplier * Mathf.Pow( bearWidth * bearHeight, (float)Rules.BaseScoreBearsExp ) * cachedFinalScoreMultiplier );
    }

    /// <summary>
    /// Sums floored curve values from every modifier, rule defaults included, whose letter list
    /// contains this exact string; modifiers without this kind are skipped.
    /// </summary>
    public int GetExtraTimeToLiveForLetters( string letter )
    {
        int extraTime = 0;

        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            ExtraTimeToLiveForLetters timeBonusMod = levelledMod.Modifiers.ExtraTimeToLiveForLetters;
            if( timeBonusMod == null )
            {
                continue;
            }

            if( timeBonusMod.Letters.Contains( letter ) )
            {
                int extra = timeBonusMod.TimeToLive.GetFloorValueAtLevel( levelledMod.Level );
                extraTime += extra;
            }
        }

        return extraTime;
    }

    // timed mode only
    public int GetExtraSecondTimedMode()
    {
        // Unlike the other sums, this one has no null check, so every modifier set must carry an
        // ExtraSecondsTimedMode curve; StartMatch adds the result to the time limit.
        int extraSeconds = 0;

        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );
            int extra = levelledMod.Modifiers.ExtraSecondsTimedMode.GetFloorValueAtLevel( levelledMod.Level );
            extraSeconds += extra;
        }

        return extraSeconds;
    }

    /// <summary>
    /// Builds the union of banned letters over all modifiers, dropping duplicates while keeping
    /// first-seen order.
    /// </summary>
    public List<string> GetBannedLetters()
    {
        List<string> crewBans = new List<string>();
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            List<string> bannedLetters = GetLevelledModifier( modIndex ).Modifiers.BannedLetters;
            for( int letterIndex = 0; letterIndex < bannedLetters.Count; letterIndex++ )
            {
                string bannedLetter = bannedLetters[letterIndex].ToString();
                bool letterNotCollected = !crewBans.Contains( bannedLetter );
                if( letterNotCollected )
                {
                    crewBans.Add( bannedLetter );
                }
            }
        }
        return crewBans;
    }

    /// <summary>
    /// Adds the unfloored curve values per letter key; for example, a default bonus of 2 for "E"
    /// plus a bear bonus of 1.5 for "E" gives 3.5.
    /// </summary>
    public Dictionary<string, float> GetLetterWeightBonuses()
    {
        Dictionary<string, float> weightBonuses = new Dictionary<string, float>();
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );
            Dictionary<string, LevellingCurveCard> bonuses = levelledMod.Modifiers.LetterWeightBonuses;
            foreach( KeyValuePair<string, LevellingCurveCard> bonus in bonuses )
            {
                float bonusWeight = bonus.Value.GetValueAtLevel( levelledMod.Level );
                if( weightBonuses.ContainsKey( bonus.Key ) )
                {
                    weightBonuses[bonus.Key] += bonusWeight;
                }
                else
                {
                    weightBonuses[bonus.Key] = bonusWeight;
                }
            }
        }
        return weightBonuses;
    }

    /// <summary>
    /// Returns true as soon as any modifier, rule defaults included, lists the letter.
    /// </summary>
    public bool IsForcedSuperLetter( string letter )
    {
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            List<string> forcedSuperLetters = GetLevelledModifier( modIndex ).Modifiers.ForcedSuperLetters;
            if( forcedSuperLetters.Contains( letter ) )
            {
                return true;
            }
        }
        return false;
    }

    //Ths function uses the bears list to determine what they contribute to the match,
    //and with that applies the modifiers to determine how the score and letters should
    //be changed.
    public void AddModifiersFromBears( IList<BearDefinition> bearsToAdd )
    {
        //Set up the score multiplier.
        actualCachedFinalScoreMultiplier = 1f;
        // The multiplier starts at 1 and adds each bear's value against the event's weak affinity;
        // two bears giving 0.1 and 0.25 yield 1.35, which is then baked into every description
        // below.
        for( int counter = 0; counter < bearsToAdd.Count; counter++ )
        {
            UnlockedBear playerBear = MetaGameService.Instance.FindExistingUnlockedBear( bearsToAdd[counter] );
            actualCachedFinalScoreMultiplier += playerBear.GetFinalScoreMultiplierAgainstAffinity( EventWeakAffinity );
        }
        
        // For bear X with [active, inactive] modifiers and bear Y with [active], the active
        // indices come out as 0, -1, 1.
        int activeCounter = 0; //Used by the code to apply modifiers in order
        for( int bear = 0; bear < bearsToAdd.Count; bear++ )
        {
            BearDefinition b = bearsToAdd[bear];
            // A bear with no modifiers still has its name recorded below.
            if( b.Modifiers != null )
            {
                int bearLevel = MetaGameService.Instance.GetBearLevel(b);

                for( int modifierIndex = 0; modifierIndex < b.Modifiers.Count; modifierIndex++ )
                {
                    // The description already includes the multiplier computed above and becomes
                    // part of the Owner key, so owners are only stable for a given multiplier.
                    string description = b.Modifiers[modifierIndex].GetDescriptionAtLevel( bearLevel, actualCachedFinalScoreMultiplier );
                    bool isActive = b.Modifiers[modifierIndex].IsActiveModifier();
                    int activeIndex = isActive ? activeCounter : -1; //-1 is a null value
                    LevelledModifier newBearMod = new LevelledModifier( bearLevel, b.Modifiers[modifierIndex], activeIndex, b.Name, description );

                    // Entries are appended, not replaced, so calling this twice without
                    // ResetPlayerModifications duplicates both modifiers and names.
                    BearModifiers.Add( newBearMod );
                    if( isActive )
                    {
                        activeCounter++;
                    }
                }
            }

            SelectedBearNames.Add( b.Name );
        }
    }

    /// <summary>
    /// Only modifiers whose bear count equals the argument exactly are counted; the total is scaled
    /// and floored once, so 15 points at 1.2 gives 18.
    /// </summary>
    public int GetPointsForNumberOfBearsOnMap( int numberOfBears )
    {
        int finalScore = 0;

        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            PointsForNumberOfBearsOnMap numBearsMod = levelledMod.Modifiers.PointsForNumberOfBearsOnMap;
            if( numBearsMod == null )
            {
                continue;
            }

            if( numberOfBears == numBearsMod.NumberOfBears )
            {
                finalScore += numBearsMod.Points.GetFloorValueAtLevel( levelledMod.Level );
            }
        }

        return Mathf.FloorToInt( finalScore * cachedFinalScoreMultiplier );
    }

    /// <summary>
    /// Per tile, this adds the base score plus any per-letter components, then adds the word-length
    /// bonus. The Addition total is floored to sum, the Multiplier quantities are added (not
    /// multiplied) into prod, and final = floor(sum * prod). Example: additions 10 and 5 with
    /// multipliers 2 and 1.5 give sum 15, prod 3.5 and final 52.
    /// </summary>
    public int GetWordScore( IList<AlphaLetter> tiles, string word, ref IDictionary<string, int> contributingBearsOut )
    {
        componentCache.Clear();

        for( int letterIndex = 0; letterIndex < tiles.Count; letterIndex++ )
        {
            AlphaLetter letter = tiles[letterIndex];
            GetLetterScoreBreakdown( letter.Characters, letter.TurnsToLive, ref componentCache );
        }

        GetExtraPointsForWordsOfLength( word.Length, ref componentCache );

        int sum = Mathf.FloorToInt( SumComponentsOfType( componentCache, ScoreType.Addition ) );
        float prod = SumComponentsOfType( componentCache, ScoreType.Multiplier );
        // With no multiplier components the sum is 0, so it is treated as 1 and the word keeps its
        // additive score.
        prod = prod == 0.0f ? 1.0f : prod; //If we don't have anything add by proportion then just set it to 1.
        int final = Mathf.FloorToInt( sum * prod );

        // The caller's dictionary is emptied and refilled with points per modifier Owner; base and
        // default components have no Source, so the values need not add up to final.
        contributingBearsOut.Clear();
        // This is the extra score produced by multipliers; when prod is below 1 it is negative, so
        // multiplier contributions can be negative too.
        int scoreSumDelta = final - sum;

        for( int counter = 0; counter < componentCache.Count; counter++ )
        {
            string source = componentCache[counter].Source;
            if( !string.IsNullOrEmpty( source ) )
            {
                int scoreContribution = 0;
                switch( componentCache[counter].Type )
                {
                    case ScoreType.Addition:
                        scoreContribution = Mathf.FloorToInt( componentCache[counter].Quantity );
                        break;
                    // The delta is shared in proportion to each multiplier's part of prod: with a
                    // delta of 37, the 2 and 1.5 from the example get round(37 * 2 / 3.5) = 21 and
                    // round(37 * 1.5 / 3.5) = 16.
                    case ScoreType.Multiplier:
                        float proportion = componentCache[counter].Quantity / prod;
                        scoreContribution = Mathf.RoundToInt( scoreSumDelta * proportion );
                        break;
                }

                if( !contributingBearsOut.ContainsKey( source ) )
                {
                    contributingBearsOut.Add( source, scoreContribution );
                }
                else
                {
                    contributingBearsOut[source] += scoreContribution;
                }
            }
        }

        return final;
    }

    /// <summary>
    /// A null list makes each helper set letterModifierAdded instead of adding components, so the
    /// result is true when any time-to-live, letter-points or word-multiplier modifier matches this
    /// letter; the base score is not considered.
    /// </summary>
    public bool LetterShouldSpark( string letterChars, int timeTolive )
    {
        letterModifierAdded = false;
        IList<ScoreComponent> components = null;
        GetExtraPointsForLettersAtTimeToLive( letterChars, timeTolive, ref components );
        GetExtraPointsForLetter( letterChars, ref components );
        GetWordScoreMultiplierForLetter( letterChars, ref components );

        return letterModifierAdded;
    }

    public void MarkTilesThatShouldSpark()
    {
        // Needs the AlphaMatch singleton and its board to exist; every tile's sparkle is
        // recomputed from the current modifiers.
        IList<AlphaLetter> atiles = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.AllAlphaLetters;

        for( int achar = 0; achar < atiles.Count; achar++ )
        {
            AlphaLetter atile = atiles[achar];
            atile.SetSparkle( LetterShouldSpark( atile.Characters, atile.TurnsToLive ) );
        }
    }

    /// <summary>
    /// componentsOut must be non-null here, because the base component is added before the
    /// null-tolerant helpers run.
    /// </summary>
    public void GetLetterScoreBreakdown( string letterChars, int timeTolive, ref IList<ScoreComponent> componentsOut )
    {
        //Base component.
        int baseScore = GetBaseLettersScore( timeTolive );
        // It has no Source, so it counts toward the word total but is not credited to any bear.
        componentsOut.Add( new ScoreComponent { Type = ScoreType.Addition, Quantity = baseScore } );

        GetExtraPointsForLettersAtTimeToLive( letterChars, timeTolive, ref componentsOut );
        GetExtraPointsForLetter( letterChars, ref componentsOut );
        GetWordScoreMultiplierForLetter( letterChars, ref componentsOut );
    }

    //To make this non-zero this function has to be called with the length of a real word.
    public void GetExtraPointsForWordsOfLength( int wordLength, ref IList<ScoreComponent> componentsOut )
    {
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            ExtraPointsForWordsOfLength modForLength = levelledMod.Modifiers.ExtraPointsForWordsOfLength;
            if( modForLength == null )
            {
                continue;
            }

            if( modForLength.IsAppliedToWordOfLength( wordLength ) )
            {
                componentsOut.Add(
                    new ScoreComponent
                    {
                        Type = ScoreType.Addition,
                        Quantity = Mathf.FloorToInt( modForLength.Points.GetValueAtLevel( levelledMod.Level ) * cachedFinalScoreMultiplier ),
                        Source = levelledMod.Owner
                    }
                );
            }
        }
    }

    /// <summary>
    /// Only timed matches get a clock: the time limit plus the extra seconds summed over all
    /// modifiers.
    /// </summary>
    public void StartMatch( AlphaMatch match )
    {
        if( Rules.IsTimed )
        {
            match.secondsLeft = Rules.TimeLimit;
            match.secondsLeft += GetExtraSecondTimedMode();
        }
    }

    /// <summary>
    /// The match ends when a timed clock is exactly 0 or no playable word remains on the board.
    /// </summary>
    public bool IsMatchComplete( AlphaMatch match )
    {
        if( Rules.IsTimed && match.secondsLeft == 0.0f )
        {
            return true;
        }

        if( !match.IsAWordLeft() )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Multiplier quantities are added here too, so multipliers of 2 and 3 give 5, not 6.
    /// </summary>
    private float SumComponentsOfType( IList<ScoreComponent> components, ScoreType typeToSum )
    {
        float sum = 0.0f;
        for( int counter = 0; counter < components.Count; counter++ )
        {
            if( components[counter].Type == typeToSum )
            {
                sum += components[counter].Quantity;
            }
        }

        return sum;
    }

    /// <summary>
    /// Letters score by turns remaining: a multiplier of 2 with 3 turns left at 1.0 gives 6 points.
    /// </summary>
    private int GetBaseLettersScore( int letterTurnsRemaining )
    {
        return Mathf.FloorToInt( (float)Rules.BaseScoreLettersMultiplier * letterTurnsRemaining * cachedFinalScoreMultiplier );
    }

    /// <summary>
    /// Quantities are scaled by the final multiplier and floored; with a null list, a match only
    /// raises letterModifierAdded.
    /// </summary>
    private void GetExtraPointsForLetter( string letter, ref IList<ScoreComponent> componentsOut )
    {
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            ExtraPointsForLetters letterMod = levelledMod.Modifiers.ExtraPointsForLetters;
            if( letterMod == null )
            {
                continue;
            }

            if( letterMod.Letters.Contains( letter ) )
            {
                if( componentsOut != null )
                {
                    componentsOut.Add(
                    new ScoreComponent
                    {
                        Type = ScoreType.Addition,
                        Quantity = Mathf.FloorToInt( letterMod.Points.GetValueAtLevel( levelledMod.Level ) * cachedFinalScoreMultiplier ),
                        Source = levelledMod.Owner
                    }
                );
                }
                else
                {
                    letterModifierAdded = true;
                }
            }
        }
    }

    /// <summary>
    /// The bonus applies only when the tile's remaining turns equal the configured TimeToLive
    /// exactly.
    /// </summary>
    private void GetExtraPointsForLettersAtTimeToLive( string letter, int timeToLive, ref IList<ScoreComponent> componentsOut )
    {
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            ExtraPointsForLettersAtTimeToLive pointsForLetterMod = levelledMod.Modifiers.ExtraPointsForLettersAtTimeToLive;
            if( pointsForLetterMod == null )
            {
                continue;
            }

            if( pointsForLetterMod.Letters.Contains( letter ) && pointsForLetterMod.TimeToLive == timeToLive )
            {
                if( componentsOut != null )
                {
                    componentsOut.Add(
                    new ScoreComponent
                    {
                        Type = ScoreType.Addition,
                        Quantity = Mathf.FloorToInt( pointsForLetterMod.Points.GetValueAtLevel( levelledMod.Level ) * cachedFinalScoreMultiplier ),
                        Source = levelledMod.Owner
                    }
                );
                }
                else
                {
                    letterModifierAdded = true;
                }
            }
        }
    }

    /// <summary>
    /// Multiplier quantities are the raw curve values and are not scaled by the final score
    /// multiplier.
    /// </summary>
    private void GetWordScoreMultiplierForLetter( string letter, ref IList<ScoreComponent> componentsOut )
    {
        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            WordScoreMultiplierForEachLetterInWord multiplierMod = levelledMod.Modifiers.WordScoreMultiplierForEachLetterInWord;
            if( multiplierMod != null )
            {
                if( multiplierMod.Letters.Contains( letter ) )
                {
                    if( componentsOut != null )
                    {
                        float multiplier = multiplierMod.Multiplier.GetValueAtLevel( levelledMod.Level );
                        componentsOut.Add( new ScoreComponent { Type = ScoreType.Multiplier, Quantity = multiplier, Source = levelledMod.Owner } );
                    }
                    else
                    {
                        letterModifierAdded = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every loop over modifiers uses this count, so the rule defaults are always visited even when
    /// no bears were added.
    /// </summary>
    private int ModifierCount
    {
        get
        {
            //+1 for the default modifier object.
            return BearModifiers.Count + 1;
        }
    }

    /// <summary>
    /// Index 0 is a fresh LevelledModifier over Rules.Modifiers at level 1, with no owner; all
    /// other indices are shifted down by one into BearModifiers.
    /// </summary>
    private LevelledModifier GetLevelledModifier( int modifierIndex )
    {
        if( modifierIndex == 0 )
        {
            return new LevelledModifier( 1, Rules.Modifiers ); //The defaults have no level.
        }

        return BearModifiers[modifierIndex - 1];
    }

    /// <summary>
    /// Adds every modifier's FinalScoreBonus; each term is clamped at 0, so the result is never
    /// negative.
    /// </summary>
    private float GetFinalScoreMultiplier()
    {
        float multiplier = 0f;

        for( int modIndex = 0; modIndex < ModifierCount; modIndex++ )
        {
            LevelledModifier levelledMod = GetLevelledModifier( modIndex );

            FinalScoreBonus multiplierMod = levelledMod.Modifiers.FinalScoreBonus;
            if( multiplierMod == null )
            {
                continue;
            }

            multiplier += multiplierMod.GetMultiplierAtLevel( levelledMod.Level );
        }

        return multiplier;
    }
}
