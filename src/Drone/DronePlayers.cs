/*
 * Answers player lookups for drone commands from StartOfRound's live player arrays. GetPlayer
 * turns a client id into a controller through ClientPlayerList and confirms that the controller's
 * actualClientId matches. The public members build PlayerInfo values from that result and name
 * each player through GetName. A player counts as connected when controlled or dead, and as alive
 * only when controlled and not dead.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GameNetcodeStuff;
using LCDrone.Core.Commands;
using LCDrone.Core.Navigation;

namespace LCDrone.Drone;

/// <summary>
/// The current round's players, looked up by client id.
///
/// StartOfRound.ClientPlayerList changes across rounds, so it is only ever read live.
/// </summary>
internal sealed class DronePlayers : IPlayerDirectory
{
    /// <summary>
    /// This is the only instance; the private constructor prevents others.
    /// </summary>
    internal static readonly DronePlayers Instance = new();

    private DronePlayers()
    {
    }

    public IReadOnlyList<PlayerInfo> GetPlayers()
    {
        var players = new List<PlayerInfo>();
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return players;

        // Slots that are neither controlled nor dead are skipped, so empty entries in
        // allPlayerScripts never appear.
        foreach (var player in round.allPlayerScripts)
            if (IsConnected(player))
                players.Add(new PlayerInfo(player.actualClientId, GetName(player, player.playerClientId), IsAlive(player), player.playerClientId));
        return players;
    }

    public bool TryGetPlayer(ulong clientId, out PlayerInfo player)
    {
        var found = GetPlayer(clientId);
        if (IsConnected(found))
        {
            player = new PlayerInfo(clientId, GetName(found, found.playerClientId), IsAlive(found), found.playerClientId);
            return true;
        }

        player = default;
        return false;
    }

    internal static bool TryGetLivingPlayer(ulong clientId, [NotNullWhen(true)] out PlayerControllerB player)
    {
        player = GetPlayer(clientId);
        // A player who is dead but still connected fails here. TryGetPlayer still returns such a
        // player.
        if (!IsAlive(player))
        {
            player = null;
            return false;
        }
        return true;
    }

    internal static PlayerControllerB GetPlayer(ulong clientId)
    {
        // Not allPlayerScripts[(int)clientId], the client id and the array index are not
        // interchangeable.
        var round = StartOfRound.Instance;
        if (round != null && round.ClientPlayerList != null && round.allPlayerScripts != null
            && round.ClientPlayerList.TryGetValue(clientId, out var playerIndex)
            && playerIndex >= 0 && playerIndex < round.allPlayerScripts.Length)
        {
            var controller = round.allPlayerScripts[playerIndex];
            // An index can point at a controller now held by another client. The id check then
            // returns null rather than the wrong player.
            return controller != null && controller.actualClientId == clientId ? controller : null;
        }
        return null;
    }

    internal static string GetName(PlayerControllerB player, ulong clientId)
    {
        var name = player != null ? DroneCommandRegistry.Sanitize(player.playerUsername).Trim() : "";
        // When the sanitised, trimmed username is empty, the name falls back to the id passed in;
        // for example, 2 gives "Player 2".
        return name.Length > 0 ? name : $"Player {clientId}";
    }

    private static bool IsAlive([NotNullWhen(true)] PlayerControllerB player)
        => player != null && player.isPlayerControlled && !player.isPlayerDead;

    private static bool IsConnected([NotNullWhen(true)] PlayerControllerB player)
        => player != null && (player.isPlayerControlled || player.isPlayerDead);
}
