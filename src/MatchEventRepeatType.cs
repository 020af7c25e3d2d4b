/// <summary>
/// How often an event comes back, from shortest to longest; events are sorted by this order.
/// </summary>
public enum MatchEventRepeatType
{
    Never,
    Day,
    Week,
    Month,
    Year,
}
