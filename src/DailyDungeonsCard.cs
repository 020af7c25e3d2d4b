/*
 * Config card for daily dungeons: cover-star visibility conditions and a gold reward card.
 */
using System;
using DarkConfig;

[Serializable, ConfigMandatory]
public class DailyDungeonsCard
{
	public BearVisibility[] CoverStarVisibilityConditions;
	public MatchRewardsCard DungeonGoldReward;
}
