// Stand-in for the game's own assembly (Assembly-CSharp): the terminal, the round and ship managers,
// players, items, doors and triggers, with only the members the plug-in calls. The host stand-in
// (stubs/Host) builds a small level out of these.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour { public static StartOfRound Instance; }
public class RoundManager : NetworkBehaviour { public static RoundManager Instance; }
public class GameNetworkManager : MonoBehaviour { public static GameNetworkManager Instance; public string currentSaveFileName = "LCSaveFile1"; }
public class HUDManager : NetworkBehaviour { public static HUDManager Instance; }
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
public class ShipBuildModeManager : NetworkBehaviour { public static ShipBuildModeManager Instance; }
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
[Serializable] public class UnlockableItem { public TerminalNode shopSelectionNode; }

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
    public class PlayerControllerB : NetworkBehaviour { }
}
