/// <summary>
/// Sorts bears of the collection into category grids (by mode and chapter, or by affinity).
/// </summary>
internal interface IBearGridCategoriser
{
    bool IsCategory(BearCategoryGridView candidate);
    void SetCategoryOn(BearCategoryGridView newGrid);
    /// <summary>
    /// Whether lhs is listed before rhs.
    /// </summary>
    bool IsBefore(BearCategoryGridView lhs, BearCategoryGridView rhs);
}
