using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core.Commands;

/// <summary>A drone's commands, and how they're read off the line it's typed on.</summary>
public sealed class DroneCommandRegistry
{
    /// <summary>
    /// Kept in registration order, which is the order FormatCommandList and
    /// DroneCommandCatalog.BuiltIn report.
    /// </summary>
    private readonly List<DroneCommand> commands = [];

    /// <summary>Everything registered, in the order it was registered.</summary>
    public IReadOnlyList<DroneCommand> Commands => commands;

    /// <summary>
    /// Makes a command available.
    /// </summary>
    /// <remarks>
    /// A command whose <see cref="DroneCommand.DebugOnly"/> is set is refused and never registered.
    /// </remarks>
    /// <returns>
    /// <c>false</c>, nothing changed, when <paramref name="command"/> is debug-only, or when this exact command
    /// has already been registered, so registering twice is harmless.  A keyword that starts with a reserved
    /// word or clashes with another command's throws, since that is a programming error.
    /// </returns>
    /// <exception cref="ArgumentException">One of its keywords starts with a reserved word.</exception>
    /// <exception cref="InvalidOperationException">Another command already claims one of its words.</exception>
    public bool Register(DroneCommand command)
    {
        if (command is null) throw new ArgumentNullException(nameof(command));
        // A debug-only command is dropped quietly, returning false rather than throwing.
        if (command.DebugOnly) return false;

        // Registering the same instance again does nothing, rather than clashing with itself.
        if (commands.Contains(command)) return false;

        // Every keyword is checked, aliases too. All checks run before Add, so a throw leaves the
        // registry as it was.
        foreach (var keywordTokens in command.KeywordTokens)
        {
            if (ReservedWords.IsReserved(keywordTokens[0]))
            {
                throw new ArgumentException(
                    $"Drone command keyword '{string.Join(" ", keywordTokens)}' starts with '{keywordTokens[0]}', which the drone screen uses itself, so the command could never be typed.",
                    nameof(command));
            }
        }

        foreach (string keyword in command.Keywords)
        {
            // Find normalizes case and spacing, so "Go To Room" clashes with "go to room". It
            // looks only at commands already registered.
            var existing = Find(keyword);
            if (existing is not null)
                throw new InvalidOperationException($"Drone command keyword '{keyword}' is already used by '{existing.Name}'.");
        }

        commands.Add(command);
        return true;
    }

    /// <summary>Stops a command being available, so the drone no longer understands it.  False if it wasn't.</summary>
    public bool Unregister(DroneCommand command) => commands.Remove(command);

    /// <summary>The command names for <c>help</c>, e.g. "Commands: stop, status, go to room, go to player, go to me.".</summary>
    public string FormatCommandList()
    {
        // Lists only primary names, never aliases, e.g. "Commands: stop, status.".
        return commands.Count == 0
            ? "No commands available."
            : "Commands: " + string.Join(", ", commands.Select(c => c.Name)) + ".";
    }

    /// <summary>The command a keyword names, or null.</summary>
    public DroneCommand? Find(string keyword)
    {
        // Matches a whole keyword, not a prefix. Both sides are lower cased, so the ordinal
        // Contains is case blind in effect.
        string normalized = string.Join(" ", Tokenize(keyword)).ToLowerInvariant();
        return commands.FirstOrDefault(c => c.Keywords.Contains(normalized));
    }

    /// <summary>Reads a typed line as a keyword and any arguments.</summary>
    /// <remarks>
    /// <paramref name="args"/> gets the words after the keyword, as typed; the command itself reports any that
    /// are wrong.
    /// </remarks>
    /// <returns>True when some command's keyword is the whole input, or begins it.</returns>
    public bool TryParse(
        string input,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DroneCommand? command,
        out string[] args,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? error)
    {
        // Reset first, so every false return leaves args empty.
        command = null;
        args = Array.Empty<string>();
        error = null;

        // "r5"/"o5", with or without a leading "go to", read as "r 5"/"o 5".
        string[] tokens = NormalizeRoomOutsideShortcut(Tokenize(input ?? ""));

        // An empty, null or all-whitespace line.
        if (tokens.Length == 0)
        {
            error = "No command entered.";
            return false;
        }

        // The most specific command wins, "go to room" over "go".  Ties can't happen: Register rejects a
        // keyword that duplicates another's.
        int best = 0;
        foreach (var candidate in commands)
        {
            foreach (var keyword in candidate.KeywordTokens)
            {
                // Length counts words, so "go to room" (3) beats "go to" (2) and "go" (1).
                if (keyword.Length > best && StartsWith(tokens, keyword))
                {
                    command = candidate;
                    best = keyword.Length;
                }
            }
        }

        if (command is null)
        {
            error = $"Unknown command '{string.Join(" ", tokens)}'.";
            return false;
        }

        // Arguments keep their typed case. Only keyword matching is case blind.
        args = tokens.Skip(best).ToArray();
        return true;
    }

    /// <summary>The words of a typed line, split on runs of whitespace.  Empty when there are none.</summary>
    internal static string[] Tokenize(string input) =>
        input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Turns any control character into a plain space, so a single received line of it can no longer split it
    /// into more than one line on the drone's screen.
    /// </summary>
    public static string Sanitize(string line)
    {
        // Null gives "", and the output always has the same length as the input.
        if (string.IsNullOrEmpty(line)) return "";

        var chars = line.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // char.IsControl covers CR, LF and tab. U+2028 and U+2029 are line and paragraph
            // separators that aren't control characters but still break lines.
            if (char.IsControl(chars[i]) || chars[i] == '\u2028' || chars[i] == '\u2029')
                chars[i] = ' ';
        }

        return new string(chars);
    }

    /// <summary>
    /// Examples: "go to r5 x" becomes "r 5 x", "goto o12" becomes "o 12", "go to r 5" becomes "r
    /// 5", and "r05" becomes "r 5". "r0", "rex" and "go to" alone pass through unchanged.
    /// </summary>
    private static string[] NormalizeRoomOutsideShortcut(string[] tokens)
    {
        int skip = 0;
        if (tokens.Length >= 2
            && string.Equals(tokens[0], "go", StringComparison.OrdinalIgnoreCase)
            && string.Equals(tokens[1], "to", StringComparison.OrdinalIgnoreCase))
        {
            skip = 2;
        }
        else if (tokens.Length >= 1
            && (string.Equals(tokens[0], "go", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tokens[0], "goto", StringComparison.OrdinalIgnoreCase)))
        {
            skip = 1;
        }

        // "go" or "go to" with nothing after it.
        if (skip >= tokens.Length)
            return tokens;

        var head = tokens[skip];

        if (string.Equals(head, "r", StringComparison.OrdinalIgnoreCase)
            || string.Equals(head, "o", StringComparison.OrdinalIgnoreCase))
        {
            return skip == 0 ? tokens : tokens.Skip(skip).ToArray();
        }

        if (head.Length < 2) return tokens;
        char first = char.ToLowerInvariant(head[0]);
        // NumberStyles.None rejects "r+5" and "r-5". A number past uint.MaxValue leaves the word
        // alone.
        if ((first != 'r' && first != 'o')
            || !uint.TryParse(head.AsSpan(1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out uint digits)
            || digits == 0)
        {
            return tokens;
        }

        // Drops the skipped words and splits the head in two. "go to r5 now" has 4 words, giving 4
        // - 2 + 1 = 3.
        var normalized = new string[tokens.Length - skip + 1];
        normalized[0] = char.ToLowerInvariant(head[0]).ToString();
        normalized[1] = digits.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Array.Copy(tokens, skip + 1, normalized, 2, tokens.Length - skip - 1);
        return normalized;
    }

    private static bool StartsWith(string[] tokens, string[] keyword)
    {
        // A line shorter than the keyword can't start with it.
        if (tokens.Length < keyword.Length) return false;

        for (int i = 0; i < keyword.Length; i++)
        {
            if (!string.Equals(tokens[i], keyword[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }
}
