/// <summary>
/// What a recorded high score won besides its tier.
/// </summary>
public enum LeaderboardRewardType
{
    NA,
    CoverStar,
}
