using System;

public static class MenuModeUtils
{
    /// <summary>
    /// Count counts the names, a second name of a mode included; FromString gives a name's value.
    /// </summary>
    public static readonly int Count = Enum.GetValues(typeof(MenuMode)).Length;
    static readonly string[] menuModeNames = Enum.GetNames(typeof(MenuMode));

    public static MenuMode FromString(string name)
    {
        for (int i = 0; i < menuModeNames.Length; ++i)
            if (String.Equals(menuModeNames[i], name, StringComparison.OrdinalIgnoreCase))
                return (MenuMode)Enum.Parse(typeof(MenuMode), menuModeNames[i]);

        // Null, empty or unknown names all map to None.
        return MenuMode.None;
    }
}
