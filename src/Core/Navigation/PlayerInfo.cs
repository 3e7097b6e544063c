/*
 * Plain value for a connected player with usable defaults: a null name becomes an empty string,
 * and PlayerClientId falls back to the connection id.
 */
namespace LCDrone.Core.Navigation;

/// <summary>A connected player, kept free of the Unity types the network objects wrap.</summary>
public readonly struct PlayerInfo
{
    /// <summary>The connection id.</summary>
    public ulong ClientId { get; }

    /// <summary>The player's client id, the connection id unless given otherwise.</summary>
    public ulong PlayerClientId { get; }
    public string Name { get; }

    /// <summary>False while the player is dead.</summary>
    public bool IsAlive { get; }

    public PlayerInfo(ulong clientId, string name, bool isAlive = true, ulong? playerClientId = null)
    {
        ClientId = clientId;
        PlayerClientId = playerClientId ?? clientId;
        Name = name ?? "";
        IsAlive = isAlive;
    }

    /// <summary>
    /// Prints the name and connection id, adding ", dead" only when IsAlive is false.
    /// </summary>
    public override string ToString() => $"{Name} ({ClientId}{(IsAlive ? "" : ", dead")})";
}
