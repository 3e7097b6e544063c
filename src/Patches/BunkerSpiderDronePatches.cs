/*
 * Lets a bunker spider chase a drone, on the server owner only, by keeping one chase entry per
 * spider in a dictionary. A chase starts in the patrol AI interval when the spider sees a drone or
 * notices one near its wall, or in the web trigger when a drone flies into its web. While a chase
 * exists, the interval prefix replaces patrolling with moving to the drone. The Update postfix
 * sets the chase speed and runs the give-up timer, and a give-up puts drones on a cooldown for
 * that spider. Touch contacts go to the chased drone, and destroyed spiders lose their entries.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// Owner-side bunker spider AI: the spider chases a drone that it sees while patrolling, that comes close to it
// while it waits on its wall, or that flies into one of its webs.
[HarmonyPatch(typeof(SandSpiderAI))]
static class BunkerSpiderDronePatches
{
    /// <summary>
    /// Also the second territory radius in CanStartChase, measured from the spider's mesh rather
    /// than its home node.
    /// </summary>
    const float PatrolSightRange = 15;
    /// <summary>
    /// Passed as the width argument of CheckLineOfSightForPosition.
    /// </summary>
    const float PatrolSightWidth = 80; // degrees, total
    const float WallNoticeRange = 5;
    /// <summary>
    /// Seconds the drone may stay continuously out of reach; the timer goes back to this full value
    /// whenever the drone is in reach again.
    /// </summary>
    const float ChaseTime = 12.5f;

    // The chase the spider is currently on, if any. Forgetting resumes its normal patrol behavior.
    // The timer runs down while the drone is out of reach; the chase is given up when it runs out.
    sealed class Chase
    {
        public DroneController Drone;
        public float Timer = ChaseTime;
    }

    /// <summary>
    /// At most one chase per spider; Forget and OnDestroyPostfix remove entries, and StartChase
    /// replaces an existing one.
    /// </summary>
    static readonly Dictionary<SandSpiderAI, Chase> chases = [];
    /// <summary>
    /// Absolute Time.time values; an expired entry is removed lazily in CanStartChase.
    /// </summary>
    static readonly Dictionary<SandSpiderAI, float> ignoreDronesUntil = [];

    /// <summary>
    /// A chase entry alone is not enough: a spider on its wall or stunned reports false even while
    /// the entry exists.
    /// </summary>
    internal static bool IsChasing(SandSpiderAI spider, DroneController drone) =>
        chases.TryGetValue(spider, out var chase) && chase.Drone == drone && !spider.onWall && spider.stunNormalizedTimer <= 0;

    // Patrolling (behavior 0): the spider targets a visible drone and moves straight to it instead of running the
    // vanilla patrol logic.
    [HarmonyPatch(nameof(SandSpiderAI.DoAIInterval)), HarmonyPrefix]
    static bool DoAIIntervalPrefix(SandSpiderAI __instance)
    {
        // A spider that has a player target, is spooling a body, is dead or isn't the server owner
        // drops any drone chase and runs its normal AI.
        if (!CanReact(__instance))
        {
            Forget(__instance);
            return true;
        }
        // Without a chase, look for a drone; StartChase stores the entry, which is then read back
        // so the code below treats both cases alike.
        if (!chases.TryGetValue(__instance, out var chase))
        {
            var drone = FindDroneToChase(__instance);
            if (drone == null)
                return true;
            StartChase(__instance, drone, "saw it");
            chase = chases[__instance];
        }
        // A chase only lives in patrolling state 0 and only while the drone still qualifies.
        if (__instance.currentBehaviourStateIndex != 0 || !IsEligible(chase.Drone))
        {
            Forget(__instance);
            return true;
        }
        // Stops the vanilla patrol search so it doesn't set its own destinations against the
        // drone's.
        if (__instance.patrolHomeBase.inProgress)
            __instance.StopSearch(__instance.patrolHomeBase);
        __instance.movingTowardsTargetPlayer = false;
        __instance.lookingForWallPosition = false;
        __instance.SetDestinationToPosition(chase.Drone.transform.position);
        DroneEnemyChase.ApplyBaseMovementAndSync(__instance);
        // The spider computes its own path when it navigates by mesh toward a position, so the new
        // destination also has to go through that calculation.
        if (__instance.navigateMeshTowardsPosition)
            __instance.CalculateSpiderPathToPosition();
        return false; // skip the vanilla patrolling logic
    }

    // Re-applies the chase speed after the vanilla Update and runs down the chase timer while the drone is out of reach.
    [HarmonyPatch(nameof(SandSpiderAI.Update)), HarmonyPostfix]
    static void UpdatePostfix(SandSpiderAI __instance)
    {
        if (!chases.TryGetValue(__instance, out var chase))
            return;
        if (!CanReact(__instance) || __instance.currentBehaviourStateIndex != 0 || !IsEligible(chase.Drone))
        {
            Forget(__instance);
            return;
        }
        // Runs every frame after vanilla Update; a stunned spider is held at speed 0 instead of
        // the chase speed.
        var speed = __instance.stunNormalizedTimer > 0 ? 0 : ChaseSpeed;
        __instance.agent.speed = speed;
        __instance.spiderSpeed = speed;
        __instance.timeSincePlacingWebTrap = 0; // no web placing while chasing
        var dronePosition = chase.Drone.transform.position;
        // Out of reach needs both conditions. Example: a drone 20 m from the home node and 3 m
        // from the spider is in reach and resets the timer; at 20 m and 8 m the timer runs down.
        var clippedByRange = Vector3.Distance(dronePosition, __instance.homeNode.position) > TerritoryRange
            && Vector3.Distance(dronePosition, __instance.transform.position) > CloseRange;
        if (!clippedByRange)
        {
            chase.Timer = ChaseTime;
            return;
        }
        // Frame time, so the give-up comes after about 12.5 s of continuous out-of-reach frames.
        chase.Timer -= Time.deltaTime;
        if (chase.Timer <= 0)
        {
            // Giving up also blocks new chases from sight or webs for GiveUpCooldown seconds.
            Forget(__instance);
            // Don't start the chase again at once.
            ignoreDronesUntil[__instance] = Time.time + GiveUpCooldown;
        }
    }

    // The drone counts as out of reach while it is this far from the spider's home node and not close to the spider.
    const float TerritoryRange = 12;
    const float CloseRange = 5;
    const float ChaseSpeed = 4.4f;
    // How long drones are ignored after giving up on one.
    const float GiveUpCooldown = 20;

    // A drone flying into a web starts a chase.
    [HarmonyPatch(typeof(SandSpiderWebTrap), nameof(SandSpiderWebTrap.OnTriggerStay)), HarmonyPostfix]
    static void WebTriggerStayPostfix(SandSpiderWebTrap __instance, Collider other)
    {
        // A spider already chasing keeps its current drone instead of switching to the one in the
        // web.
        var spider = __instance.mainScript;
        if (spider == null || other == null || chases.ContainsKey(spider) || !CanReact(spider))
            return;
        // Searching the parents lets any child collider of the drone count.
        var drone = other.GetComponentInParent<DroneController>();
        if (drone == null)
            return;
        if (!IsEligible(drone))
            return;
        // Also applies the give-up cooldown, so a drone in a web during the cooldown is ignored.
        if (!CanStartChase(spider, drone.transform.position))
            return;
        StartChase(spider, drone, $"it flew into web {__instance.trapID}");
    }

    // A chasing spider touching its drone reports the contact to the drone.
    [HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay)), HarmonyPostfix]
    static void CollisionPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        // Only the chased drone gets a contact, and a stunned spider reports none.
        if (__instance.mainScript is not SandSpiderAI spider || other == null || spider.stunNormalizedTimer > 0 || !chases.TryGetValue(spider, out var chase))
            return;
        var drone = other.GetComponentInParent<DroneController>();
        if (drone != null && drone == chase.Drone)
            drone.ReportEnemyContact(spider, DroneContact.BunkerSpider);
    }

    // Makes sure that no chase lingers on a destroyed spider.
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy)), HarmonyPostfix]
    static void OnDestroyPostfix(EnemyAI __instance)
    {
        // Both maps are keyed by the spider instance, so both entries are removed.
        if (__instance is SandSpiderAI spider)
        {
            chases.Remove(spider);
            ignoreDronesUntil.Remove(spider);
        }
    }

    // A registered drone the spider may start chasing in its current behavior, if any: while patrolling (0) one in
    // its view, while waiting on its wall (1) one within a few metres in clear line.
    static DroneController FindDroneToChase(SandSpiderAI spider)
    {
        // Behavior 2 and any other state find no drone.
        switch (spider.currentBehaviourStateIndex)
        {
            case 0:
                // Returns the first drone in registry order that passes every check, not the
                // nearest one.
                foreach (var drone in DroneRegistry.Snapshot)
                    if (IsEligible(drone) && CanStartChase(spider, drone.transform.position)
                        && Vector3.Distance(drone.transform.position, spider.transform.position) < PatrolSightRange
                        && spider.CheckLineOfSightForPosition(drone.transform.position, PatrolSightWidth, 15, 2f))
                        return drone;
                break;
            case 1:
                // Only a spider that has reached its wall and holds no body watches for drones
                // there.
                if (spider.reachedWallPosition && spider.currentlyHeldBody == null)
                {
                    var round = StartOfRound.Instance;
                    foreach (var drone in DroneRegistry.Snapshot)
                        if (IsEligible(drone)
                            && Vector3.Distance(drone.transform.position, spider.meshContainer.position) < WallNoticeRange
                            && CanStartChase(spider, drone.transform.position)
                            && !Physics.Linecast(spider.meshContainer.position, drone.transform.position, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                            return drone;
                }
                break;
        }
        return null;
    }

    static bool CanStartChase(SandSpiderAI spider, Vector3 position)
    {
        // Drones are ignored for a while after giving up on one, even at close range.
        if (ignoreDronesUntil.TryGetValue(spider, out var until))
        {
            // Still cooling down: no drone is accepted, whatever its distance.
            if (Time.time < until)
                return false;
            ignoreDronesUntil.Remove(spider);
        }
        // Territory check. Example: a drone 30 m from the home node but 10 m from the spider
        // passes through the second distance; at 30 m and 20 m it fails.
        return spider.currentBehaviourStateIndex != 2
            && (spider.currentBehaviourStateIndex != 1 || spider.currentlyHeldBody == null)
            && !spider.PathIsIntersectedByLineOfSight(position, false, false, false)
            && (Vector3.Distance(position, spider.homeNode.position) < 25
                || Vector3.Distance(position, spider.meshContainer.position) < PatrolSightRange);
    }

    static void StartChase(SandSpiderAI spider, DroneController drone, string reason)
    {
        // A new entry starts with the full ChaseTime.
        chases[spider] = new() { Drone = drone };
        // Clearing the player target keeps CanReact true on the next interval, since CanReact
        // refuses any spider with a target player.
        spider.targetPlayer = null;
        spider.watchFromDistance = false;
        spider.overrideSpiderLookRotation = false;
        spider.lookingForWallPosition = false;
        spider.reachedWallPosition = false;
        // Only leaves the wall or other states; a patrolling spider is left in state 0.
        if (spider.currentBehaviourStateIndex != 0)
            spider.SwitchToBehaviourState(0); // back to patrolling, with the drone as the target from the next AI interval
    }

    /// <summary>
    /// Dead spiders, non-owners, spiders with a player target and spiders spooling a body never
    /// react to drones.
    /// </summary>
    static bool CanReact(SandSpiderAI spider) =>
        spider.IsServer && spider.IsOwner && !spider.isEnemyDead && spider.targetPlayer == null && !spider.spoolingPlayerBody;

    static bool IsEligible(DroneController drone) =>
        DroneEnemyChase.IsActiveInside(drone) && drone.BunkerSpiderAttacksDrone;

    static void Forget(SandSpiderAI spider) => chases.Remove(spider);

    // Why the spider's AI doesn't react to this drone right now, following the checks above.
    static string WhyNot(SandSpiderAI spider, DroneController drone)
    {
        // Checks come in the order of IsEligible, CanReact and CanStartChase, so the first failing
        // check is the one reported.
        if (!drone.BunkerSpiderAttacksDrone)
            return "BunkerSpiderAttacksDrone is off on the host";
        if (!DroneEnemyChase.IsActiveInside(drone))
            return $"the drone isn't active inside (inside: {drone.IsInside}, disabled: {drone.IsDisabled}, on ship: {drone.OnShip})";
        if (!CanReact(spider))
            return $"the spider is busy (server owner: {spider.IsServer && spider.IsOwner}, target player: {spider.targetPlayer != null}, "
                + $"spooling a body: {spider.spoolingPlayerBody})";
        // The same cooldown test as CanStartChase, but this one doesn't remove an expired entry.
        if (ignoreDronesUntil.TryGetValue(spider, out var until) && Time.time < until)
            return $"it gave up on a drone and ignores drones for {until - Time.time:F0} s more";
        if (spider.currentBehaviourStateIndex == 2 || (spider.currentBehaviourStateIndex == 1 && spider.currentlyHeldBody != null))
            return "its state doesn't allow a chase";
        var position = drone.transform.position;
        if (spider.PathIsIntersectedByLineOfSight(position, false, false, false))
            return "no path to the drone";
        // The negated territory test of CanStartChase, with the same 25 m and PatrolSightRange
        // radii.
        if (Vector3.Distance(position, spider.homeNode.position) >= 25
            && Vector3.Distance(position, spider.meshContainer.position) >= PatrolSightRange)
            return "the drone is outside its territory";
        // In state 1 the remaining reason is the wall-wait condition from FindDroneToChase.
        if (spider.currentBehaviourStateIndex == 1)
            return spider.reachedWallPosition
                ? $"it waits on its wall and the drone isn't within {WallNoticeRange} m in clear view"
                : "it is still climbing to its wall";
        // Falls back to the patrol sight test, the only check left in state 0.
        return $"it doesn't see the drone ({PatrolSightWidth} degree view, {PatrolSightRange} m)";
    }
}
