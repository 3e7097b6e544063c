using System;
using LCDrone.Core.Cargo;

namespace LCDrone.Core.Navigation
{
    /// <summary>Where a go or fly command wants the drone to go.</summary>
    /// <remarks>Players and items are carried by id and the name typed, not resolved into a place when the
    /// command is made.</remarks>
    public readonly struct MoveTarget : IEquatable<MoveTarget>
    {
        /// <summary>
        /// Holds a player's client id or an item's network id, depending on Kind. The accessors
        /// return 0 for any other kind, so a zero id alone does not tell a player from a room.
        /// </summary>
        private readonly ulong id;
        private readonly string name;
        private readonly PickupKind pickup;

        public MoveTargetKind Kind { get; }
        /// <summary>
        /// What Number means depends on Kind. It counts from 1 for rooms, outside areas, fire exits
        /// and drones. For InsideVia and OutsideVia, 0 is the main entrance. For Ship, 0 is the
        /// threshold and 1 the spot further in. Every other kind uses 0.
        /// </summary>
        public int Number { get; }

        /// <summary>For a <see cref="MoveTargetKind.Player"/> target, the player followed.</summary>
        public ulong PlayerClientId
        {
            get
            {
                return Kind == MoveTargetKind.Player ? id : 0;
            }
        }

        /// <summary>For a <see cref="MoveTargetKind.Player"/> target, the name typed.</summary>
        public string PlayerName
        {
            get
            {
                // The null check also covers a default(MoveTarget), which never went through a
                // factory and so has no name.
                return Kind == MoveTargetKind.Player ? name ?? "" : "";
            }
        }

        /// <summary>For an <see cref="MoveTargetKind.Item"/> target, the item followed.</summary>
        public ulong ItemId
        {
            get
            {
                return Kind == MoveTargetKind.Item ? id : 0;
            }
        }

        /// <summary>For an <see cref="MoveTargetKind.Item"/> target, the name typed.</summary>
        public string ItemName
        {
            get
            {
                return Kind == MoveTargetKind.Item ? name ?? "" : "";
            }
        }

        /// <summary>Whether item picking was told to go for equipment.</summary>
        public bool AllowEquipment
        {
            get
            {
                return Pickup == PickupKind.Equipment;
            }
        }

        /// <summary>For an <see cref="MoveTargetKind.Item"/> target, what taking it asks of the pickup;
        /// <see cref="PickupKind.Scrap"/> for every other target.</summary>
        public PickupKind Pickup
        {
            get
            {
                // The raw field is only read for items, so non-item targets always report Scrap,
                // and AllowEquipment is false for them.
                return Kind == MoveTargetKind.Item ? pickup : PickupKind.Scrap;
            }
        }

        /// <summary>True when the destination moves with its target instead of standing still.</summary>
        public bool IsMoving
        {
            get
            {
                // Only players move. Items count as standing still, so the watchdog treats any
                // closing distance to them as progress without asking whether the drone moved.
                return Kind == MoveTargetKind.Player;
            }
        }

        private MoveTarget(MoveTargetKind kind, int number, ulong id = 0, string name = null,
            PickupKind pickup = PickupKind.Scrap)
        {
            Kind = kind;
            Number = number;
            this.id = id;
            this.name = name;
            this.pickup = pickup;
        }

        /// <summary>A room, as named by the player. Numbered from 1, like the address.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="number"/> is below 1.</exception>
        public static MoveTarget Room(int number)
        {
            return new MoveTarget(MoveTargetKind.Room, CheckNumber(number));
        }
        /// <summary>An outside area, as named by the player. Numbered from 1, like the address.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="number"/> is below 1.</exception>
        public static MoveTarget Outside(int number)
        {
            return new MoveTarget(MoveTargetKind.Outside, CheckNumber(number));
        }

        /// <summary>The exterior point of a fire exit, as named by the player. Numbered from 1, like the
        /// address.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="number"/> is below 1.</exception>
        public static MoveTarget FireExit(int number)
        {
            return new MoveTarget(MoveTargetKind.FireExit, CheckNumber(number));
        }

        public static MoveTarget Entrance
        {
            get
            {
                return new MoveTarget(MoveTargetKind.Entrance, 0);
            }
        }

        public static MoveTarget Ship
        {
            get
            {
                return new MoveTarget(MoveTargetKind.Ship, 0);
            }
        }

        /// <summary>The spot further inside the ship. Distinguished from <see cref="Ship"/> by
        /// <see cref="Number"/>.</summary>
        public static MoveTarget ShipInside
        {
            get
            {
                // Same Kind as Ship, so only Number tells the two apart, both for IsFurtherInShip
                // and for equality.
                return new MoveTarget(MoveTargetKind.Ship, 1);
            }
        }

        /// <summary>Whether this is the further-inside spot rather than the threshold.</summary>
        public bool IsFurtherInShip
        {
            get
            {
                return Kind == MoveTargetKind.Ship && Number == 1;
            }
        }

        /// <summary>Back inside, out through a door. Number zero is the main entrance; anything above is a fire
        /// exit, counted the way the player reads them.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="fireExit"/> is negative.</exception>
        public static MoveTarget InsideVia(int fireExit = 0)
        {
            return new MoveTarget(MoveTargetKind.InsideVia, CheckDoor(fireExit));
        }

        /// <summary>Outside, out through a door. Number zero is the main entrance; anything above is a fire
        /// exit, counted the way the player reads them.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="fireExit"/> is negative.</exception>
        public static MoveTarget OutsideVia(int fireExit = 0)
        {
            return new MoveTarget(MoveTargetKind.OutsideVia, CheckDoor(fireExit));
        }

        /// <summary>A player, by client id, named how the command was typed for the way it is reported.</summary>
        public static MoveTarget Player(ulong clientId, string name)
        {
            return new MoveTarget(MoveTargetKind.Player, 0, clientId, name ?? "");
        }

        /// <summary>A piece of cargo, by network id, named how the command was typed; equipment when
        /// <paramref name="allowEquipment"/> is set, scrap otherwise.</summary>
        public static MoveTarget Item(ulong itemId, string name, bool allowEquipment = false)
        {
            return Item(itemId, name, allowEquipment ? PickupKind.Equipment : PickupKind.Scrap);
        }

        /// <summary>A piece of cargo, by network id, under the pickup that asked for it.</summary>
        public static MoveTarget Item(ulong itemId, string name, PickupKind pickup)
        {
            return new MoveTarget(MoveTargetKind.Item, 0, itemId, name ?? "", pickup);
        }

        public static MoveTarget Dock
        {
            get
            {
                return new MoveTarget(MoveTargetKind.Dock, 0);
            }
        }

        /// <summary>Another drone, by its number.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="droneId"/> is below 1.</exception>
        public static MoveTarget Drone(int droneId)
        {
            return new MoveTarget(MoveTargetKind.Drone, CheckNumber(droneId));
        }

        /// <summary>Where this is, as the player reads it: <c>room 3</c>, <c>fire exit 2</c>.</summary>
        public string DisplayName
        {
            get
            {
                switch (Kind)
                {
                    case MoveTargetKind.Room: return "room " + Number;
                    case MoveTargetKind.Outside: return "outside " + Number;
                    case MoveTargetKind.Entrance: return "the entrance";
                    case MoveTargetKind.FireExit: return "fire exit " + Number;
                    case MoveTargetKind.InsideVia: return "inside through " + DoorName;
                    case MoveTargetKind.OutsideVia: return "outside through " + DoorName;
                    case MoveTargetKind.Player: return PlayerName;
                    case MoveTargetKind.Item: return ItemName;
                    case MoveTargetKind.Drone: return CargoItem.DroneName(Number);
                    case MoveTargetKind.Dock: return "the dock";
                    // Ship falls through here whether it is the threshold or further in, so both
                    // read "the ship".
                    default: return "the ship";
                }
            }
        }

        /// <summary>The phrase the command itself is named by: <c>go to room 3</c>,
        /// <c>go inside through the main entrance</c>, <c>go to player ...</c>.</summary>
        public string MoveName
        {
            get
            {
                switch (Kind)
                {
                    case MoveTargetKind.InsideVia:
                    case MoveTargetKind.OutsideVia: return "go " + DisplayName;
                    case MoveTargetKind.Player: return "go to player " + PlayerName;
                    default: return "go to " + DisplayName;
                }
            }
        }

        /// <summary>The main entrance or a fire exit, as the player reads it: <c>the main entrance</c>,
        /// <c>fire exit 2</c>.</summary>
        private string DoorName
        {
            get
            {
                // For example, InsideVia(2) reads "inside through fire exit 2", and InsideVia()
                // reads "inside through the main entrance".
                return Number == 0 ? "the main entrance" : "fire exit " + Number;
            }
        }

        private static int CheckDoor(int fireExit)
        {
            if (fireExit < 0)
            {
                // Unlike CheckNumber, zero is accepted here because it names the main entrance.
                throw new ArgumentOutOfRangeException("fireExit", "Fire exit numbers start at 1 (0 = the main entrance).");
            }
            return fireExit;
        }

        private static int CheckNumber(int number)
        {
            if (number < 1)
            {
                throw new ArgumentOutOfRangeException("number", "Target numbers start at 1.");
            }
            return number;
        }

        public bool Equals(MoveTarget other)
        {
            // The typed name is left out, so two targets for the same player or item id are equal
            // whatever name was typed. The pickup is compared through the raw field, which the
            // factories set to Scrap for every non-item.
            return Kind == other.Kind && Number == other.Number && id == other.id
                && pickup == other.pickup;
        }
        public override bool Equals(object obj)
        {
            return obj is MoveTarget && Equals((MoveTarget)obj);
        }
        public override int GetHashCode()
        {
            // Multiplication binds tighter than ^, so this is (... * 397) ^ pickup. It combines
            // exactly the fields Equals compares, so equal targets hash alike.
            return (((((int)Kind * 397) ^ Number) * 397) ^ id.GetHashCode()) * 397 ^ (int)pickup;
        }
        public static bool operator ==(MoveTarget a, MoveTarget b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(MoveTarget a, MoveTarget b)
        {
            return !a.Equals(b);
        }
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
