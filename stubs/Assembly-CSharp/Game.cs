// Stand-in for the game's own assembly (Assembly-CSharp): the terminal, the round and ship managers,
// players, items, doors and triggers, with only the members the plug-in calls. The host stand-in
// (stubs/Host) builds a small level out of these.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public PlayerControllerB localPlayerController;
    public ManualCameraRenderer mapScreen;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Camera activeCamera;
    public DunGen.AdjacentRoomCullingModified occlusionCuller;
    public bool allPlayersDead;
    public bool localPlayerUsingController;
    public bool firingPlayersCutsceneRunning;
    public int livingPlayers = 1;
    public int collidersAndRoomMask;
    public int collidersAndRoomMaskAndDefault;
    public GameObject[] VehiclesList = Array.Empty<GameObject>();
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public Transform propsContainer;
    public Transform middleOfShipNode;
    public Transform shipLandingPosition;
    public SelectableLevel currentLevel;
    public TMPro.TextMeshProUGUI objectCodePrefab;
    public int collidersRoomDefaultAndFoliage;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed = true;
    public bool inShipPhase = true;
    public bool beganLoadingNewLevel;
    public bool isChallengeFile;

    [ClientRpc]
    public void BuyShipUnlockableClientRpc(int newGroupCreditsAmount, int unlockableID = -1) => UnlockShipObject(unlockableID);

    void Awake() => Instance = this;
    void Start() { }
    public void SetShipReadyToLand() { }
    public void ShipHasLeft() { }

    /// <summary>Unlocks a piece of furniture once, spawning its prefab in the ship.</summary>
    public void UnlockShipObject(int unlockableID)
    {
        var unlockable = unlockablesList.unlockables[unlockableID];
        if (unlockable.hasBeenUnlockedByPlayer) return;
        unlockable.hasBeenUnlockedByPlayer = true;
        if (unlockable.prefabObject == null) return;
        var spawned = Instantiate(unlockable.prefabObject, elevatorTransform);
        spawned.GetComponent<NetworkObject>()?.Spawn();
    }
}

[Serializable]
public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public bool dungeonIsGenerating;
    public int totalScrapValueInLevel;
    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 1f;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = Array.Empty<GameObject>();
    public GameObject[] outsideAINodes = Array.Empty<GameObject>();
    public GameObject[] outsideAIDryNodes = Array.Empty<GameObject>();
    public GameObject[] allCaveNodes = Array.Empty<GameObject>();
    public int currentDungeonType;
    public bool powerOffPermanently;
    public bool GotNavMeshPositionResult;
    public MineshaftElevatorController currentMineshaftElevator;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public event Action OnFinishedGeneratingDungeon;

    public void FinishGeneratingLevel() => OnFinishedGeneratingDungeon?.Invoke();

    public GameObject[] GetOutsideAINodes(bool dryNodesOnly = false) => dryNodesOnly && outsideAIDryNodes.Length > 0 ? outsideAIDryNodes : outsideAINodes;

    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, UnityEngine.AI.NavMeshHit navHit = default, System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1f)
    {
        var random = randomSeed ?? new System.Random();
        var offset = new Vector3((float)(random.NextDouble() * 2 - 1) * radius, (float)(random.NextDouble() * 2 - 1) * radius * verticalScale, (float)(random.NextDouble() * 2 - 1) * radius);
        GotNavMeshPositionResult = UnityEngine.AI.NavMesh.SamplePosition(pos + offset, out navHit, radius, layerMask);
        return GotNavMeshPositionResult ? navHit.position : pos;
    }

    public static void PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxIndex = 1000)
    {
        if (audioSource == null || clipsArray == null || clipsArray.Length == 0) return;
        audioSource.PlayOneShot(clipsArray[UnityEngine.Random.Range(0, Math.Min(maxIndex, clipsArray.Length))], oneShotVolume);
    }

    void Awake() => Instance = this;
    public override void OnDestroy() { }
    public void GenerateNewFloor() => SetExitIDs(Vector3.zero);

    public void SetExitIDs(Vector3 mainEntrancePosition)
    {
        var id = 1;
        foreach (var entrance in FindObjectsOfType<EntranceTeleport>())
            if (entrance.entranceId != 0) entrance.entranceId = id++;
    }

    /// <summary>The nearest navmesh point within the radius, else the position itself.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, UnityEngine.AI.NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1) =>
        UnityEngine.AI.NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask) ? navHit.position : pos;

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (var enemy in FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;
    public bool disableSteam = true;
    public bool isHostingGame = true;

    void Awake() => Instance = this;
    public void SaveGame() { }
    public void ResetSavedGameValues() { }
}
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;

    void Awake() => Instance = this;
    /// <summary>
    /// This stub only writes the tip to the Unity log and ignores the warning, save and prefs-key
    /// arguments, whereas the game shows the tip on its HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"[tip] {headerText}: {bodyText}");
}
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int timesFulfilledQuota;

    void Awake() => Instance = this;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Collider[] propColliders = Array.Empty<Collider>();
    public Vector3 originalScale = Vector3.one;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot;
    public float fallTime;
    public int scrapValue;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool hasHitGround;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool isPocketed;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool itemUsedUp;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public void EnablePhysics(bool enable)
    {
        foreach (var collider in propColliders) if (collider != null) collider.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>()) renderer.enabled = enable;
    }

    public void GrabItemFromEnemy(EnemyAI enemy) => isHeldByEnemy = true;

    public void DiscardItemFromEnemy() => isHeldByEnemy = false;

    /// <summary>The floor point below the position (or the item), found by a ray down.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        return Physics.Raycast(startPosition, Vector3.down, out var hit, 80f, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f)
            : startPosition;
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;
    public bool isLungDockedInElevator;
}

public class RagdollGrabbableObject : GrabbableObject { }

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts = Array.Empty<Rigidbody>();
}

public class ScanNodeProperties : MonoBehaviour { }

[Serializable]
public class ItemGroup : ScriptableObject { }

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public bool planetHasTime = true;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public float itemSpawnRange = 1f;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
    public Transform spawnWithParent;
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode = "";
    public bool isBigDoor;
    public bool isDoorOpen;

    [ClientRpc]
    public void SetDoorOpenClientRpc(bool open)
    {
        isDoorOpen = open;
        var trigger = GetComponent<AnimatedObjectTrigger>();
        if (trigger != null && !RoundManager.Instance.powerOffPermanently) trigger.boolValue = open;
    }
}

public class Turret : NetworkBehaviour
{
    public AudioClip firingSFX;
    public AudioClip detectPlayerSFX;
    public ParticleSystem bulletParticles;
    public Transform turretRod;
}

public class VehicleController : NetworkBehaviour
{
    public AudioClip pourOil;
    public AudioClip pourTurbo;
}

public class SteamValveHazard : NetworkBehaviour
{
    public Animator valveAnimator;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots }
public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public Transform shotgunRayPoint;
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}
public class SprayPaintItem : GrabbableObject
{
    public bool isWeedKillerSprayBottle;
    bool isSpraying;
    float sprayCanTank = 1f;

    /// <summary>The use button: sprays while it is held down and the tank has some left.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true) => isSpraying = buttonDown && sprayCanTank > 0f;
}
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public Transform exitPoint;
    public EntranceTeleport exitScript;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios = Array.Empty<AudioClip>();

    void Start() => FindExitPoint();

    /// <summary>Finds the entrance with the same id on the other side.</summary>
    public bool FindExitPoint()
    {
        foreach (var other in FindObjectsOfType<EntranceTeleport>())
        {
            if (other.entranceId != entranceId || other.isEntranceToBuilding == isEntranceToBuilding) continue;
            exitScript = other;
            exitPoint = other.entrancePoint;
            return true;
        }
        return false;
    }

    public void PlayAudioAtTeleportPositions()
    {
        if (doorAudios.Length == 0) return;
        entrancePointAudio?.PlayOneShot(doorAudios[0]);
        exitScript?.entrancePointAudio?.PlayOneShot(doorAudios[0]);
    }
}
public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public string animationString = "";
    public bool isBool = true;
    public bool boolValue;
    public bool makeAudibleNoise;

    void Start() { }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = !boolValue;
        triggerAnimator?.SetBool(animationString, boolValue);
    }
}
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    PlaceableShipObject placingObject;
    bool CanConfirmPosition;
    float timeSincePlacingObject;
    public bool InBuildMode;
    public Transform ghostObject;
    public AudioClip denyPlacementSFX;
    public AudioClip storeItemSFX;

    public void CancelBuildMode(bool cancelBeforePlacement = true) => InBuildMode = false;

    void Awake() => Instance = this;
    /// <summary>
    /// This stub always returns true and ignores the log argument, whereas the game checks the
    /// local player's state before allowing build mode.
    /// </summary>
    public bool PlayerMeetsConditionsToBuild(bool log = true) => true;
    public void ConfirmBuildMode_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
    public void StoreObjectLocalClient() { }
    [ServerRpc(RequireOwnership = false)]
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (objectRef.TryGet(out var placed)) placed.transform.SetPositionAndRotation(newPosition, Quaternion.Euler(newRotation));
    }
    [ServerRpc(RequireOwnership = false)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored) { }
}
public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public bool inUse;
    public AutoParentToShip parentObject;
    public AudioClip placeObjectSFX;
}
public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    /// <summary>Puts the object at its offset inside the ship.</summary>
    public void MoveToOffset()
    {
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}
public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public Camera mapCamera;
    public Light mapCameraLight;
    public Camera headMountedCam;
    public bool enableHeadMountedCam;
    public bool overrideCameraForOtherUse;
    public bool renderAtLowerFramerate;
    public float fps = 60f;
    public float cameraNearPlane = -2.47f;
    public float cameraFarPlane = 7.52f;
    public Transform mapCameraStationaryUI;
    public GameObject contourMap;
    public GameObject shipArrowUI;
    public GameObject shipIcon;
    public PlayerControllerB targetedPlayer;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    void LateUpdate()
    {
        if (mapCamera == null || targetTransformIndex < 0 || targetTransformIndex >= radarTargets.Count || radarTargets[targetTransformIndex].transform == null) return;
        MapCameraFocusOnPosition(radarTargets[targetTransformIndex].transform.position);
    }

    void MapCameraFocusOnPosition(Vector3 pos) => mapCamera.transform.position = new Vector3(pos.x, pos.y + 3.636f, pos.z);

    public string AddTransformAsTargetToRadar(Transform newTargetTransform, string targetName, bool isNonPlayer = false)
    {
        radarTargets.Add(new TransformAndName(newTargetTransform, targetName, isNonPlayer));
        return targetName;
    }

    public void ChangeNameOfTargetTransform(Transform t, string newName)
    {
        foreach (var target in radarTargets) if (target.transform == t) target.name = newName;
    }

    public void RemoveTargetFromRadar(Transform removeTransform)
    {
        var index = radarTargets.FindIndex(target => target.transform == removeTransform);
        if (index < 0) return;
        radarTargets.RemoveAt(index);
        if (targetTransformIndex >= radarTargets.Count) targetTransformIndex = 0;
    }

    public void SyncOrderOfRadarBoostersInList() { }

    public void SwitchRadarTargetForward(bool callRPC) =>
        SwitchRadarTargetAndSync(radarTargets.Count == 0 ? 0 : (targetTransformIndex + 1) % radarTargets.Count);

    public void SwitchRadarTargetAndSync(int switchToIndex)
    {
        targetTransformIndex = switchToIndex;
        targetedPlayer = switchToIndex >= 0 && switchToIndex < radarTargets.Count && radarTargets[switchToIndex].transform != null
            ? radarTargets[switchToIndex].transform.GetComponent<PlayerControllerB>() : null;
    }
}

[Serializable]
public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        isNonPlayer = nonPlayer;
    }
}
[Serializable]
public class InteractEvent : UnityEngine.Events.UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool isLadder;
    public InteractEvent onInteract = new InteractEvent();
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public Animator elevatorAnimator;
    public Transform elevatorInsidePoint;
    public Transform elevatorTopPoint;
    public Collider elevatorBounds;
    public bool elevatorFinishedMoving = true;
    public bool elevatorMovingDown;
    public bool elevatorDoorOpen = true;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;

    [ServerRpc(RequireOwnership = false)]
    public void OpenDoorAsEnemyServerRpc() => isDoorOpened = true;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}
public class Landmine : NetworkBehaviour
{
    public bool hasExploded;

    /// <summary>
    /// The body is empty in this stub, so there is no effect, damage or physics force, whereas the
    /// game's explosion hurts and kills players within the given ranges.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
    }
}
public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public Transform teleporterPosition;
    public AudioSource shipTeleporterAudio;
    public AudioClip beamUpPlayerBodySFX;
    public AudioClip teleporterBeamUpSFX;

    /// <summary>Brings the monitor's targeted player back to the teleporter.</summary>
    IEnumerator beamUpPlayer()
    {
        yield return null;
        var player = StartOfRound.Instance?.mapScreen?.targetedPlayer;
        if (player != null && teleporterPosition != null) player.transform.position = teleporterPosition.position;
    }
}
[Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    public TerminalNode shopSelectionNode;
    public GameObject prefabObject;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool inStorage;
    public bool canBeStored = true;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public enum ThreatType { }

public interface IVisibleThreat
{
    ThreatType type { get; }
    int GetThreatLevel(Vector3 seenByPosition);
    int GetInterestLevel();
    Transform GetThreatLookTransform();
    Transform GetThreatTransform();
    Vector3 GetThreatVelocity();
    float GetVisibility();
    int SendSpecialBehaviour(int id);
    GrabbableObject GetHeldObject();
    bool IsThreatDead();
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform playerGlobalHead;
        public GrabbableObject currentlyHeldObjectServer;
        public DeadBodyInfo deadBody;
        public EnemyAI redirectToEnemy;
        public Vector3 placeOfDeath;
        public Light nightVisionRadar;
        public ParticleSystem beamUpParticle;
        public TMPro.TextMeshProUGUI cursorTip;
        public InteractTrigger hoveringOverTrigger;
        public QuickMenuManager quickMenuManager;
        public UnityEngine.UI.Scrollbar terminalScrollVertical;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool inSpecialInteractAnimation;
        public bool isTypingChat;
        public bool disableMoveInput;
        public bool disableLookInput;
        public int health = 100;

        /// <summary>
        /// This stub only subtracts health and marks the player dead at zero or below, ignoring the
        /// sound, RPC, cause, animation, fall-damage and force arguments, whereas the game also
        /// handles the death itself and leaves a body.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            health -= damageNumber;
            if (health <= 0) isPlayerDead = true;
        }

        void SetHoverTipAndCurrentInteractTrigger() { }
        public void CancelSpecialTriggerAnimations() { }
    }
}
