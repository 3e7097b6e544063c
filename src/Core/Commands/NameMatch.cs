using System;
using System.Collections.Generic;

namespace LCDrone.Core.Commands;

/// <summary>Matches a typed name to a player's: words only, case blind.</summary>
public static class NameMatch
{
    /// <summary>
    /// The fewest lead characters a name may be taken by on its own.
    /// </summary>
    /// <remarks>
    /// When no name matches as typed, the typed name is shortened letter by letter from the end, and the first
    /// name that begins with what's left is taken, down to this many characters.
    /// </remarks>
    public const int MinPrefixLength = 3;

    /// <summary>Where a typed name belongs in <paramref name="names"/>, exact match first, else by prefix, or
    /// -1.</summary>
    /// <remarks>
    /// Exact matching runs over the whole list first, so a name that is also the start of another player's
    /// always resolves to itself when typed whole.
    /// </remarks>
    public static int Find(IReadOnlyList<string> names, string typed)
    {
        if (names == null) return -1;

        // A blank typed name matches nothing, not even a name that is itself blank.
        string normalizedText = Normalize(typed);
        if (normalizedText.Length == 0) return -1;

        int exact = FindExact(names, normalizedText);
        return exact >= 0 ? exact : FindByPrefix(names, normalizedText, MinPrefixLength);
    }

    /// <summary>Lower cases and single spaces them, e.g. " Abc 7 " -> "abc 7", so the same name survives how it
    /// was typed.</summary>
    public static string Normalize(string? text) => string.Join(" ", DroneCommandRegistry.Tokenize(text ?? "")).ToLowerInvariant();

    /// <summary>
    /// The first normalized entry identical to <paramref name="normalizedText"/>, or -1.
    /// </summary>
    internal static int FindExact(IReadOnlyList<string> names, string normalizedText)
    {
        for (int i = 0; i < names.Count; i++)
        {
            var name = names[i];
            // Null entries are skipped. Each name is normalized on every call, so spacing and case
            // in stored names don't matter.
            if (name != null && Normalize(name) == normalizedText) return i;
        }

        return -1;
    }

    /// <summary>
    /// Tries the longest lead first, down to <paramref name="minLength"/> characters: the first entry that
    /// begins with it.
    /// </summary>
    internal static int FindByPrefix(IReadOnlyList<string> names, string normalizedText, int minLength)
    {
        // With names ["Alexander", "Alice"], "alex" gives Alexander, and "alicia" tries "alicia",
        // "alici", then "alic" to give Alice. "alz" stops at three letters and gives -1. "al" is
        // shorter than three, so the loop never runs.
        for (int length = normalizedText.Length; length >= minLength; length--)
        {
            string lead = normalizedText[..length];

            for (int i = 0; i < names.Count; i++)
            {
                var name = names[i];
                // Among names sharing a lead, list order decides: "ali" with ["Alina", "Alice"]
                // gives Alina.
                if (name != null && Normalize(name).StartsWith(lead, StringComparison.Ordinal))
                    return i;
            }
        }

        return -1;
    }
}
