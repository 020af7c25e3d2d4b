/// <summary>
/// Matches on mode and league index together.
/// </summary>
internal class BearGridModeCategoriser : IBearGridCategoriser
{
    private readonly MenuMode mode;
    private readonly int leagueIndex;

    public BearGridModeCategoriser(BearDefinition def)
    {
        mode = def.FindOwningMode();
        leagueIndex = def.GetLeagueIndex();
    }

    public bool IsCategory(BearCategoryGridView candidate)
    {
        return candidate.Mode == mode && candidate.LeagueIndex == leagueIndex;
    }

    public void SetCategoryOn(BearCategoryGridView newGrid)
    {
        newGrid.SetCategory(mode, leagueIndex);
    }

    /// <summary>
    /// Modes sort ascending; within one mode, higher league indexes come first, e.g. league 2
    /// before league 1.
    /// </summary>
    public bool IsBefore(BearCategoryGridView lhs, BearCategoryGridView rhs)
    {
        if(lhs.Mode == rhs.Mode)
        {
            return lhs.LeagueIndex > rhs.LeagueIndex;
        }
        return lhs.Mode < rhs.Mode;
    }

    public override string ToString()
    {
        return string.Format("{0}:{1}", mode, leagueIndex);
    }
}
