/// <summary>
/// The menu mode the game is in. Saved as an int ("game-mode"). NewCompetitive and Chapters are
/// other names of Competitive and Chapter, with their values.
/// </summary>
public enum MenuMode
{
    None,
    Offline,
    Competitive,
    NewCompetitive = Competitive,
    Special,
    Treasure,
    Chapter,
    Chapters = Chapter,
}
