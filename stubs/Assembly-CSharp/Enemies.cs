// Stand-in for the game's own assembly (Assembly-CSharp): the enemy base class and the enemies the
// plug-in patches, with only the members the plug-in calls. An enemy's Update runs its AI interval
// every AIIntervalTime seconds, as the game's enemies do; the host stand-in calls Update each frame.
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public bool canDie = true;
    public AudioClip hitBodySFX;
}

/// <summary>What a seen threat is to an enemy: its script and where it was seen.</summary>
public class Threat
{
    public IVisibleThreat threatScript;
    public Vector3 lastSeenPosition;
}

public class EnemyAI : NetworkBehaviour
{
    public float AIIntervalTime = 0.2f;
    float updateDestinationInterval;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public GameObject[] allAINodes = Array.Empty<GameObject>();
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 prevDestination;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool isOutside;
    public bool inSpecialAnimation;
    public bool daytimeEnemyLeaving;
    public float stunNormalizedTimer;
    public int agentMask = -1;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();

    public virtual void Update()
    {
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void OnDestroy() { }

    public virtual Transform GetRadarHeadTransform() => eye != null ? eye : transform;

    /// <summary>
    /// Ignores checkForPath and always returns true; in the game a path check that finds no path
    /// returns false.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true) => search.inProgress = false;

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void SyncPositionToClients() { }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    /// <summary>
    /// Ownership never changes in this stub; the game hands the enemy to the given client.
    /// </summary>
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) { }

    /// <summary>Whether the position is within range and view width of the eye with nothing solid between.</summary>
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var from = (overrideEye ?? eye ?? transform).position;
        var offset = objectPosition - from;
        if (offset.magnitude > range) return false;
        if (offset.magnitude >= proximityAwareness && Vector3.Angle((overrideEye ?? eye ?? transform).forward, offset) > width) return false;
        return !Physics.Linecast(from, objectPosition, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1);
    }

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.isPlayerControlled && CheckLineOfSightForPosition(player.transform.position, width, range, proximityAwareness))
                return player;
        return null;
    }

    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        PlayerControllerB closest = null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (requireLineOfSight && !CheckLineOfSightForPosition(player.transform.position, viewWidth, 40)) continue;
            if (closest == null || Vector3.Distance(transform.position, player.transform.position) + bufferDistance < Vector3.Distance(transform.position, closest.transform.position))
                closest = player;
        }
        targetPlayer = closest;
        return closest != null;
    }

    /// <summary>
    /// Only reports whether the navmesh path is incomplete and ignores the line-of-sight arguments,
    /// which the game uses to test the path against players' view.
    /// </summary>
    public bool PathIsIntersectedByLineOfSight(Vector3 targetPos, bool calculatePathDistance = false, bool avoidLineOfSight = true, bool checkLOSToTargetPlayer = false)
    {
        var path = new NavMeshPath();
        return !NavMesh.CalculatePath(transform.position, targetPos, agentMask, path) || path.status != NavMeshPathStatus.PathComplete;
    }

    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, bool capDistance = false)
    {
        var nodes = new System.Collections.Generic.List<GameObject>(allAINodes);
        nodes.Sort((a, b) => Vector3.Distance(pos, b.transform.position).CompareTo(Vector3.Distance(pos, a.transform.position)));
        return nodes.Count == 0 ? null : nodes[Math.Min(offset, nodes.Count - 1)].transform;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public static void SetItemInElevatorNonPlayer(bool inShipRoom, bool inElevator, GrabbableObject gObject)
    {
        gObject.isInShipRoom = inShipRoom;
        gObject.isInElevator = inElevator;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>
    /// Empty, so touching an enemy does nothing here; the game passes the collision on to
    /// mainScript.
    /// </summary>
    public void OnTriggerStay(Collider other) { }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public int trapID;

    public void OnTriggerStay(Collider other) { }
}

public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
    public bool aimingGun;
    public bool reloadingGun;
    public bool isInspecting;
    public float timeSinceFiringGun;
    public float timeSinceHittingPlayer;
    public void SetTargetDegreesToPosition(Vector3 pos) { }
    [ServerRpc] public void AimGunServerRpc(Vector3 enemyPos) => aimingGun = true;
    [ServerRpc] public void ReloadGunServerRpc() => gun.shellsLoaded = 2;
    public void StartInspectionTurn() => isInspecting = true;
    public void StopInspection() => isInspecting = false;
    public override void Update() => base.Update();
    public void FireGunClientRpc() { }
}

public class CrawlerAI : EnemyAI
{
    public float noticePlayerTimer;
    bool lostPlayerInChase;
    [ServerRpc(RequireOwnership = false)] public void BeginChasingPlayerServerRpc(int playerObjectId) => SwitchToBehaviourState(1);
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class SandSpiderAI : EnemyAI
{
    public Transform homeNode;
    public Transform meshContainer;
    public AISearchRoutine patrolHomeBase = new AISearchRoutine();
    public bool navigateMeshTowardsPosition;
    public float spiderSpeed;
    public int timeSincePlacingWebTrap;
    public float timeSinceHittingPlayer;
    public bool reachedWallPosition;
    public bool onWall;
    public bool watchFromDistance;
    public bool overrideSpiderLookRotation;
    public bool lookingForWallPosition;
    public bool spoolingPlayerBody;
    public DeadBodyInfo currentlyHeldBody;
    public void CalculateSpiderPathToPosition() { }
    [ClientRpc] public void HitPlayerClientRpc(int playerId) { }
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class RedLocustBees : EnemyAI
{
    public GrabbableObject hive;
    public float defenseDistance = 8f;
    public Vector3 lastKnownHivePosition;
    public AISearchRoutine searchForHive = new AISearchRoutine();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class JesterAI : EnemyAI
{
    public AISearchRoutine roamMap = new AISearchRoutine();
    public bool inKillAnimation;
    public bool targetingPlayer;
    public float noPlayersToChaseTimer;
    public float beginCrankingTimer;
    public float addPlayerVelocityToDestination;
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class ForestGiantAI : EnemyAI
{
    public bool investigating;
    public Vector3 investigatePosition;
    public override void DoAIInterval() => base.DoAIInterval();
}

public class BlobAI : EnemyAI
{
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
}

public class CentipedeAI : EnemyAI
{
    public bool clingingToCeiling;
    [ServerRpc(RequireOwnership = false)] public void TriggerCentipedeFallServerRpc(ulong clientId) => clingingToCeiling = false;
    public override void Update() => base.Update();
}

public class BushWolfEnemy : EnemyAI
{
    public bool isHiding;
    public PlayerControllerB staringAtPlayer;
    public float speedMultiplier = 1f;
    public override void Update() => base.Update();
}

public class SpringManAI : EnemyAI
{
    public Animator creatureAnimator;
    public bool stoppingMovement;
    public float stopAndGoMinimumInterval;
    [ServerRpc(RequireOwnership = false)] public void SetAnimationStopServerRpc() => stoppingMovement = true;
    public void StopOffMeshLinkMovement() { }
    public override void Update() => base.Update();
}

public class RadMechAI : EnemyAI
{
    public Threat targetedThreat;
    public Collider targetedThreatCollider;
    public Transform focusedThreatTransform;
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        CheckSightForThreat();
    }

    /// <summary>
    /// Empty, so targetedThreat is never set by a sight check in this stub, unlike the game.
    /// </summary>
    public void CheckSightForThreat() { }
}

public class PufferAI : EnemyAI
{
    [ServerRpc(RequireOwnership = false)] public void ShakeTailServerRpc() { }
    [ServerRpc(RequireOwnership = false)] public void StompServerRpc() { }
    public override void DoAIInterval() => base.DoAIInterval();
}

public class PumaAI : EnemyAI
{
    public void PingAttention(int newFocusLevel, float timeToLook, Vector3 attentionPosition, bool sync = true, bool fromPlayer = false) { }
    public override void Update() => base.Update();
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
}

public class DocileLocustBeesAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class MouthDogAI : EnemyAI
{
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
}

public class FlowermanAI : EnemyAI
{
    public float evadeStealthTimer;
    public override void Update() => base.Update();
}

public class ClaySurgeonAI : EnemyAI
{
    public float timeSinceSnip;
    [ServerRpc(RequireOwnership = false)] public void KillPlayerServerRpc() => timeSinceSnip = 0f;
    public override void OnDestroy() => base.OnDestroy();
}

public class ButlerEnemyAI : EnemyAI
{
    public float berserkModeTimer;
    [ClientRpc] public void StabPlayerClientRpc(int playerId, bool startAttack) { }

    // Only the local player near the butler gets the blast; farther away only the pop is heard.
    IEnumerator ButlerBlowUpAndPop()
    {
        yield return new WaitForSeconds(0.5f);
        if (Vector3.Distance(GameNetworkManager.Instance.localPlayerController.transform.position, transform.position) < 8f)
            Landmine.SpawnExplosion(transform.position + Vector3.up * 0.15f, true, 0f, 2f, 30);
        else
            Debug.Log("The butler popped.");
        isEnemyDead = true;
    }
}

public class HoarderBugAI : EnemyAI
{
    public static System.Collections.Generic.List<GameObject> grabbableObjectsInMap = new System.Collections.Generic.List<GameObject>();
    public GrabbableObject targetItem;
    public GrabbableObject heldItem;
    public bool sendingGrabOrDropRPC;

    public static void RefreshGrabbableObjectsInMapList()
    {
        grabbableObjectsInMap.Clear();
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (item.grabbableToEnemies) grabbableObjectsInMap.Add(item.gameObject);
    }

    /// <summary>
    /// Always false, so the bug never picks up an item here; the game grabs targetItem when it is
    /// close enough.
    /// </summary>
    bool GrabTargetItemIfClose() => false;
    void GrabItem(NetworkObject item) { }
    void DropItem(NetworkObject item, Vector3 targetFloorPosition, bool droppingInNest = true) { }
}

public class GiantKiwiAI : EnemyAI
{
    public bool attacking;
    public float timeSinceHittingGround;
    public IVisibleThreat attackingThreat;
    public IVisibleThreat watchingThreat;
    public IVisibleThreat seenThreat;
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        CheckLOSForCreatures();
    }

    /// <summary>
    /// Empty, so no creature is ever seen here; the game's version scans for visible threats.
    /// </summary>
    void CheckLOSForCreatures() { }
}

public class DoublewingAI : EnemyAI
{
    public AISearchRoutine roamGlide = new AISearchRoutine();
    float avoidingPlayer;
    bool oddInterval;
    bool alertingBird;
    [ServerRpc(RequireOwnership = false)] public void AlertBirdServerRpc() { }
    public override void DoAIInterval() => base.DoAIInterval();
}

public class BaboonBirdAI : EnemyAI
{
    public int aggressiveMode;
    public System.Collections.Generic.Dictionary<Transform, Threat> threats = new System.Collections.Generic.Dictionary<Transform, Threat>();
    public Threat focusedThreat;
    public Transform focusedThreatTransform;
    public bool focusingOnThreat;
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        DoLOSCheck();
    }

    /// <summary>
    /// Empty, so threats is never filled by sight in this stub, unlike the game.
    /// </summary>
    void DoLOSCheck() { }
}
