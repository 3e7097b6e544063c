namespace LCDrone.Core.Commands;

/// <summary>Who typed a command.</summary>
public readonly struct CommandSender
{
    /// <summary>The player's client id.</summary>
    public ulong ClientId { get; }

    /// <summary>The player's username.</summary>
    public string Name { get; }

    /// <summary>Whether it was typed at the command station.</summary>
    internal bool FromCommandStation { get; }

    /// <summary>Identifies who sent a command.</summary>
    public CommandSender(ulong clientId, string name) : this(clientId, name, false)
    {
    }

    /// <summary>Identifies who sent a command, and where.</summary>
    internal CommandSender(ulong clientId, string name, bool fromCommandStation)
    {
        ClientId = clientId;
        // Name is never null after either constructor, though default(CommandSender) still has a
        // null Name. ToString gives e.g. "bob (372)".
        Name = name ?? "";
        FromCommandStation = fromCommandStation;
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Name} ({ClientId})";
}
