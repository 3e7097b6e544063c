using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core.Commands;

/// <summary>One command a drone understands.</summary>
public sealed class DroneCommand
{
    /// <summary>
    /// Never null, since the constructor throws without it.
    /// </summary>
    private readonly Func<IDroneContext, string[], CommandResult> execute;

    /// <summary>
    /// Every way this command can be typed: its primary keyword first, then any alias.  A typed line must match
    /// one of these as its first, one or more, words.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; }

    /// <summary>The primary keyword, e.g. "go to room".</summary>
    public string Name => Keywords[0];

    /// <summary>The commands that also start this one, e.g. "goto room" for "go to room".</summary>
    public IEnumerable<string> Aliases => Keywords.Skip(1);

    /// <summary>What arguments it takes, e.g. "&lt;n&gt;".  Null when it takes none.</summary>
    public string Usage { get; }

    /// <summary>What it does, one short line for <c>help</c>.</summary>
    public string Help { get; }

    /// <summary>What kind of change it asks for.</summary>
    public DroneCommandKind Kind { get; }

    /// <summary>Marks it as a debug command.</summary>
    public bool DebugOnly { get; }

    /// <summary>Still answerable while another player holds the drone, e.g. <c>status</c>.</summary>
    public bool ReadOnly { get; }

    /// <summary>
    /// What to show for this command in the help screen, as it appears next to others — short enough to fit
    /// the screen.  Null when it has none.
    /// </summary>
    public string? HelpLine { get; }

    /// <summary>The keywords, each as its words, lower cased.</summary>
    internal string[][] KeywordTokens { get; }

    /// <summary>
    /// Describes a command.
    /// </summary>
    /// <param name="keyword">How the command is typed, e.g. "go to room".</param>
    /// <param name="help">What the command does, a single line.</param>
    /// <param name="execute">Does it, given whatever lets the command act on the drone.</param>
    /// <param name="usage">What arguments it takes, e.g. "&lt;n&gt;".  Null when it takes none.</param>
    /// <param name="debugOnly">Marks it as a debug command.</param>
    /// <param name="aliases">Other ways to type this same command, e.g. "goto" for "go to".  Null when there are none.</param>
    /// <param name="kind">Whether it starts a behavior, stops it, or answers instantly.</param>
    /// <param name="readOnly">
    /// Whether it changes nothing at all: <c>true</c> only for an answer with no side effects.  "Stop" is
    /// <c>false</c>, since it ends another player's task.
    /// </param>
    /// <param name="helpLine">
    /// What to show for this command in the help screen next to others.  Null to leave it off.
    /// </param>
    public DroneCommand(string keyword, string help,
        Func<IDroneContext, string[], CommandResult> execute,
        string? usage = null, bool debugOnly = false, string[]? aliases = null,
        DroneCommandKind kind = DroneCommandKind.Behavior, bool readOnly = false,
        string? helpLine = null)
    {
        // Only execute is checked. help, usage and helpLine are kept as given.
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        Help = help;
        Kind = kind;
        Usage = usage;
        DebugOnly = debugOnly;
        ReadOnly = readOnly;
        HelpLine = helpLine;

        // The primary keyword goes first, which is what makes Name equal to Keywords[0].
        var all = new List<string> { keyword };
        if (aliases != null) all.AddRange(aliases);

        // An empty or all-whitespace keyword or alias throws here, before the command can be
        // registered.
        KeywordTokens = all.Select(TokenizeKeyword).ToArray();

        var keywords = new List<string>();
        // Keywords hold the rejoined lower-case words, e.g. "Go  To Room" becomes "go to room", so
        // Find can compare them exactly.
        keywords.AddRange(KeywordTokens.Select(tokens => string.Join(" ", tokens)));
        Keywords = new System.Collections.ObjectModel.ReadOnlyCollection<string>(keywords);
    }

    /// <summary>How to type it, keyword and any usage, e.g. "go to room &lt;n&gt;".</summary>
    public string Syntax => Usage is null ? Name : $"{Name} {Usage}";

    /// <summary>Runs the command.</summary>
    public CommandResult Execute(IDroneContext context, string[] args) => execute(context, args);

    /// <summary>
    /// Splits on whitespace and lower cases, the same way DroneCommandRegistry.Find normalizes a
    /// keyword it looks up.
    /// </summary>
    private static string[] TokenizeKeyword(string keyword)
    {
        var tokens = DroneCommandRegistry.Tokenize(keyword ?? "").Select(t => t.ToLowerInvariant()).ToArray();
        if (tokens.Length == 0)
            throw new ArgumentException("A drone command keyword can't be empty.", nameof(keyword));
        return tokens;
    }

    /// <summary>The primary name, e.g. "go to room".</summary>
    public override string ToString() => Name;
}
