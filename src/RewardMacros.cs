/*
 * Expands and describes bear names in rewards that are macros instead of real bears. "CoverStar"
 * is swapped for the bear passed in. Names starting with "Any " are parsed by a regex into an
 * origin and an optional rarity, then filtered against every bear definition. ExpandAnyMacros
 * picks one match at random, and GetBearDescription builds display text for macros and real bears
 * alike.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public static class RewardMacros
{
    /// <summary>
    /// The pattern is "Any", a non-word character, an origin, a non-word character, then a rarity
    /// or "bear". For example, "Any MaxChapter Rare" yields "MaxChapter" and "Rare".
    /// </summary>
    const string ANY_CARD_MACRO_PARSER = "Any\\W(.*)\\W(.*)";
    static readonly Regex s_parser = new Regex(ANY_CARD_MACRO_PARSER, RegexOptions.IgnoreCase);
    const string MACRO_COVER_STAR_KEYWORD = "CoverStar";
    /// <summary>
    /// The position of each name here is used as the enum value when parsing.
    /// </summary>
    static readonly string[] s_bearOriginNames = Enum.GetNames(typeof(BearOrigin));

    enum BearOrigin { MaxChapter, Competitive, SeenChapter, Chapters }

    struct MacroParams
    {
        public BearOrigin Origin;
        public Rarity? Rarity;
    }

    public static bool IsBearMacro(this MatchRewardsCard.Reward reward)
    {
        return reward.IsBearReward && (IsBearGroupMacro(reward.Bear) || reward.Bear == MACRO_COVER_STAR_KEYWORD);
    }

    public static string GetBearDescription(this MatchRewardsCard.Reward reward, string coverStarBear)
    {
        if (IsBearGroupMacro(reward.Bear))
        {
            return GetBearGroupMacroDescription(reward.Bear, reward.Level);
        }
        // For a real bear, Level 1 omits the count. An example result is "PRIEST x3 (Rare)".
        string bearName = reward.Bear == MACRO_COVER_STAR_KEYWORD ? coverStarBear : reward.Bear;

        BearDefinition definition = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(bearName);
        string rarity = definition.Rarity.ToString();
        string bearCountDesc = reward.Level == 1 ? string.Empty : (" x" + reward.Level);
        string desc = string.Format("{0}{1} ({2})", bearName.ToUpper(), bearCountDesc, rarity);
        return desc;
    }

    public static MatchRewardsCard.Reward ExpandAnyMacros(this MatchRewardsCard.Reward reward, string coverStarBear)
    {
        if (reward == null)
        {
            // reward explicitly unavailable
            return null;
        }

        if (reward.Bear == MACRO_COVER_STAR_KEYWORD)
        {
            return reward.CreateConcreteRewardWithBear(coverStarBear);
        }
        else if(reward.IsBearMacro())
        {
            MatchEventsView events = AlphaGame.Instance.events;
            // The league cap is the lower of MaxLeagueCount-2 and the highest unlocked league. For
            // example, a count of 6 with 5 unlocked gives 4.
            int maxLeagueToShow = Math.Min(events.MaxLeagueCount - 2, events.MaxUnlockedLeagueIndex);

            var validBears = reward.ExpandBearGroupMacro(maxLeagueToShow);
            string chosenBear = RandomPlus.Choose<string>(validBears);
            return reward.CreateConcreteRewardWithBear(chosenBear);
        }

        // A reward that is not a macro is returned as the same instance.
        return reward; // dont expand
    }

    private static MacroParams ParseGroupMacro(string bearMacro)
    {
        Match m = s_parser.Match(bearMacro);
        MacroParams p = new MacroParams();

        // An origin that matches no name stays at the default value, MaxChapter.
        string originGroup = m.Groups[1].Value;
        for (int i = 0; i < s_bearOriginNames.Length; ++i)
        {
            if (string.Equals(originGroup, s_bearOriginNames[i], StringComparison.OrdinalIgnoreCase))
            {
                p.Origin = (BearOrigin)i;
                break;
            }
        }

        string rarityGroup = m.Groups[2].Value;
        // The word "bear" means no rarity filter. An unrecognised rarity also leaves Rarity null,
        // which likewise means no filter.
        if (rarityGroup.ToLower() == "bear")
        {
            p.Rarity = null;
        }
        else
        {
            string[] rarityNames = RarityUtils.RarityNames;
            for (int i = 0; i < rarityNames.Length; ++i)
            {
                if (string.Equals(rarityNames[i], rarityGroup, StringComparison.OrdinalIgnoreCase))
                {
                    p.Rarity = (Rarity)i;
                    break;
                }
            }
        }

        return p;
    }

    private static string GetBearGroupMacroDescription(string macro, int bearLevel)
    {
        string qty = bearLevel == 1 ? string.Empty : (" x" + bearLevel);
        MacroParams p = ParseGroupMacro(macro);
        string rarityName = p.Rarity.HasValue ? p.Rarity.ToString() + " " : string.Empty;

        switch (p.Origin)
        {
            case BearOrigin.MaxChapter:
                return string.Format("Any {0}bear from your current highest chapter{1}", rarityName, qty);

            case BearOrigin.Competitive:
                return string.Format("Any {0}Verses bear{1}", rarityName, qty);

            case BearOrigin.SeenChapter:
                return string.Format("Any {0}unlocked bear{1}", rarityName, qty);

            case BearOrigin.Chapters:
                return string.Format("Any {0}bear{1}", rarityName, qty);

            default:
                return macro;
        }
    }

    private static bool IsBearGroupMacro(string macro)
    {
        // The check is case-sensitive and needs the trailing space, even though the regex itself
        // ignores case.
        return macro.StartsWith("Any ");
    }

    static IList<string> ExpandBearGroupMacro(this MatchRewardsCard.Reward reward, int currentMaxChapterIndex)
    {
        return ExpandBearGroupMacro(reward.Bear, currentMaxChapterIndex);
    }

	/// <summary>
	/// This one static list is cleared and refilled on each expansion. ExpandAnyMacros uses it
	/// right away, before any later call.
	/// </summary>
	static List<string> bearCache = new List<string>();

    private static IList<string> ExpandBearGroupMacro(string macro, int currentMaxChapterIndex)
    {
        var allBears = AlphaGame.Instance.bearDB.AllBearDefs;
		bearCache.Clear();

		MacroParams p = ParseGroupMacro(macro);
		// A Competitive macro only takes bears owned by the NewCompetitive mode. Every other
		// origin takes bears owned by Chapters.
		MenuMode owner = p.Origin == BearOrigin.Competitive ? MenuMode.NewCompetitive : MenuMode.Chapters;
		for (int i = 0; i < allBears.Count; ++i)
		{
			BearDefinition bear = allBears[i];
			if (p.Rarity.HasValue && bear.Rarity != p.Rarity.GetValueOrDefault())
			{
				continue;
			}

			if (bear.IsInvisibleUntilOwned || bear.FindOwningMode() != owner)
			{
				continue;
			}

			bool isCompetitive = p.Origin == BearOrigin.Competitive;
			bool isChapters = p.Origin == BearOrigin.Chapters;
			// MaxChapter keeps only bears in exactly the given league. SeenChapter keeps every
			// league up to and including it. Competitive and Chapters keep all bears that passed
			// the filters above.
			bool isCurrentChapter = p.Origin == BearOrigin.MaxChapter && bear.GetLeagueIndex() == currentMaxChapterIndex;
			bool isSeenChapter = p.Origin == BearOrigin.SeenChapter && bear.GetLeagueIndex() <= currentMaxChapterIndex;
			if (isCompetitive || isChapters || isSeenChapter || isCurrentChapter)
			{
				bearCache.Add(bear.Name);
			}
		}

		return bearCache;
    }
}
