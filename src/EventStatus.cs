public enum EventStatus
{
    /// <summary>
    /// The three values describe an event as current, upcoming, or finished.
    /// </summary>
    PlayableNow,  // event has begun
    PlayableNext, // scheduled to begin at some later point
    Unplayable    // is over
}
