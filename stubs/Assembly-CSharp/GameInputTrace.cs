// A plain stand-in's record of the game's input handlers, written from the plug-in's callers.
using System.Collections.Generic;

/// <summary>How often each game input handler body ran, keyed "Type.Method", so a skipped handler shows.</summary>
public static class GameInputTrace
{
    public static readonly SortedDictionary<string, int> Calls = new SortedDictionary<string, int>();

    internal static void Count(string key)
    {
        Calls.TryGetValue(key, out int count);
        Calls[key] = count + 1;
    }
}
