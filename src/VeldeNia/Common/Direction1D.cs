namespace VeldeNia.Common
{
    /// <summary>
    /// A step along one axis: Forwards counts up, Backwards counts down.
    /// </summary>
    public enum Direction1D
    {
        Forwards,
        Backwards,
    }
}
