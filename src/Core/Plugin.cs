/*
 * Declares the shared enums and interfaces that drone features are written against, grouped by
 * namespace, together with the plugin identity constants and a few internal drone enums. Try
 * methods marked NotNullWhen(false) promise a non-null error or message whenever they return
 * false, and several string-returning members use null to mean "no objection". ScrapItemFlags is
 * the bit set that ScrapItems.GetFlags fills and ScrapSelection judges, and that judgement is
 * reported as a ScrapRejection. Many enums put a neutral member such as None, Idle or NotStarted
 * first, so it has the value 0 and an unset field already reads as that state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Modules;
using LCDrone.Core.Turret;

namespace LCDrone.Core
{
    /// <summary>
    /// Backed by a byte, so each value takes one byte instead of four.
    /// </summary>
    public enum DroneLogKind : byte
    {
        Accepted,
        Interrupted,
        Done,
        Failed,
        Stopped,
        Rejected,
        Info,
        Error,
        Command,
        Warning
    }

    public interface IDroneContext
    {
        int DroneId
        {
            get;
        }

        void Log(string message);

        void LogError(string message);

        /// <summary>
        /// The constraint limits lookups to DroneModule subclasses.
        /// </summary>
        T GetModule<T>() where T : DroneModule;
    }

    public interface IDroneControl
    {
        void StartSelfInitiated(DroneBehavior behavior, string reason);

        void Report(string text);
    }
}

namespace LCDrone.Core.Behaviors
{
    /// <summary>
    /// NotStarted is 0, so default(BehaviorStatus) and any field that has not been assigned read as
    /// not started.
    /// </summary>
    public enum BehaviorStatus
    {
        NotStarted,
        Running,
        Succeeded,
        Failed,
        Cancelled
    }

    public enum CancelReason
    {
        Replaced,
        Stopped,
        DroneUnavailable,
        RoundEnd,
        Shutdown,
        ShipLeaving,
        Teleported,
        Faulted
    }

    public enum FailKind
    {
        Other,
        Stuck
    }

    public interface IAsksQuestion
    {
        bool WaitingForAnswer
        {
            get;
        }

        string AnswerHint
        {
            get;
        }

        /// <summary>
        /// A false return always carries a non-null message. A true return may leave it null.
        /// </summary>
        bool TryAnswer(
            bool yes,
            [NotNullWhen(false)] out string? message);
    }
}

namespace LCDrone.Core.Cargo
{
    /// <summary>
    /// Passed through ScrapItems.IsAvailable into ScrapSelection.Check to choose which rules apply.
    /// </summary>
    public enum PickupKind
    {
        Scrap,
        Equipment,
        Tow
    }

    /// <summary>
    /// Each member holds its own bit, so values combine. For example, Scrap | Grabbable | TwoHanded
    /// is 1 + 2 + 8 = 11. Equipment is the highest bit, 4096.
    /// </summary>
    [Flags]
    public enum ScrapItemFlags
    {
        None = 0,
        Scrap = 1 << 0,
        Grabbable = 1 << 1,
        GrabbableToEnemies = 1 << 2,
        TwoHanded = 1 << 3,
        Deactivated = 1 << 4,
        UsedUp = 1 << 5,
        Held = 1 << 6,
        HeldByEnemy = 1 << 7,
        HeldByPlayerOnServer = 1 << 8,
        Pocketed = 1 << 9,
        InShip = 1 << 10,
        DockedApparatus = 1 << 11,
        Equipment = 1 << 12
    }

    /// <summary>
    /// None is the only value that the ScrapItems.IsAvailable helpers accept. Every other member
    /// rejects the item.
    /// </summary>
    public enum ScrapRejection
    {
        None,
        NotScrap,
        NotEquipment,
        NotGrabbable,
        TwoHanded,
        Unusable,
        Taken,
        InShip,
        DockedApparatus,
        OutOfScope,
        TooHeavy,
        Carried,
        Skipped,
        NotTowable,
        TowFull
    }

    /// <summary>
    /// None is 0, so a fresh or default value means no refusal.
    /// </summary>
    public enum DroneTowRefusal
    {
        None,
        NotFound,
        NotDisabled,
        TowedByOther,
        OnShip
    }

    public interface IDroneCargo
    {
        CargoHold Hold
        {
            get;
        }

        /// <summary>
        /// When this returns false, error is guaranteed non-null, and the value of scope should not
        /// be relied on.
        /// </summary>
        bool TryGetCollectScope(
            out CollectScope scope,
            [NotNullWhen(false)] out string? error);

        // Anything that could be picked up: the caller filters with
        // ScrapSelection.
        IReadOnlyList<ScrapCandidate> FindScrap(CollectScope scope);

        bool IsWithinReach(ulong itemId);

        /// <summary>
        /// Takes an item network id, the same id that ScrapItems.TryGet resolves.
        /// </summary>
        bool TryGrab(
            ulong itemId,
            [NotNullWhen(false)] out string? error);

        bool TryDrop(ulong itemId, out bool inShip);
    }

    public interface IEquipmentDroneCargo
    {
        bool TryGrabEquipment(
            ulong itemId,
            [NotNullWhen(false)] out string? error);
    }

    public interface ITowDroneCargo
    {
        /// <summary>
        /// The inside range is smaller, 15 against 50, and IsInside reports which of the two
        /// applies.
        /// </summary>
        public const float TowDroneRange = 50f;
        public const float TowDroneRangeInside = 15f;

        bool IsInside
        {
            get;
        }

        bool TryGrabTow(
            ulong itemId,
            [NotNullWhen(false)] out string? error);

        /// <summary>
        /// A result of None means the drone may be towed. Each other member names a separate
        /// refusal.
        /// </summary>
        DroneTowRefusal CheckTowDrone(int droneId);

        bool IsDroneInRange(int droneId);

        /// <summary>
        /// Returns a drone id and also reports, through othersOutOfRange, whether any drone was
        /// skipped for distance.
        /// </summary>
        int FindNearestTowableDrone(out bool othersOutOfRange);

        bool IsDroneWithinReach(int droneId);

        bool TryTowDrone(
            int droneId,
            [NotNullWhen(false)] out string? error);
    }
}

namespace LCDrone.Core.Commands
{
    /// <summary>
    /// Only Error stands apart from the three success kinds: starting a behavior, stopping one, or
    /// finishing at once.
    /// </summary>
    public enum CommandResultKind
    {
        StartBehavior,
        StopBehavior,
        Instant,
        Error
    }

    public enum DroneCommandKind
    {
        Behavior,
        Instant
    }

    public interface ICommandBlocker
    {
        // A short reason the command is refused, or null when it is fine.
        string? GetBlockReason(
            DroneCommand command,
            CommandSender? sender);
    }

    /// <summary>
    /// Of the three outcomes, only LockedByOther means the caller does not hold the lock
    /// afterwards.
    /// </summary>
    public enum LockResult
    {
        Taken,
        AlreadyHeld,
        LockedByOther
    }

    public enum LockEndReason
    {
        Died,
        Left
    }
}

namespace LCDrone.Core.Hull
{
    /// <summary>
    /// Nothing is 0, so a default outcome reports that no repair happened.
    /// </summary>
    public enum RepairOutcome
    {
        Nothing,
        HealthRestored,
        BackOnline,
        ChargeAdded
    }

    /// <summary>
    /// None is 0 and means the teleport may go ahead.
    /// </summary>
    public enum TeleportRefusal
    {
        None,
        AlreadyPending,
        AlreadyOnShip,
        NoReceiver,
        NoCharges
    }

    public enum ResetResult
    {
        Done,
        NotDisabled,
        NoCharges
    }
}

namespace LCDrone.Core.Dock
{
    public interface IDroneDock
    {
        bool IsDocked
        {
            get;
        }

        // Why the drone cannot dock, or null when it can.
        string? GetUnavailableReason();

        /// <summary>
        /// Both dock calls return false with a non-null error when they refuse.
        /// </summary>
        bool TryStow([NotNullWhen(false)] out string? error);

        bool TryUndock([NotNullWhen(false)] out string? error);

        void TaskStarted();
    }
}

namespace LCDrone.Core.Lamp
{
    public interface IDroneLamp
    {
        bool IsOn
        {
            get;
        }

        void Set(bool on);
    }
}

namespace LCDrone.Core.Mapping
{
    public enum MapLabelKind
    {
        Room,
        OutsidePoint,
        Entrance,
        FireExit
    }

    public enum TileClass
    {
        Room,
        SmallRoom,
        Hallway,
        Vertical
    }
}

namespace LCDrone.Core.Modules
{
    /// <summary>
    /// None is 0 and means allowed. The rest are distinct refusal reasons, with Failed as a
    /// catch-all.
    /// </summary>
    public enum ModuleRefusal
    {
        None,
        SwitchedOff,
        NotEnoughCredits,
        StockFull,
        NotOnShip,
        Busy,
        NotInStock,
        AlreadyInstalled,
        DroneFull,
        SlotTaken,
        NotInstalled,
        NeedsShipTeleporter,
        Failed
    }

    public enum ModuleSlotKind
    {
        Corner,
        Top,
        Back,
        Lamp
    }

    /// <summary>
    /// Exposes the on-ship state, credits, stock, layout and ammo together, so one object answers
    /// every module purchase check.
    /// </summary>
    public interface IDroneModuleBay
    {
        bool Enabled
        {
            get;
        }

        bool OnShip
        {
            get;
        }

        int Credits
        {
            get;
        }

        ModuleInventory Stock
        {
            get;
        }

        DroneModuleLayout Layout
        {
            get;
        }

        bool ShipTeleporterOwned
        {
            get;
        }

        TurretAmmoStock AmmoStock
        {
            get;
        }

        /// <summary>
        /// The price depends on the definition passed in, so callers ask each time instead of
        /// storing a single value.
        /// </summary>
        int GetPrice(
            ModuleDefinition definition);

        int AmmoPackPrice
        {
            get;
        }

        bool TryCharge(int credits);

        void Commit();

        /// <summary>
        /// Returns the ids of drones that carry the given module. An empty list means none do.
        /// </summary>
        IReadOnlyList<int> DronesWith(
            ModuleDefinition definition);
    }
}

namespace LCDrone.Core.Navigation
{
    public interface IDroneNavigator
    {
        /// <summary>
        /// Null means movement is allowed. Otherwise the string is the reason it is not.
        /// </summary>
        string? GetMoveBlockReason();

        /// <summary>
        /// On false, error is non-null. Status then describes the route.
        /// </summary>
        bool StartRoute(
            MoveTarget target,
            [NotNullWhen(false)] out string? error);

        NavigationStatus Status
        {
            get;
        }

        void Repath();

        void StopRoute();

        bool TeleportToShip([NotNullWhen(false)] out string? error);

        string LocationPhrase
        {
            get;
        }

        string DebugSummary
        {
            get;
        }
    }

    /// <summary>
    /// Marks a behavior that moves the drone, so DroneCore.IsMoving can find it inside composites.
    /// </summary>
    public interface IMovementBehavior
    {
    }

    public interface IDroneSteering
    {
        bool StartSteer(
            SteerMove move,
            [NotNullWhen(false)] out string? error);

        SteerStatus SteerStatus
        {
            get;
        }

        void StopSteer();
    }

    public interface IPlayerDirectory
    {
        IReadOnlyList<PlayerInfo> GetPlayers();

        bool TryGetPlayer(ulong clientId, out PlayerInfo player);
    }

    public enum MoveTargetKind
    {
        Room,
        Outside,
        Entrance,
        FireExit,
        Ship,
        InsideVia,
        OutsideVia,
        Player,
        Item,
        Drone,
        Dock
    }

    /// <summary>
    /// Idle is 0, so a navigator with no route defaults to Idle. NoPath and Failed are separate end
    /// states.
    /// </summary>
    public enum NavigationPhase
    {
        Idle,
        Planning,
        NoPath,
        Moving,
        Arrived,
        Failed
    }

    public enum SteerKind
    {
        Move,
        Turn
    }

    /// <summary>
    /// Idle is 0. Done and Failed are the two end states after Running.
    /// </summary>
    public enum SteerPhase
    {
        Idle,
        Running,
        Done,
        Failed
    }

    public enum DoorAttempt
    {
        Allowed,
        GaveUp,
        GivenUp
    }

    public enum DoorWorkPhase
    {
        Idle,
        Working,
        Opening
    }

    public enum DoorWorkStep
    {
        None,
        Open,
        Done,
        ClosedAgain
    }

    public enum TargetCheck
    {
        Unchanged,
        Moved,
        Arrived,
        Gone
    }
}

namespace LCDrone.Core.Scanning
{
    public enum SonarQuality
    {
        Low,
        Medium,
        High
    }
}

namespace LCDrone.Core.StatusLight
{
    /// <summary>
    /// Backed by a byte, with four states. Idle is 0 and is the default.
    /// </summary>
    public enum DroneLightState : byte
    {
        Idle,
        Working,
        Failed,
        Disabled
    }
}

namespace LCDrone.Core.Turret
{
    public interface IDroneTurret
    {
        bool Armed
        {
            get;
        }

        int Ammo
        {
            get;
        }

        /// <summary>
        /// The operator id is nullable, so arming or disarming can be requested with no client
        /// attached.
        /// </summary>
        void SetArmed(
            bool armed,
            ulong? operatorClientId);

        void SetAmmo(int bursts);
    }
}

namespace LCDrone.Core.Scanning
{
    /// <summary>
    /// Chance is a double, and TrySpawn takes the int room number that room lookups use, where 0
    /// stands for no room found.
    /// </summary>
    public interface IBonusScrapSpawner
    {
        double Chance
        {
            get;
        }

        /// <summary>
        /// On false, error is non-null and found should not be used.
        /// </summary>
        bool TrySpawn(
            int room,
            out BonusScrapFound found,
            [NotNullWhen(false)] out string? error);
    }
}

namespace LCDrone.Core.TerminalScreen
{
    public enum DroneScreenInputKind
    {
        Empty,
        Exit,
        Help,
        HelpDebug,
        HelpScreen,
        HelpUpgrade,
        HelpModule,
        Select,
        Release,
        Drones,
        Monitor,
        Floor,
        Outlines,
        Switch,
        Focus,
        ToDrone,
        Command
    }

    public enum StationHeadCamView
    {
        Off,
        DroneNose,
        PlayerHead,
        RadarObject
    }

    public enum MonitorRemovalAction
    {
        None,
        KeepSelection,
        ShowNext
    }
}

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// None is 0 and means the purchase may go ahead.
    /// </summary>
    public enum UpgradeRefusal
    {
        None,
        SwitchedOff,
        MaxLevel,
        NotOnShip,
        NotEnoughCredits,
        UnsupportedCost,
        TooManyLevels
    }

    public interface IDroneUpgradeShop
    {
        bool Enabled
        {
            get;
        }

        DroneUpgrades Levels
        {
            get;
        }

        int BaseMaxHealth
        {
            get;
        }

        bool OnShip
        {
            get;
        }

        int Credits
        {
            get;
        }

        UpgradeCost GetCost(
            UpgradeDefinition definition,
            int level);

        /// <summary>
        /// Takes the cost the caller already obtained, so price and purchase use the same
        /// UpgradeCost.
        /// </summary>
        bool TryBuy(
            UpgradeDefinition definition,
            int level,
            UpgradeCost cost);
    }

    // Replaces one upgrade's level-to-cost rule.
    public interface IUpgradeCostRule
    {
        /// <summary>
        /// Same signature as IDroneUpgradeShop.GetCost, so a rule can stand in for one upgrade's
        /// pricing.
        /// </summary>
        UpgradeCost GetCost(
            UpgradeDefinition definition,
            int level);
    }
}

namespace LCDrone.Core.World
{
    public interface ISecureDoorControl
    {
        SecureDoorOpenResult OpenByCode(string code);
        SecureDoorOpenResult CloseByCode(string code);
    }
}

namespace LCDrone
{
    /// <summary>
    /// BepInEx identifies plugins by the GUID constant, and here the GUID and the name are the same
    /// string.
    /// </summary>
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "LCDrone";
        public const string PLUGIN_NAME = "LCDrone";
        public const string PLUGIN_VERSION = "1.0.2";
    }
}

namespace LCDrone.Drone
{
    /// <summary>
    /// Members start at 1, so default(DroneContact), which is 0, is not a named member.
    /// </summary>
    internal enum DroneContact : byte
    {
        BaboonHawk = 1,
        Sapsucker = 2,
        BunkerSpider = 3,
        Butler = 4,
        Jester = 5
    }

    internal enum DroneVisionTarget
    {
        CoilHead,
        Bracken,
        Feiopar,
        KidnapperFox
    }

    internal enum SonarGlow
    {
        Scrap,
        Equipment,
        Hazard,
        Interactable,
        Locked
    }
}

namespace LCDrone.Mapping
{
    public enum OutsideTargetKind
    {
        Ship,
        Entrance,
        FireExit,
        OutsidePoint
    }
}
