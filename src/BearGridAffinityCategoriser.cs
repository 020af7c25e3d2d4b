/// <summary>
/// Groups grids by the affinity of the definition it was built from.
/// </summary>
internal class BearGridAffinityCategoriser : IBearGridCategoriser
{
    private Affinity aff;

    public BearGridAffinityCategoriser(BearDefinition def)
    {
        aff = def.Affinity;
    }

    public bool IsCategory(BearCategoryGridView candidate)
    {
        return candidate.Affinity == aff;
    }

    public void SetCategoryOn(BearCategoryGridView newGrid)
    {
        newGrid.SetCategory(aff);
    }

    /// <summary>
    /// Lower affinity sorts first.
    /// </summary>
    public bool IsBefore(BearCategoryGridView lhs, BearCategoryGridView rhs)
    {
        return lhs.Affinity < rhs.Affinity;
    }

    public override string ToString()
    {
        return "Affinity " + aff;
    }
}
