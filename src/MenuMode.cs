/// <summary>
/// The menu mode the game is in. Saved as an int ("game-mode") and indexed 0..N-1 by
/// MenuModeUtils, so values keep this order and none is an alias of another.
/// </summary>
public enum MenuMode
{
    None,
    Offline,
    Competitive,
    NewCompetitive,
    Special,
    Treasure,
    Chapter,
    Chapters,
}
