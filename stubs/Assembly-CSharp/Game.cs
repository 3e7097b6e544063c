// Stand-in for the game's own assembly (Assembly-CSharp): the terminal, the round and ship managers,
// players, items, doors and triggers, with only the members the plug-in calls. The host stand-in
// (stubs/Host) builds a small level out of these.
using System;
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
    public List<NetworkObject> VehiclesList = new List<NetworkObject>();

    void Awake() => Instance = this;
    void Start() { }
    public void SetShipReadyToLand() { }
    public void ShipHasLeft() { }
    public void UnlockShipObject(int unlockableID) => unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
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
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"[tip] {headerText}: {bodyText}");
}
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int timesFulfilledQuota;

    void Awake() => Instance = this;
}

public class GrabbableObject : NetworkBehaviour { }
public class ShotgunItem : GrabbableObject
{
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}
public class SprayPaintItem : GrabbableObject { }
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public Transform exitPoint;
}
public class AnimatedObjectTrigger : NetworkBehaviour { }
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    PlaceableShipObject placingObject;
    bool CanConfirmPosition;
    float timeSincePlacingObject;
    public bool InBuildMode;

    void Awake() => Instance = this;
    public bool PlayerMeetsConditionsToBuild(bool log = true) => true;
    public void ConfirmBuildMode_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
    public void StoreObjectLocalClient() { }
    [ServerRpc(RequireOwnership = false)]
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved) { }
    [ServerRpc(RequireOwnership = false)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored) { }
}
public class PlaceableShipObject : MonoBehaviour { }
public class AutoParentToShip : MonoBehaviour { }
public class ManualCameraRenderer : NetworkBehaviour { }
public class TransformAndName { }
public class InteractTrigger : NetworkBehaviour { }
public class MineshaftElevatorController : NetworkBehaviour { }
public class DoorLock : NetworkBehaviour { }
public class BreakerBox : NetworkBehaviour { }
public class Landmine : NetworkBehaviour
{
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
    }
}
public class ShipTeleporter : NetworkBehaviour { }
[Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    public TerminalNode shopSelectionNode;
    public bool hasBeenUnlockedByPlayer;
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

        void SetHoverTipAndCurrentInteractTrigger() { }
        public void CancelSpecialTriggerAnimations() { }
    }
}
