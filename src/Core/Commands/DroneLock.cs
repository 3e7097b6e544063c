using System;
using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Commands;

/// <summary>
/// A drone's lock: who, if anyone, is controlling it right now.  A drone with no holder accepts any command
/// from anyone; once a player takes one, only that player's commands are answered, until they release it or
/// the lock is cleared, at which point anyone's can again.
/// </summary>
public sealed class DroneLock : ICommandBlocker
{
    /// <summary>
    /// Used only in the text of messages.
    /// </summary>
    private readonly int droneId;

    /// <summary>Whether anyone is controlling this drone right now.</summary>
    public bool IsLocked { get; private set; }

    /// <summary>Who's controlling it now, or <c>0</c> when nobody is.</summary>
    public ulong HolderId { get; private set; }

    /// <summary>The controlling player's username, or "" when nobody is.</summary>
    public string HolderName { get; private set; } = "";

    /// <summary>Raised when this drone's lock changes.</summary>
    public event Action? Changed;

    /// <summary>A lock for the drone with this id, used only where a drone is named (e.g. "Drone 12").</summary>
    public DroneLock(int droneId)
    {
        this.droneId = droneId;
    }

    /// <inheritdoc/>
    public bool IsHeldBy(ulong clientId) => IsLocked && HolderId == clientId;

    /// <summary>Claims the lock for <paramref name="sender"/>.  They already holding it still succeeds, so a
    /// command the holder sends again isn't wrongly refused.</summary>
    public LockResult TryTake(CommandSender sender)
    {
        // A repeat take by the holder refreshes a changed username, and raises Changed only when
        // the name actually changed.
        if (IsHeldBy(sender.ClientId))
        {
            if (HolderName != sender.Name)
            {
                HolderName = sender.Name;
                Changed?.Invoke();
            }

            return LockResult.AlreadyHeld;
        }

        if (IsLocked)
            return LockResult.LockedByOther;

        // State is set before Changed fires, so handlers see the new holder.
        IsLocked = true;
        HolderId = sender.ClientId;
        HolderName = sender.Name;
        Changed?.Invoke();
        return LockResult.Taken;
    }

    /// <summary>Releases the lock, but only if <paramref name="clientId"/> is who holds it: someone else's
    /// release is simply nothing to do, not an error.</summary>
    public bool Release(ulong clientId)
    {
        // Any other id, or an unlocked drone, returns false with nothing changed.
        if (!IsHeldBy(clientId)) return false;
        Clear();
        return true;
    }

    /// <summary>Drops the lock unconditionally.</summary>
    public void Clear()
    {
        // When already clear, no Changed event is raised, so it fires only on a real change.
        if (!IsLocked) return;
        IsLocked = false;
        // Zero also means "nobody". IsLocked, not HolderId, tells whether the lock is held, which
        // is why IsHeldBy checks it first.
        HolderId = 0;
        HolderName = "";
        Changed?.Invoke();
    }

    /// <summary>
    /// Why <paramref name="command"/> is refused right now, or null when it isn't: someone else holds the lock
    /// and this isn't a command one can run without changing anything ("status").  "Stop" ends the holder's
    /// task too, so it must also be refused like any other command — only an answer, nothing that changes
    /// anything, is exempt.
    /// </summary>
    public string? GetBlockReason(DroneCommand command, CommandSender? sender)
    {
        // Passes when unlocked, for a read-only command, for a command with no sender, and for the
        // holder. Everything else from another player is refused.
        if (!IsLocked || command.ReadOnly || sender is null || sender.Value.ClientId == HolderId)
            return null;

        return FormatControlledBy(droneId, HolderName);
    }

    /// <summary>
    /// Whether the local player has just lost a drone they had: they had it locked, and the drone is locked
    /// now, but by someone else, rather than the drone having simply become free.
    /// </summary>
    public static bool LostToAnotherPlayer(bool localPlayerHadLock, bool isLocked, bool isLockedByLocalPlayer)
        => localPlayerHadLock && isLocked && !isLockedByLocalPlayer;

    /// <summary>The line shown when another player's command is refused: "Drone 12 is controlled by
    /// &lt;name&gt;.".</summary>
    public static string FormatControlledBy(int droneId, string holderName) =>
        $"Drone {droneId} is controlled by {holderName}.";

    /// <summary>The line shown when a lock is requested while another is held: "Drone 12 is locked by
    /// &lt;name&gt;.".</summary>
    public static string FormatLockedBy(int droneId, string holderName) =>
        $"Drone {droneId} is locked by {holderName}.";

    /// <summary>The line for taking a drone: "&lt;name&gt; took control of drone 12".</summary>
    public static string FormatTaken(int droneId, string name) => $"{name} took control of drone {droneId}";

    /// <summary>The line for releasing a drone: "&lt;name&gt; released drone 12".</summary>
    public static string FormatReleased(int droneId, string name) => $"{name} released drone {droneId}";

    /// <summary>The line for a drone giving up its player, because they died or left:
    /// "Drone 12 is free again (&lt;name&gt; died)".</summary>
    public static string FormatEnded(int droneId, string name, LockEndReason reason)
        => $"Drone {droneId} is free again ({name} {(reason == LockEndReason.Died ? "died" : "left")})";
}
