/*
 * Serializable settings for the modifier kinds that a rule set or a bear can carry, together with
 * the player-facing text describing them. AlphaMatchDefinitionModifiers groups optional modifier
 * objects, which AlphaMatchDefinition skips when null, with list- and curve-based ones that start
 * out empty. Each modifier class pairs its letters, length or bear count with a LevellingCurveCard
 * read at the bear's level, and builds its own description through the shared EnumerateLetters
 * helper. IsActiveModifier decides which modifiers take an active index when bears are added.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Modifiers that can be applied to a match.
/// A lot of the logic specific to modifiers lives in AlphaMatchDefinition.
/// </summary>
[System.Serializable]
[ConfigAllowMissing]
public class AlphaMatchDefinitionModifiers
{
    /// <summary>
    /// AlphaMatchDefinition treats a null value in any of these as absent and skips it.
    /// </summary>
    public ExtraPointsForLetters ExtraPointsForLetters;
    public ExtraTimeToLiveForLetters ExtraTimeToLiveForLetters;
    public ExtraPointsForWordsOfLength ExtraPointsForWordsOfLength;
    public ExtraPointsForLettersAtTimeToLive ExtraPointsForLettersAtTimeToLive;
    public WordScoreMultiplierForEachLetterInWord WordScoreMultiplierForEachLetterInWord;
    public PointsForNumberOfBearsOnMap PointsForNumberOfBearsOnMap;
    public FinalScoreBonus FinalScoreBonus;

    /// <summary>
    /// These start non-null so they can be read without null checks; an empty list or dictionary
    /// has no effect.
    /// </summary>
    public LevellingCurveCard ExtraSecondsTimedMode = new LevellingCurveCard();
    public List<string> BannedLetters = new List<string>();
    public Dictionary<string, LevellingCurveCard> LetterWeightBonuses = new Dictionary<string, LevellingCurveCard>();
    public List<string> ForcedSuperLetters = new List<string>();
    public LevellingCurveCard ExtraPowerups = new LevellingCurveCard();

    /// <returns><c>true</c>, if the above items, which can have an effect on score & letters are not null.</returns>
    public bool IsActiveModifier()
    {
        // Only these four kinds count, so a bear modifier that only changes time to live,
        // bear-count points or the final bonus gets an active index of -1.
        return ExtraPointsForLetters != null
            || ExtraPointsForWordsOfLength != null
            || ExtraPointsForLettersAtTimeToLive != null
            || WordScoreMultiplierForEachLetterInWord != null;
    }

    /// <summary>
    /// Returns the description of the first modifier present, in this fixed order, and ignores the
    /// rest; a set with both letter points and a final bonus is described only by its letter
    /// points. Returns an empty string when nothing applies.
    /// </summary>
    public string GetDescriptionAtLevel( int level, float scoreMultiplier )
    {
        if( ExtraPointsForLetters != null )
        {
            return ExtraPointsForLetters.GetDescriptionAtLevel( level, scoreMultiplier );
        }

        if( ExtraTimeToLiveForLetters != null )
        {
            return ExtraTimeToLiveForLetters.GetDescriptionAtLevel( level );
        }

        if( WordScoreMultiplierForEachLetterInWord != null )
        {
            return WordScoreMultiplierForEachLetterInWord.GetDescriptionAtLevel( level );
        }

        if( PointsForNumberOfBearsOnMap != null )
        {
            return PointsForNumberOfBearsOnMap.GetDescriptionAtLevel( level, scoreMultiplier );
        }

        if( ExtraPointsForWordsOfLength != null )
        {
            return ExtraPointsForWordsOfLength.GetDescriptionAtLevel( level, scoreMultiplier );
        }

        if( ExtraPointsForLettersAtTimeToLive != null )
        {
            return ExtraPointsForLettersAtTimeToLive.GetDescriptionAtLevel( level, scoreMultiplier );
        }
        if( FinalScoreBonus != null )
        {
            return FinalScoreBonus.GetDescriptionAtLevel( level );
        }

        int secondsBonus = Mathf.FloorToInt( ExtraSecondsTimedMode.GetFloorValueAtLevel( level ) );
        if( secondsBonus > 0 )
        {
            return string.Format( "+{0} seconds in timed mode", secondsBonus );
        }

        if( BannedLetters.Count > 0 )
        {
            // For example, ["q"] gives "Q is banned" and ["q", "z"] gives "Q & Z are banned".
            string isOrAre = BannedLetters.Count == 1 ? "is" : "are";
            return string.Format( "{0} {1} banned", EnumerateLetters( BannedLetters ).CapitaliseFirstChar(), isOrAre );
        }

        if( LetterWeightBonuses.Count > 0 )
        {
            string lettersString = EnumerateLetters( LetterWeightBonuses.Keys.ToArray<string>() );
            return string.Format( "More " + lettersString );
        }

        if( ForcedSuperLetters.Count > 0 )
        {
            string allLettersText = EnumerateLetters( ForcedSuperLetters );
            // Verb agreement: one letter "lasts", several letters "last".
            string lastOrLasts = ForcedSuperLetters.Count > 1 ? "last" : "lasts";
            return string.Format( "{0} {1} longer", allLettersText.CapitaliseFirstChar(), lastOrLasts );
        }

        int powerupsBonus = ExtraPowerups.GetFloorValueAtLevel( level );
        if( powerupsBonus > 0 )
        {
            string bearsText = powerupsBonus > 1 ? "bears" : "bear";
            return string.Format( "Select {0} extra {1}", powerupsBonus, bearsText );
        }

        return string.Empty;
    }

    /// <summary>
    /// Any list of 26 or more entries reads "all letters", whatever it holds. Otherwise the items
    /// are upper-cased and joined: "A"; "A &amp; B"; "A, B, &amp; C". An empty list gives an empty
    /// string.
    /// </summary>
    public static string EnumerateLetters( IList<string> things )
    {
        if( things.Count >= 26 )
        {
            return "all letters";
        }

        StringBuilder builder = new StringBuilder();
        for( int letterIndex = 0; letterIndex < things.Count; letterIndex++ )
        {
            bool isLastItem = letterIndex == things.Count - 1;
            if( isLastItem && things.Count > 1 )
            {
                builder.Append( "& " );
            }

            builder.Append( things[letterIndex].ToUpper() ); // level-designer defined, so probably mostly letters

            if( !isLastItem )
            {
                if( things.Count > 2 )
                {
                    builder.Append( ", " );
                }
                else
                {
                    builder.Append( ' ' );
                }
            }
        }
        return builder.ToString();
    }
}

[System.Serializable]
public class FinalScoreBonus
{
    [ConfigAllowMissing]
    public double Handicap; // out of 100, i.e. Handicap = 10 means we multiply the total won at end of level by 90/100, a.k.a. 0.9

    public LevellingCurveCard Multiplier = new LevellingCurveCard();

    public float GetMultiplierAtLevel( int level )
    {
        // The curve value is a percentage: a curve of 20 with a handicap of 10 gives 20 * 0.9 /
        // 100 = 0.18, which CacheFinalScoreMultiplier adds to 1.
        double baseMultiplier = Multiplier.GetValueAtLevel( level );
        double handicapMultiplier = ( 100d - Handicap ) / 100d;
        double total = ( baseMultiplier * handicapMultiplier ) / 100d;
        return Mathf.Max( 0f, (float)total ); // can't have a negative multiplier, it will totally break things
    }

    public string GetDescriptionAtLevel( int level )
    {
        // display as percentage
        float scoreMultiplier = GetMultiplierAtLevel( level );
        // A multiplier of 0.18 is shown as "Final score bonus 18%".
        int displayAmount = Mathf.RoundToInt( scoreMultiplier * 100 );
        return string.Format( "Final score bonus {0}%", displayAmount );
    }
}

[System.Serializable]
public class ExtraPointsForLetters
{
    public List<string> Letters;

    public LevellingCurveCard Points = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level, float scoreMultiplier )
    {
        // The floored curve value is scaled and floored again, so 5 points at 1.5 reads "+7 pts
        // for A & E".
        int finalPoints = Mathf.FloorToInt( Points.GetFloorValueAtLevel( level ) * scoreMultiplier );
        string linkedLetters = AlphaMatchDefinitionModifiers.EnumerateLetters( Letters );
        return string.Format( "+{0} pts for {1}", finalPoints, linkedLetters );
    }
}

[System.Serializable]
public class ExtraTimeToLiveForLetters
{
    public List<string> Letters;

    public LevellingCurveCard TimeToLive = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level )
    {
        int extraTurns = TimeToLive.GetFloorValueAtLevel( level );
        string lastOrLasts = Letters.Count > 1 ? "last" : "lasts";
        string lettersText = AlphaMatchDefinitionModifiers.EnumerateLetters( Letters );
        // The sign chooses the wording while the absolute value is shown: ["a", "e"] at +2 reads
        // "A & E last 2 extra turns", and ["a"] at -1 reads "A lasts 1 fewer turn".
        string turnOrTurns = Mathf.Abs( extraTurns ) == 1 ? "turn" : "turns";
        string extraOrFewer = extraTurns > 0 ? "extra" : "fewer";

        return string.Format( "{0} {1} {2} {3} {4}", lettersText.CapitaliseFirstChar(), lastOrLasts, Mathf.Abs( extraTurns ), extraOrFewer, turnOrTurns );
    }
}

[System.Serializable]
public class ExtraPointsForWordsOfLength
{
    public int Length;
    [ConfigAllowMissing]
    public bool OrGreater; //Optional, default false.
    [ConfigAllowMissing]
    public bool OrLess; //Optional, default false.

    public LevellingCurveCard Points = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level, float scoreMultiplier )
    {
        int finalPoints = Mathf.FloorToInt( Points.GetFloorValueAtLevel( level ) * scoreMultiplier );
        // OrGreater takes priority over OrLess in the text: Length 5 with OrGreater reads
        // "5-letter+ words".
        string orGreaterOrLess = OrGreater ? "+" : OrLess ? " or less" : string.Empty;
        return string.Format( "+{0} pts for {1}-letter{2} words", finalPoints, Length, orGreaterOrLess );
    }

    public bool IsAppliedToWordOfLength( int wordLength )
    {
        // The exact length always matches, longer words match only with OrGreater and shorter ones
        // only with OrLess; with Length 5 and OrGreater, 7 matches and 4 does not, and with both
        // flags set every length matches.
        return Length == wordLength || (Length < wordLength && OrGreater ) || (Length > wordLength && OrLess);
    }
}

[System.Serializable]
public class ExtraPointsForLettersAtTimeToLive
{
    public List<string> Letters;
    /// <summary>
    /// Compared for exact equality against the tile's remaining turns.
    /// </summary>
    public int TimeToLive; //The number of turns this letter has to live for the bonus to apply

    public LevellingCurveCard Points = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level, float scoreMultiplier )
    {
        int finalPoints = Mathf.FloorToInt( Points.GetFloorValueAtLevel( level ) * scoreMultiplier );
        string linkedLetters = AlphaMatchDefinitionModifiers.EnumerateLetters( Letters );
        string turnOrTurns = TimeToLive == 1 ? "turn" : "turns";
        return string.Format("+{0} pts for {1} at {2} {3} left", finalPoints, linkedLetters, TimeToLive, turnOrTurns );
    }
}

[System.Serializable]
public class WordScoreMultiplierForEachLetterInWord
{
    public List<string> Letters;

    public LevellingCurveCard Multiplier = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level )
    {
        // The unfloored curve value is shown, so 1.5 reads "1.5x pts for E".
        float multiplier = Multiplier.GetValueAtLevel( level );
        string linkedLetters = AlphaMatchDefinitionModifiers.EnumerateLetters( Letters );
        return string.Format( "{0}x pts for {1}", multiplier, linkedLetters );
    }
}

[System.Serializable]
public class PointsForNumberOfBearsOnMap
{
    public int NumberOfBears;
    public LevellingCurveCard Points = new LevellingCurveCard();

    public string GetDescriptionAtLevel( int level, float scoreMultiplier )
    {
        int finalPoints = Mathf.FloorToInt( Points.GetFloorValueAtLevel( level ) * scoreMultiplier );
        string bearOrBears = NumberOfBears == 1 ? "bear" : "bears";
        // "exactly" reflects the equality test in GetPointsForNumberOfBearsOnMap.
        return string.Format( "+{0} pts for exactly {1} {2}", finalPoints, NumberOfBears, bearOrBears );
    }
}
