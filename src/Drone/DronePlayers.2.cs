/*
 * Adapts the game's StartOfRound roster to IPlayerDirectory. A client id maps through
 * ClientPlayerList to a slot in allPlayerScripts, and the controller in that slot must hold the
 * same actual client id. Connected means controlled or dead, and alive means controlled and not
 * dead. Dead players are therefore listed but are not returned by TryGetLivingPlayer. Names pass
 * through the command registry's sanitizer, with a fallback.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GameNetcodeStuff;
using LCDrone.Core.Commands;
using LCDrone.Core.Navigation;
using UnityEngine;

namespace LCDrone.Drone
{
    // Seam between the core's move validation and the game's roster
    // (StartOfRound: fixed slots, incomplete while connecting).
    internal sealed class DronePlayers : IPlayerDirectory
    {
        internal static readonly DronePlayers Instance = new DronePlayers();

        /// <summary>
        /// Private, so Instance is the only object of this type.
        /// </summary>
        private DronePlayers()
        {
        }

        public IReadOnlyList<PlayerInfo> GetPlayers()
        {
            // When the round or its roster is missing, the result is an empty list, never null.
            var result = new List<PlayerInfo>();
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return result;

            // Every connected player, dead or alive.
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                // Skips slots that are neither controlled nor dead.
                if (!IsConnected(player)) continue;

                // Takes the id from actualClientId and the slot from playerClientId; the fallback
                // name uses playerClientId.
                result.Add(new PlayerInfo(
                    player.actualClientId,
                    GetName(player, player.playerClientId),
                    IsAlive(player),
                    player.playerClientId));
            }
            return result;
        }

        public bool TryGetPlayer(ulong clientId, out PlayerInfo player)
        {
            PlayerControllerB controller = GetPlayer(clientId);
            if (IsConnected(controller))
            {
                // GetPlayer has already checked that clientId equals the controller's
                // actualClientId, so this matches the entry GetPlayers builds.
                player = new PlayerInfo(clientId, GetName(controller, controller.playerClientId), IsAlive(controller), controller.playerClientId);
                return true;
            }
            player = default;
            return false;
        }

        internal static bool TryGetLivingPlayer(
            ulong clientId,
            [NotNullWhen(true)] out PlayerControllerB? player)
        {
            player = GetPlayer(clientId);
            // A connected but dead player fails here, and the out value is set back to null.
            if (IsAlive(player)) return true;
            player = null;
            return false;
        }

        internal static PlayerControllerB? GetPlayer(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            // Any missing roster part, unknown id or out-of-range slot yields null instead of
            // throwing.
            if (round == null ||
                round.ClientPlayerList == null ||
                round.allPlayerScripts == null ||
                !round.ClientPlayerList.TryGetValue(clientId, out int slot) ||
                slot < 0 || slot >= round.allPlayerScripts.Length) return null;

            PlayerControllerB player = round.allPlayerScripts[slot];
            // A slot whose controller now holds a different client id also yields null.
            if (player == null || player.actualClientId != clientId) return null;
            return player;
        }

        // The sanitized user name, or "Player <id>" when there is none.
        internal static string GetName(PlayerControllerB? player, ulong clientId)
        {
            string name = player != null ? DroneCommandRegistry.Sanitize(player.playerUsername).Trim() : "";
            // For example, a name that is blank after sanitizing and trimming, on client id 2,
            // becomes "Player 2".
            return name.Length > 0 ? name : $"Player {clientId}";
        }

        private static bool IsAlive([NotNullWhen(true)] PlayerControllerB? player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        private static bool IsConnected([NotNullWhen(true)] PlayerControllerB? player)
        {
            return player != null && (player.isPlayerControlled || player.isPlayerDead);
        }
    }
}
