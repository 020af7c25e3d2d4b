using System;

public static class MenuModeUtils
{
    /// <summary>
    /// Count and FromString assume MenuMode values run 0..N-1 in declaration order.
    /// </summary>
    public static readonly int Count = Enum.GetValues(typeof(MenuMode)).Length;
    static readonly string[] menuModeNames = Enum.GetNames(typeof(MenuMode));

    public static MenuMode FromString(string name)
    {
        for (int i = 0; i < menuModeNames.Length; ++i)
            if (String.Equals(menuModeNames[i], name, StringComparison.OrdinalIgnoreCase))
                return (MenuMode)i;

        // Null, empty or unknown names all map to None.
        return MenuMode.None;
    }
}
