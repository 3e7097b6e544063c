/*
 * Tracks which kind of monster is currently looking for threats, answers per drone whether that
 * kind may treat it as one, and removes the drone from monsters that already hold it. BeginScan
 * swaps in an observer and hands back the old one, which the matching EndScan restores, so scans
 * can nest as long as every BeginScan is paired with an EndScan. Forget and ReleaseIfNotAllowed
 * both go through the private ForgetIn overloads. These clear the drone from the monster's threat
 * fields and send an owned attacker back to state 0.
 */
using System;
using GameNetcodeStuff;

namespace LCDrone.Drone;

// Which monsters may see the drone as a threat follows the drone's own
// flags; Forget takes the drone off whatever each monster is watching or
// attacking.
internal static class DroneThreat
{
    internal const ThreatType Type = (ThreatType)86;

    internal const int ThreatLevel = 2;

    // Which kind of monster is currently scanning for threats, so that
    // IsVisible can answer with the matching flag of the drone.
    internal enum Watcher : byte
    {
        None,

        BaboonHawk,

        Sapsucker,

        OldBird,
    }

    /// <summary>
    /// Shared static state: one value for the whole process, None until a scan begins, and read by
    /// IsVisible.
    /// </summary>
    internal static Watcher Observer { get; private set; }

    /// <summary>
    /// Returns the observer it replaced. For example, with Observer at None, BeginScan(OldBird)
    /// returns None, and EndScan(None) afterwards puts None back.
    /// </summary>
    internal static Watcher BeginScan(Watcher watcher)
    {
        Watcher previous = Observer;
        Observer = watcher;
        return previous;
    }

    internal static void EndScan(Watcher previous)
    {
        Observer = previous;
    }

    // Lets an owned mech in its attack state drop the drone as its target
    // when Old Birds are not allowed to attack it.
    internal static void ReleaseIfNotAllowed(RadMechAI mech)
    {
        // Returns early unless this client owns the mech, the mech is in state 1, its target's
        // script is a drone and that drone has Old Bird attacks turned off. A null targetedThreat
        // also fails the pattern, so it returns as well.
        if (!mech.IsOwner || mech.currentBehaviourStateIndex != 1 ||
            mech.targetedThreat?.threatScript is not DroneController || ((DroneController)mech.targetedThreat.threatScript).OldBirdAttacksDrone) return;
        DroneController target = (DroneController)mech.targetedThreat.threatScript;
        ForgetIn(mech, target);
    }

    // Whether the drone can be seen as a threat by the current observer:
    // never while it is disabled, on the ship, docked or inside.
    internal static bool IsVisible(DroneController drone)
    {
        // Unity's overloaded == also makes a destroyed drone count as null here.
        if (drone == null || !drone.isActiveAndEnabled || !drone.IsSpawned ||
            drone.IsDisabled || drone.OnShip || drone.IsDocked || drone.IsInside) return false;

        // With no observer set, the drone is visible if any of its three flags is on. For example,
        // if only SapsuckerAttacksDrone is true, the answer is true for None but false for
        // BaboonHawk.
        return Observer switch
        {
            Watcher.BaboonHawk => drone.BaboonHawkAttacksDrone,
            Watcher.Sapsucker => drone.SapsuckerAttacksDrone,
            Watcher.OldBird => drone.OldBirdAttacksDrone,
            _ => drone.BaboonHawkAttacksDrone || drone.SapsuckerAttacksDrone ||
                 drone.OldBirdAttacksDrone,
        };
    }

    // Makes every spawned baboon hawk, sapsucker and old bird stop
    // watching or targeting the drone.
    internal static void Forget(DroneController drone)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return;

        foreach (EnemyAI enemy in rm.SpawnedEnemies)
        {
            // Each enemy gets its own try, so a failing enemy is logged and the loop moves on. A
            // null entry matches no case and is skipped.
            try
            {
                switch (enemy)
                {
                    case BaboonBirdAI baboon:
                        ForgetIn(baboon, drone);
                        break;
                    case GiantKiwiAI kiwi:
                        ForgetIn(kiwi, drone);
                        break;
                    case RadMechAI mech:
                        ForgetIn(mech, drone);
                        break;
                }
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning(
                    $"[Drone {drone.DroneId}] Couldn't clear the drone from {enemy?.GetType().Name}: {error.Message}");
            }
        }
    }

    private static void ForgetIn(BaboonBirdAI baboon, DroneController drone)
    {
        baboon.threats.Remove(drone.transform);

        // Focus is cleared only when it points at this drone, so a focus on any other threat stays
        // in place.
        if (baboon.focusedThreat != null && ReferenceEquals(baboon.focusedThreat.threatScript, drone))
        {
            baboon.focusedThreat = null;
            baboon.focusingOnThreat = false;
        }

        if (baboon.focusedThreatTransform == drone.transform)
        {
            baboon.focusedThreatTransform = null;
        }
    }

    private static void ForgetIn(GiantKiwiAI kiwi, DroneController drone)
    {
        // Whether the kiwi was attacking is read before the field is cleared, because the state
        // reset below depends on it.
        bool attacking = ReferenceEquals(kiwi.attackingThreat, drone);
        if (attacking) kiwi.attackingThreat = null;

        if (ReferenceEquals(kiwi.watchingThreat, drone)) kiwi.watchingThreat = null;

        if (ReferenceEquals(kiwi.seenThreat, drone)) kiwi.seenThreat = null;

        // A sapsucker that was attacking the drone goes back to its idle
        // state.
        if (attacking && kiwi.IsOwner && kiwi.currentBehaviourStateIndex == 2)
        {
            kiwi.SwitchToBehaviourState(0);
        }
    }

    private static void ForgetIn(RadMechAI mech, DroneController drone)
    {
        // Targeting is checked before threatScript is nulled. Afterwards the same test would be
        // false, and the state switch below would never run.
        bool targeted = mech.targetedThreat != null && ReferenceEquals(mech.targetedThreat.threatScript, drone);
        if (targeted)
        {
            mech.targetedThreat.threatScript = null;
        }

        if (mech.focusedThreatTransform == drone.transform)
        {
            mech.focusedThreatTransform = null;
        }

        if (mech.targetedThreatCollider != null && mech.targetedThreatCollider.transform == drone.transform)
        {
            mech.targetedThreatCollider = null;
        }

        // A mech that was attacking the drone goes back to roaming.
        if (targeted && mech.IsOwner && mech.currentBehaviourStateIndex == 1)
        {
            mech.SwitchToBehaviourState(0);
        }
    }
}
