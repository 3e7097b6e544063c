/*
 * Defines the seven hull slot indices, with their kinds, display names and transform names, and
 * gathers every sentence the module commands show the player. ModuleSlots maps an index to a kind,
 * a name and a transform through parallel arrays and switches, and keeps the lamp slot out of the
 * per-drone limit. ModuleText builds its lines from a bay, a module definition, a drone id and
 * refusal codes. Several of its messages read ModuleSlots and ModuleInventory constants, so the
 * text follows those limits.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Modules
{
    // Resting places on the hull, one per module.
    public static class ModuleSlots
    {
        public const int FrontLeft = 0;

        public const int FrontRight = 1;

        public const int BackLeft = 2;

        public const int BackRight = 3;

        public const int Top = 4;

        public const int Back = 5;

        // The lamp goes beside its light. Not a corner.
        public const int Lamp = 6;

        /// <summary>
        /// Count is one past the last index. It bounds IsValid and both name arrays, which need one
        /// entry per slot.
        /// </summary>
        public const int Count = 7;

        // The lamp doesn't count towards this.
        public const int MaxModulesPerDrone = 4;

        public static bool IsValid(int slot)
        {
            return slot >= 0 && slot < Count;
        }

        /// <summary>
        /// Only 4, 5 and 6 have kinds of their own. 0 to 3 are corners, and so is any out-of-range
        /// value, since the default branch does not check validity.
        /// </summary>
        public static ModuleSlotKind KindOf(int slot)
        {
            switch (slot)
            {
                case Top:
                    return ModuleSlotKind.Top;
                case Back:
                    return ModuleSlotKind.Back;
                case Lamp:
                    return ModuleSlotKind.Lamp;
                default:
                    return ModuleSlotKind.Corner;
            }
        }

        // Every slot but the lamp.
        public static bool CountsTowardsLimit(int slot)
        {
            // Out-of-range values give false, so they never count against MaxModulesPerDrone.
            return IsValid(slot) && slot != Lamp;
        }

        /// <summary>
        /// Indexed by slot number, so the order must match the constants above: index 6 is the
        /// lamp.
        /// </summary>
        private static readonly string[] names = { "front left", "front right", "back left", "back right", "top", "back", "lamp" };

        // Like TransformName: only the lamp has no place of its own.
        public static bool HasLook(int slot) { return TransformName(slot).Length > 0; }

        /// <summary>
        /// Returns "unknown" instead of throwing for an index outside 0 to 6.
        /// </summary>
        public static string Name(int slot)
        {
            return IsValid(slot) ? names[slot] : "unknown";
        }

        /// <summary>
        /// Indexed the same way as names. The empty last entry is what makes HasLook false for the
        /// lamp.
        /// </summary>
        private static readonly string[] transformNames = {
            "ModuleSlot_FL", "ModuleSlot_FR", "ModuleSlot_BL", "ModuleSlot_BR",
            "ModuleSlot_Top", "ModuleSlot_Back", ""
        };

        // The transform a module stands on, by name. "" = no place of its
        // own: the lamp rides with its light.
        public static string TransformName(int slot)
        {
            // Invalid slots also give "", so HasLook is false for them too.
            return IsValid(slot) ? transformNames[slot] : "";
        }
    }

    // Every sentence the module commands say, as text.
    public static class ModuleText
    {
        public const string SwitchedOff =
            "Modules are switched off by the host.";

        public const string NoneAvailable =
            "No modules are available yet.";

        public const string NoBay =
            "This drone has no module bay.";

        public const string Footer = "Fit with: module install d<n> <name>";

        public const string Usage = "Usage: module <buy|install|remove> <name>";

        // `help` topic "module".
        public static string[] FormatHelp()
        {
            // Each string is one output line. ModuleCommands reports all but the last and returns
            // the last as the result. The limit line reads MaxModulesPerDrone, so it prints "Up to
            // 4 modules".
            return new[]
            {
                "Module commands:",
                "modules - List prices, stock and drones.",
                "module buy <name> - Buy one into the stock.",
                "module install d<n> <name> - Fit it, free.",
                "module remove d<n> <name> - Back to the stock.",
                "Up to " + ModuleSlots.MaxModulesPerDrone + " modules, one each; " + "lamp" + " takes no slot.",
                "The drone has to be on the ship and idle.",
                "scan, rooms - Room scrap counts (scanner).",
                "lamp on/off - Switch the light (lamp).",
                "receiver - Home at take-off. Needs teleporter.",
                "tow - Tow a two-handed item or body (tow).",
                "turret on/off - Shoot enemies (turret).", "turret reload - Load from module buy ammo.",
            };
        }

        // modules.
        public static List<string> FormatList(IDroneModuleBay bay)
        {
            // The header shows the bay's credits. One line per catalog module follows, in catalog
            // order, then the ammo line and the footer, so the list always has at least three
            // lines.
            var lines = new List<string>
            {
                string.Format("Modules ({0} credits):", bay.Credits)
            };
            foreach (ModuleDefinition definition in ModuleCatalog.All)
            {
                var line = new System.Text.StringBuilder(string.Format(
                    "{0} - {1}, stock {2}",
                    definition.Id,
                    bay.GetPrice(definition),
                    bay.Stock.CountOf(definition)));

                // Each drone id is added as "d" plus the id. A module priced 60, with 2 in stock
                // and fitted to drones 1 and 3, reads "<id> - 60, stock 2, on d1 d3". With no
                // drones, the ", on" part is left out.
                IReadOnlyList<int> drones = bay.DronesWith(definition);
                if (drones.Count > 0)
                {
                    line.Append(", on");
                    foreach (int droneId in drones)
                    {
                        line.Append(" d").Append(droneId);
                    }
                }
                lines.Add(line.ToString());
            }
            lines.Add(AmmoLine(bay));
            lines.Add(Footer);
            return lines;
        }

        public static string AmmoLine(IDroneModuleBay bay)
        {
            // Uses the pack price and the bay's ammo stock: price 30 and stock 10 give "ammo - 30
            // per 5, stock 10".
            return string.Format(
                "{0} - {1} per {2}, stock {3}",
                "ammo",
                bay.AmmoPackPrice,
                5,
                bay.AmmoStock.Count);
        }

        public static string BoughtAmmo(int price, int stock)
        {
            return string.Format(
                "Bought {0} turret bursts (-{1} credits). Ammo in stock: {2}.",
                5,
                price,
                stock);
        }

        public static string AmmoRefused(ModuleRefusal refusal, int price, int credits)
        {
            // Only SwitchedOff, NotEnoughCredits and StockFull have their own ammo wording. Any
            // other refusal gets a generic sentence.
            switch (refusal)
            {
                case ModuleRefusal.SwitchedOff:
                    return SwitchedOff;
                case ModuleRefusal.NotEnoughCredits:
                    return string.Format(
                        "Not enough credits: {0} bursts cost {1}, you have {2}.",
                        5,
                        price,
                        credits);
                case ModuleRefusal.StockFull:
                    return string.Format(
                        "The stock can't hold more than {0} bursts.",
                        500);
                default:
                    return "That didn't work for the ammo.";
            }
        }

        public static string Bought(ModuleDefinition definition, int price, int stock)
        {
            return string.Format(
                "Bought {0} (-{1} credits). In stock: {2}.",
                definition.Id,
                price,
                stock);
        }

        public static string BoughtTurret(int price, int stock, int ammoStock)
        {
            // Joins two formatted halves. The first ends with a space so the two sentences stay
            // apart.
            return string.Format(
                    "Bought {0} (-{1} credits). In stock: {2}. ",
                    "turret",
                    price,
                    stock)
                + string.Format(
                    "It comes with {0} bursts (ammo in stock: {1}).",
                    5,
                    ammoStock);
        }

        public static string InstalledTurret(int droneId, int slot, int loaded)
        {
            string position = Installed(ModuleCatalog.Turret, droneId, slot);
            // An empty turret points the player to the ammo command, built from
            // ModuleCommands.Buy: loaded 0 ends with "Loaded 0/5 bursts: module buy ammo.".
            if (loaded <= 0)
            {
                return string.Format(
                    "{0} Loaded 0/{1} bursts: {2} {3}.",
                    position,
                    5,
                    ModuleCommands.Buy,
                    "ammo");
            }
            return string.Format(
                "{0} Loaded {1}/{2} bursts.",
                position,
                loaded,
                5);
        }

        public static string Installed(ModuleDefinition definition, int droneId, int slot)
        {
            // The lamp slot and invalid slots have no look, so the message drops the bracketed
            // slot name. Otherwise slot 4 gives "(top)".
            if (!ModuleSlots.HasLook(slot))
            {
                return string.Format("Installed {0} on drone {1}.", definition.Id, droneId);
            }
            return string.Format(
                "Installed {0} on drone {1} ({2}).",
                definition.Id,
                droneId,
                ModuleSlots.Name(slot));
        }

        public static string Removed(ModuleDefinition definition, int droneId, int stock)
        {
            return string.Format(
                "Removed {0} from drone {1}. In stock: {2}.",
                definition.Id,
                droneId,
                stock);
        }

        // The command went to one drone but named another.
        public static string OtherDrone(int droneId, string typed)
        {
            // The typed drone word is lowercased, so "D2" shows as "d2".
            return string.Format(
                "This went to drone {0} but names {1}. Name one drone.",
                droneId,
                typed.ToLowerInvariant());
        }

        public static string UnknownModule(string typed)
        {
            // With an empty catalog, the no-modules text is returned instead of the unknown-name
            // hint.
            if (ModuleCatalog.All.Count == 0)
            {
                return NoneAvailable;
            }
            return "No module named '" + typed + "'. "
                + "Type " + ModuleCommands.Modules + " for the list.";
        }

        public static string Refused(
            ModuleRefusal refusal,
            ModuleDefinition definition,
            int droneId,
            int price = 0,
            int credits = 0)
        {
            // price and credits default to 0 and are read only by NotEnoughCredits, so install and
            // uninstall can leave them out. Every other case uses the definition, the drone id or
            // a limit constant.
            switch (refusal)
            {
                case ModuleRefusal.SwitchedOff:
                    return SwitchedOff;
                case ModuleRefusal.NotEnoughCredits:
                    return string.Format(
                        "Not enough credits: {0} costs {1}, you have {2}.",
                        definition.Id,
                        price,
                        credits);
                case ModuleRefusal.StockFull:
                    // The cap comes from ModuleInventory.MaxPerModule, so this reads "more than 99
                    // <id>".
                    return string.Format(
                        "The stock can't hold more than {0} {1}.",
                        ModuleInventory.MaxPerModule,
                        definition.Id);
                case ModuleRefusal.NotOnShip:
                    return string.Format(
                        "Drone {0} has to be on the ship for that.",
                        droneId);
                case ModuleRefusal.Busy:
                    return string.Format(
                        "Drone {0} is busy: stop it first.",
                        droneId);
                case ModuleRefusal.NotInStock:
                    return "No " + definition.Id + " in stock. "
                        + "Buy one: module buy " + definition.Id;
                case ModuleRefusal.AlreadyInstalled:
                    return string.Format(
                        "Drone {0} already has {1}.",
                        droneId,
                        definition.Id);
                case ModuleRefusal.DroneFull:
                    // Names the per-drone limit, which leaves the lamp out of the count.
                    return string.Format(
                        "Drone {0} already carries {1} modules.",
                        droneId,
                        ModuleSlots.MaxModulesPerDrone);
                case ModuleRefusal.SlotTaken:
                {
                    // A specific kind says where. The default is a corner.
                    if (definition.SlotKind == ModuleSlotKind.Corner)
                    {
                        return string.Format(
                            "Drone {0} has no free corner slot.",
                            droneId);
                    }
                    return string.Format(
                        "The {0} slot of drone {1} is taken.",
                        SlotKindName(definition.SlotKind),
                        droneId);
                }
                case ModuleRefusal.NotInstalled:
                    return string.Format(
                        "Drone {0} doesn't have {1}.",
                        droneId,
                        definition.Id);
                case ModuleRefusal.NeedsShipTeleporter:
                    return "The " + definition.Id + " needs the ship teleporter. "
                        + "Buy that first.";
                default:
                    // Any refusal without a case here, None included, gets a generic sentence
                    // naming the module.
                    return "That didn't work for " + definition.Id + ".";
            }
        }

        /// <summary>
        /// Lower-case words for the slot-taken message. Anything that is not Top, Back or Lamp is
        /// called a corner.
        /// </summary>
        private static string SlotKindName(ModuleSlotKind kind)
        {
            switch (kind)
            {
                case ModuleSlotKind.Top:
                    return "top";
                case ModuleSlotKind.Back:
                    return "back";
                case ModuleSlotKind.Lamp:
                    return "lamp";
                default:
                    return "corner";
            }
        }
    }
}
