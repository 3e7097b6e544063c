/*
 * Binds every drone setting to a BepInEx config file, with ranges on numbers and hex strings for
 * colors, then updates old files once and drops keys that nothing binds. The constructor does all
 * the work in a fixed order. It reads the raw stored MaxHealth text before binding anything, binds
 * each section, runs the one-time migration with that raw text, and finally clears and saves the
 * file's leftover entries. Colors are kept as strings: BindColor tidies their stored form at
 * binding time, and ReadColor turns an entry into a Unity Color, falling back to the entry's
 * default when the text doesn't parse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using LCDrone.Core;
using LCDrone.Core.Modules;
using LCDrone.Core.Scanning;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LCDrone.Configuration {
    /// <summary>
    /// Each property is get-only and assigned once in the constructor, so the entry objects never
    /// change, but their Value can. MigrateOldValues and BindColor both write to Value after
    /// binding.
    /// </summary>
    public class PluginConfig {
        public ConfigEntry<int>                  MaxHealth                    { get; }
        public ConfigEntry<int>                  LostDroneRetentionQuotas     { get; }
        public ConfigEntry<int>                  ConfigVersion                { get; }
        /// <summary>
        /// Written only by MigrateOldValues, which does anything only while ConfigVersion is below
        /// 1, so later loads keep whatever that first run stored.
        /// </summary>
        public ConfigEntry<int>                  LegacyMaxHealth              { get; }
        /// <summary>
        /// Computed on every read from the current LegacyMaxHealth entry, so it follows any later
        /// change to it; how a stored value maps to the result is decided by
        /// ConfigMigrations.LegacyMaxHealthOrDefault.
        /// </summary>
        public int LegacyMaxHealthValue          => ConfigMigrations.LegacyMaxHealthOrDefault(LegacyMaxHealth.Value);
        public ConfigEntry<bool>                 UpgradesEnabled              { get; }
        public ConfigEntry<bool>                 ModulesEnabled               { get; }
        public ConfigEntry<int>                  ScannerPrice                 { get; }
        public ConfigEntry<float>                ScanBonusChance              { get; }
        public ConfigEntry<int>                  LampPrice                    { get; }
        public ConfigEntry<int>                  ReceiverPrice                { get; }
        public ConfigEntry<bool>                 TeleportWithoutReceiver      { get; }
        public ConfigEntry<int>                  TowPrice                     { get; }
        public ConfigEntry<int>                  TurretPrice                  { get; }
        public ConfigEntry<int>                  TurretAmmoPrice              { get; }
        public ConfigEntry<int>                  TurretBurstDamage            { get; }
        public ConfigEntry<int>                  TurretPlayerDamage           { get; }
        public ConfigEntry<int>                  HealthUpgradePrice           { get; }
        public ConfigEntry<int>                  SpeedUpgradePrice            { get; }
        public ConfigEntry<int>                  WeightUpgradePrice           { get; }
        public ConfigEntry<int>                  ResetUpgradePrice            { get; }
        public ConfigEntry<bool>                 ShowLabelsInFirstPerson      { get; }
        public ConfigEntry<Key>                  FloorUpKey                   { get; }
        public ConfigEntry<Key>                  FloorDownKey                 { get; }
        public ConfigEntry<bool>                 ShowRoomOutlines             { get; }
        public ConfigEntry<int>                  NumberLabelSizePercent       { get; }
        public ConfigEntry<string>               RoomNumberColor              { get; }
        public ConfigEntry<string>               RoomOutlineColor             { get; }
        public ConfigEntry<string>               OutsideNumberColor           { get; }
        public ConfigEntry<string>               CommandStationScreenColor    { get; }
        public ConfigEntry<bool>                 SonarPulse                   { get; }
        public ConfigEntry<bool>                 SonarDarkening               { get; }
        public ConfigEntry<float>                SonarViewDistance            { get; }
        public ConfigEntry<SonarQuality>         SonarQuality                 { get; }
        public ConfigEntry<string>               ThrusterPulseColor           { get; }
        public ConfigEntry<bool>                 ForestGiantInvestigatesDrone { get; }
        public ConfigEntry<bool>                 MouthDogAttacksDrone         { get; }
        public ConfigEntry<bool>                 ThumperAttacksDrone          { get; }
        public ConfigEntry<bool>                 CoilHeadStopsForDroneVision  { get; }
        public ConfigEntry<bool>                 BrackenEvadesFromDroneVision { get; }
        public ConfigEntry<bool>                 SporeLizardDefendsFromDrone  { get; }
        public ConfigEntry<bool>                 HygrodereFollowsDrone        { get; }
        public ConfigEntry<bool>                 SnareFleaAttacksDrone        { get; }
        public ConfigEntry<bool>                 BarberAttacksDrone           { get; }
        public ConfigEntry<bool>                 NutcrackerAttacksDrone       { get; }
        public ConfigEntry<bool>                 ManticoilEvadesFromDrone     { get; }
        public ConfigEntry<bool>                 RoamingLocustsFleeFromDrone  { get; }
        public ConfigEntry<bool>                 CircuitBeesAttackDrone       { get; }
        public ConfigEntry<bool>                 FeioparReactsToDroneVision   { get; }
        public ConfigEntry<bool>                 KidnapperFoxReactsToDroneVision { get; }
        public ConfigEntry<bool>                 JesterWindsUpForDrone        { get; }
        public ConfigEntry<bool>                 BaboonHawkAttacksDrone       { get; }
        public ConfigEntry<bool>                 SapsuckerAttacksDrone        { get; }
        public ConfigEntry<bool>                 OldBirdAttacksDrone          { get; }
        public ConfigEntry<bool>                 BunkerSpiderAttacksDrone     { get; }
        public ConfigEntry<bool>                 ButlerStabsDrone             { get; }

        /// <summary>
        /// Each Bind call either takes the text already stored in the file for its section and key,
        /// or adds the default given here when the key is missing.
        /// </summary>
        public PluginConfig (ConfigFile cfg) {
            // The raw MaxHealth text must be read before the Bind below. Once Bind takes a stored
            // value it removes it from the file's orphaned entries and pulls it into the 1–20
            // range, so the value as written can't be seen afterwards. The result is null when the
            // file has no such key, as on a first run.
            var storedMaxHealth = GetStoredValue(cfg, new ConfigDefinition("Drone", "MaxHealth"));
            // The range is enforced on the bound value: a stored 25 becomes 20 and a stored 0
            // becomes 1.
            MaxHealth = cfg.Bind(
                "Drone",
                "MaxHealth",
                10,
                new ConfigDescription(
                    "Maximum health of each drone. A drone is disabled and drops its cargo at 0 health.",
                    new AcceptableValueRange<int>(1, 20)
                )
            );
            // The lower bound of 1 is the only one that bites in practice, since the upper bound
            // is int.MaxValue; a stored 0 is raised to 1.
            LostDroneRetentionQuotas = cfg.Bind(
                "Drone",
                "LostDroneRetentionQuotas",
                2,
                new ConfigDescription(
                    "Number of quotas a lost drone's record is kept in the host's save. 1 removes it when the next quota starts.",
                    new AcceptableValueRange<int>(1, int.MaxValue)
                )
            );

            // A missing key binds as 0, which makes MigrateOldValues run at the end of the
            // constructor; the migration then writes 1, so it runs once per file.
            ConfigVersion   = cfg.Bind("Internal", "ConfigVersion", 0, new ConfigDescription("Used by LCDrone to update old settings once after an update. Don't change it."));
            // Bound before the migration writes to it, so the value that MigrateOldValues sets is
            // stored under Internal next to ConfigVersion.
            LegacyMaxHealth = cfg.Bind("Internal", "LegacyMaxHealth", 0, new ConfigDescription("MaxHealth before LCDrone 0.7.0, used once to update old drone saves. Don't change it."));

            // This is a plain toggle with no range. The upgrade prices below are bound whether it
            // is on or off, so their stored values survive while it is off.
            UpgradesEnabled = cfg.Bind("Upgrades", "Enabled", true, new ConfigDescription("Allow drones to be upgraded on the drone screen (upgrades, upgrade <name>). When off, bought upgrades stay saved but don't count."));
            // One range object is shared by all four upgrade prices, holding each to 0–10000
            // credits; a stored 15000 becomes 10000.
            var upgradePriceRange = new AcceptableValueRange<int>(0, 10000);
            HealthUpgradePrice = cfg.Bind("Upgrades", "HealthBasePrice",
                                          100,
                                          new ConfigDescription($"Credits for level 1 of the health upgrade (+10% max health per level). Level n costs n times this.", upgradePriceRange));
            SpeedUpgradePrice = cfg.Bind("Upgrades", "SpeedBasePrice",
                                         100,
                                         new ConfigDescription($"Credits for level 1 of the speed upgrade (+15% speed per level). Level n costs n times this.", upgradePriceRange));
            WeightUpgradePrice = cfg.Bind("Upgrades", "WeightBasePrice",
                                          100,
                                          new ConfigDescription($"Credits for level 1 of the carry weight upgrade (+10% per level). Level n costs n times this.", upgradePriceRange));
            ResetUpgradePrice = cfg.Bind("Upgrades", "ResetBasePrice",
                                         150,
                                         new ConfigDescription($"Credits for level 1 of the reset upgrade (levels 1-3: a reset gives 1 more health each; levels 4-5: one more reset charge each). Level n costs n times this.", upgradePriceRange));

            // Like the upgrade toggle, this is bound independently of the module prices below,
            // which are read and kept either way.
            ModulesEnabled = cfg.Bind("Modules", "Enabled", true, new ConfigDescription("Allow modules to be bought and installed on the drone screen (modules, module <buy|install|remove> <name>). When off, installed modules stay saved but don't work and aren't shown; all module commands are blocked."));
            // The catalog modules take their defaults from ModuleCatalog rather than literals
            // here, so a changed DefaultPrice there changes the default written for a missing key.
            var modulePriceRange = new AcceptableValueRange<int>(0, 10000);
            ScannerPrice = cfg.Bind("Modules", "ScannerPrice",
                                    ModuleCatalog.Scanner.DefaultPrice,
                                    new ConfigDescription("Credits for one scanner module (scan counts the scrap in the drone's room; rooms lists what the scans found this round).", modulePriceRange));
            LampPrice = cfg.Bind("Modules", "LampPrice",
                                 ModuleCatalog.Lamp.DefaultPrice,
                                 new ConfigDescription("Credits for one lamp module (lamp on/off switches a light on the drone's front). It takes no module slot.", modulePriceRange));
            ReceiverPrice = cfg.Bind("Modules", "ReceiverPrice",
                                     ModuleCatalog.Receiver.DefaultPrice,
                                     new ConfigDescription("Credits for one teleport receiver module. A drone with it that is off the ship at take-off is teleported to the ship for one reset charge instead of being lost, and keeps its scrap on any teleport. It can only be bought once the crew owns the ship teleporter.", modulePriceRange));
            TeleportWithoutReceiver = cfg.Bind("Modules", "TeleportWithoutReceiver",
                                               false,
                                               new ConfigDescription("Let the ship teleporter button teleport drones that have no teleport receiver (they drop their cargo where they are). Off: only drones with the teleport receiver can be teleported. Ignored while modules are switched off: then every drone can be teleported."));
            TowPrice = cfg.Bind("Modules", "TowPrice",
                                ModuleCatalog.Tow.DefaultPrice,
                                new ConfigDescription("Credits for one tow module. It goes on the drone's back slot and tows one two-handed item or body next to the normal cargo; the towed item's weight doesn't count.", modulePriceRange));
            TurretPrice = cfg.Bind("Modules", "TurretPrice",
                                   ModuleCatalog.Turret.DefaultPrice,
                                   new ConfigDescription("Credits for one turret module. It goes on the drone's top slot and, while armed (turret on), fires bursts at enemies near the drone. It never aims at players, but hits players in its line of fire.", modulePriceRange));
            // Ammo has no catalog entry, so its default is the literal 200, but it still shares
            // the module price range of 0–10000.
            TurretAmmoPrice = cfg.Bind("Modules", "TurretAmmoPrice",
                                       200,
                                       new ConfigDescription("Credits for 5 turret bursts (module buy ammo). They go into the ship's stock; " +
                                                             "turret reload on the ship fills a turret (it holds 5).", modulePriceRange));
            // Enemy damage must be at least 1 per burst, while player damage below may be 0; both
            // are capped at 100.
            TurretBurstDamage = cfg.Bind("Modules", "TurretBurstDamage",
                                         3,
                                         new ConfigDescription("Damage one turret burst does to an enemy. 3 kills a Hoarding bug or Snare flea in one burst.", new AcceptableValueRange<int>(1, 100)));
            TurretPlayerDamage = cfg.Bind("Modules", "TurretPlayerDamage",
                                          50,
                                          new ConfigDescription("Damage one turret burst does to a player in its line of fire (players have 100 health). Below 50 the game leaves a player who would die at 5 health once, so it takes more hits.", new AcceptableValueRange<int>(0, 100)));
            // A float percentage held to 0–100, so a stored 150 becomes 100 and a negative value
            // becomes 0.
            ScanBonusChance = cfg.Bind("Modules", "ScanBonusChance",
                                       10f,
                                       new ConfigDescription("Chance in percent that the first scan of a room uncovers a hidden scrap item of the moon. Each room gets one chance per round, so scanning it again doesn't reroll. 0 switches it off.", new AcceptableValueRange<float>(0f, 100f)));

            ShowLabelsInFirstPerson = cfg.Bind("Map", "ShowLabelsInFirstPerson",
                                               false,
                                               new ConfigDescription(
                                                   "Show map labels in first-person view. They remain visible on the ship monitor map either way."
                                               ));
            // Key entries are enum-typed, so the file stores the member name, such as PageUp,
            // rather than a number.
            FloorUpKey = cfg.Bind("Map", "FloorUpKey",
                                  Key.PageUp,
                                  new ConfigDescription(
                                      "Keyboard key to move one monitor floor up at the ship terminal or a Command Station. None disables it."
                                  ));
            FloorDownKey = cfg.Bind("Map", "FloorDownKey",
                                    Key.PageDown,
                                    new ConfigDescription(
                                        "Keyboard key to move one monitor floor down at the ship terminal or a Command Station. None disables it."
                                    ));
            // A plain bool; its false default keeps outlines off in a new file until the player
            // turns them on.
            ShowRoomOutlines = cfg.Bind("Map", "ShowRoomOutlines",
                                        false,
                                        new ConfigDescription("Draw a line around every room on the map, so you can see how far each numbered room reaches. Only affects your own view and applies right away. The outlines command on the drone screen switches it too."));
            // A scale in percent held to 50–200, so a stored 300 is pulled down to 200 and a
            // stored 10 is raised to 50.
            NumberLabelSizePercent = cfg.Bind("Map", "NumberLabelSizePercent",
                                              100,
                                              new ConfigDescription("Size of room and outside-point numbers as a percentage of their default size. Only affects your own view and applies right away.", new AcceptableValueRange<int>(50, 200)));
            // The three map colors go through BindColor in the Map section, which may rewrite the
            // stored text into a single-# form. The defaults given here already have that form, so
            // a fresh file stores them unchanged.
            RoomNumberColor = BindMapColor(cfg, "RoomNumberColor", "#EBEBEB", "Color of room numbers in your view, in #RRGGBB or #RRGGBBAA hex. Try #FF33CC (magenta) to stand out on both the bright green rooms and the black background. Applies right away.");
            RoomOutlineColor = BindMapColor(cfg, "RoomOutlineColor", "#999999", "Color of the room outlines (ShowRoomOutlines, the outlines command) in your view, in #RRGGBB hex. Only affects your own view and applies right away.");
            OutsideNumberColor = BindMapColor(cfg, "OutsideNumberColor", "#9E9E9E", "Color of outside-point numbers in your view, in #RRGGBB or #RRGGBBAA hex. Applies right away.");
            // This entry calls BindColor directly because it lives in the CommandStation section
            // rather than Map.
            CommandStationScreenColor = BindColor(cfg, "CommandStation", "ScreenColor", "#03E715",
                                                  "Color of the Command Station screen in your view, in #RRGGBB hex: the text is this color, the borders and background darker shades of it. The default is the ship terminal's green. Only affects your own screen and applies right away.");

            SonarPulse = cfg.Bind("Effects", "SonarPulse", true, new ConfigDescription("Show the sonar pulse when a drone near you scans: a grid sweeps over the surfaces around it and items, enemies, hazards and doors glow. Only affects your own screen."));
            SonarDarkening = cfg.Bind("Effects", "SonarDarkening", true, new ConfigDescription("Darken what the sonar pulse has passed, so the grid stands out. Turn it off to keep your normal view under the grid. Only affects your own screen."));
            // Distance in metres, held to 10–200.
            SonarViewDistance = cfg.Bind("Effects", "SonarViewDistance",
                                         40f,
                                         new ConfigDescription("How far away (m) you still see a drone's sonar pulse. It fades out over the last 10 m and isn't shown at all beyond this. Only affects your own screen.", new AcceptableValueRange<float>(10f, 200f)));
            // An enum entry like the key entries above, so the file stores the member name, such
            // as High.
            SonarQuality = cfg.Bind("Effects", "SonarQuality",
                                    LCDrone.Core.Scanning.SonarQuality.High,
                                    new ConfigDescription("How many rays your game casts to find where a sonar pulse stops at walls and doors: High (32,768 rays), Medium (8,192) or Low (2,048). Lower is cheaper on a slow PC; the pulse's edges at walls and doorways get coarser. Only affects your own screen."));
            // Bound directly through BindColor because it sits in the Effects section rather than
            // Map.
            ThrusterPulseColor = BindColor(cfg, "Effects", "ThrusterPulseColor", "#80C9FF",
                                           "Color of the drone's thruster rings and glowing panels in your view, in #RRGGBB hex. Applies right away when changed in-game.");

            // Each enemy reaction from here down is a plain on/off entry in the Enemies section
            // with no range, and every one of them defaults to true.
            ForestGiantInvestigatesDrone = cfg.Bind(
                "Enemies",
                "ForestGiantInvestigatesDrone",
                true,
                new ConfigDescription(
                    "Allow Forest Giants to investigate a visible drone's location. Giants do not attack or eat drones.")
            );
            MouthDogAttacksDrone = cfg.Bind(
                "Enemies",
                "MouthDogAttacksDrone",
                true,
                new ConfigDescription(
                    "Allow Mouth Dogs to hear the drone's noise, lunge at it, and damage it on contact.")
            );
            ThumperAttacksDrone = cfg.Bind(
                "Enemies",
                "ThumperAttacksDrone",
                true,
                new ConfigDescription(
                    "Allow Thumpers to chase drones they can see and damage them on contact.")
            );
            CoilHeadStopsForDroneVision = cfg.Bind(
                "Enemies",
                "CoilHeadStopsForDroneVision",
                true,
                new ConfigDescription("Coil Heads stop when visible in a live drone's passive camera cone; monitor focus is not required.")
            );
            BrackenEvadesFromDroneVision = cfg.Bind(
                "Enemies",
                "BrackenEvadesFromDroneVision",
                true,
                new ConfigDescription("Brackens evade when visible in a live drone's passive camera cone; drone vision does not build stare-down anger.")
            );
            SporeLizardDefendsFromDrone = cfg.Bind(
                "Enemies",
                "SporeLizardDefendsFromDrone",
                true,
                new ConfigDescription("Allow Spore Lizards to stomp or puff defensively when a drone comes close. They do not chase drones.")
            );
            HygrodereFollowsDrone = cfg.Bind(
                "Enemies",
                "HygrodereFollowsDrone",
                true,
                new ConfigDescription("Allow nearby Hygroderes to follow drones and slow them by 50% while within 4 metres. Hygroderes do not damage drones.")
            );
            SnareFleaAttacksDrone = cfg.Bind(
                "Enemies",
                "SnareFleaAttacksDrone",
                true,
                new ConfigDescription("Allow Snare Fleas to drop when a drone passes beneath them and damage it once per drop.")
            );
            BarberAttacksDrone = cfg.Bind(
                "Enemies",
                "BarberAttacksDrone",
                true,
                new ConfigDescription("Allow Barbers to snip drones within their scissor range, damaging them once per snip.")
            );
            NutcrackerAttacksDrone = cfg.Bind(
                "Enemies",
                "NutcrackerAttacksDrone",
                true,
                new ConfigDescription("Allow Nutcrackers to fire one aimed shot at moving drones they see, without chasing drones.")
            );
            ManticoilEvadesFromDrone = cfg.Bind(
                "Enemies",
                "ManticoilEvadesFromDrone",
                true,
                new ConfigDescription("Allow Manticoils to take flight or evade when a drone comes near, like they do for players.")
            );
            RoamingLocustsFleeFromDrone = cfg.Bind(
                "Enemies",
                "RoamingLocustsFleeFromDrone",
                true,
                new ConfigDescription("Allow Roaming Locusts to flee from nearby drones, like they do from players.")
            );
            CircuitBeesAttackDrone = cfg.Bind(
                "Enemies",
                "CircuitBeesAttackDrone",
                true,
                new ConfigDescription("Allow Circuit Bees to follow a drone carrying their hive and damage drones on contact.")
            );
            FeioparReactsToDroneVision = cfg.Bind(
                "Enemies",
                "FeioparReactsToDroneVision",
                true,
                new ConfigDescription("Allow stalking Feiopars to briefly startle when seen in the passive drone camera.")
            );
            KidnapperFoxReactsToDroneVision = cfg.Bind(
                "Enemies",
                "KidnapperFoxReactsToDroneVision",
                true,
                new ConfigDescription("Allow hiding Kidnapper Foxes to notice and briefly retreat from drones seen in the passive camera.")
            );
            JesterWindsUpForDrone = cfg.Bind(
                "Enemies",
                "JesterWindsUpForDrone",
                true,
                new ConfigDescription("Allow a roaming Jester that sees a drone to follow it and start cranking, as it does for a player. Once it pops it hunts players inside like vanilla; with no player to chase it goes for a drone (staying popped for it), and hits a drone it touches.")
            );
            BaboonHawkAttacksDrone = cfg.Bind(
                "Enemies",
                "BaboonHawkAttacksDrone",
                true,
                new ConfigDescription("Allow Baboon Hawks to see a drone outside as a threat: they watch it, posture and may fight it, dealing one damage per hit.")
            );
            SapsuckerAttacksDrone = cfg.Bind(
                "Enemies",
                "SapsuckerAttacksDrone",
                true,
                new ConfigDescription("Allow Sapsuckers (Giant Kiwis) to see a drone outside as a threat to their eggs and attack it, dealing three damage per peck.")
            );
            OldBirdAttacksDrone = cfg.Bind(
                "Enemies",
                "OldBirdAttacksDrone",
                true,
                new ConfigDescription("Allow Old Birds to target a drone outside and fire at it. Their missiles explode like a landmine, so one hit usually disables a drone.")
            );
            BunkerSpiderAttacksDrone = cfg.Bind(
                "Enemies",
                "BunkerSpiderAttacksDrone",
                true,
                new ConfigDescription("Allow Bunker Spiders to chase a drone they see near their nest or that flies into a web, and bite it for four damage.")
            );
            ButlerStabsDrone = cfg.Bind(
                "Enemies",
                "ButlerStabsDrone",
                true,
                new ConfigDescription("Allow Butlers to stab a drone that brushes against them (sometimes, like their stealth stab; always in berserk mode), dealing two damage.")
            );

            // Both steps run after every Bind. The migration needs MaxHealth and the Internal
            // entries to be bound. Clearing orphaned entries any earlier would throw away the
            // stored text for keys not yet bound, so those settings would come back as their
            // defaults.
            MigrateOldValues(storedMaxHealth);
            ClearUnusedEntries(cfg);
        }

        /// <summary>
        /// Shorthand for BindColor with the Map section, used by the three map colors.
        /// </summary>
        static ConfigEntry<string> BindMapColor(ConfigFile cfg, string key, string defaultValue, string description) {
            return BindColor(cfg, "Map", key, defaultValue, description);
        }

        /// <summary>
        /// Binds a hex color string and may tidy the stored text. WithHexPrefix turns a value such
        /// as ' 80C9FF' or '##80C9FF' into '#80C9FF', and that form is then written back to the
        /// entry.
        /// </summary>
        static ConfigEntry<string> BindColor(ConfigFile cfg, string section, string key, string defaultValue, string description) {
            var entry = cfg.Bind(section, key, defaultValue, description);
            // Store the value trimmed and with a single leading # when that form parses as a color
            var normalized = WithHexPrefix(entry.Value);
            // Comparing first means a value already in single-# form is left alone. Text that
            // fails to parse even after tidying, such as '#GG0000', is kept exactly as the user
            // wrote it and is left for ReadColor to handle.
            if (normalized != entry.Value && ColorUtility.TryParseHtmlString(normalized, out _)) entry.Value = normalized;
            return entry;
        }

        /// <summary>
        /// Tidies the stored text the same way BindColor does before parsing, so a stored 'EBEBEB'
        /// still reads as #EBEBEB.
        /// </summary>
        internal static Color ReadColor(ConfigEntry<string> entry) {
            // If the tidied text still fails to parse, the entry's own default string is parsed
            // instead. For example, a RoomNumberColor of '#GG0000' yields the color for #EBEBEB.
            if (!ColorUtility.TryParseHtmlString(WithHexPrefix(entry.Value), out var color)) {
                ColorUtility.TryParseHtmlString((string)entry.DefaultValue, out color);
            }
            return color;
        }

        static string WithHexPrefix(string value) {
            // Trim removes surrounding whitespace first, then TrimStart drops every leading #, and
            // exactly one is put back: ' ##FF33CC' gives '#FF33CC'.
            return "#" + value.Trim().TrimStart('#');
        }

        /// <summary>
        /// A one-time update of settings written before ConfigVersion reached 1. The method ends by
        /// writing 1, so the early return makes every later load a no-op.
        /// </summary>
        void MigrateOldValues(string storedMaxHealth) {
            if (ConfigVersion.Value >= ConfigMigrations.CurrentVersion) return;
            // The old MaxHealth is recorded from the raw file text before MaxHealth may be
            // rewritten below, so the value as written survives in LegacyMaxHealth rather than the
            // clamped or migrated one.
            LegacyMaxHealth.Value = ConfigMigrations.ParseLegacyMaxHealth(storedMaxHealth);
            // MigrateMaxHealth decides from the version and the bound value whether MaxHealth
            // should change. Only a different result is logged and stored, so an unchanged value
            // leaves the entry untouched.
            var migratedValue = ConfigMigrations.MigrateMaxHealth(ConfigVersion.Value, MaxHealth.Value);
            if (migratedValue != MaxHealth.Value) {
                Plugin.Logger.LogInfo($"Updated the old default MaxHealth {MaxHealth.Value} to the new default {migratedValue}.");
                MaxHealth.Value = migratedValue;
            }
            // Written last, after both values are set, so the file is marked as migrated only once
            // the whole update has run.
            ConfigVersion.Value = ConfigMigrations.CurrentVersion;
        }

        /// <summary>
        /// Reads one key's text from the file's orphaned entries, the values that BepInEx has
        /// loaded but not yet handed to a Bind call.
        /// </summary>
        static string? GetStoredValue(ConfigFile cfg, ConfigDefinition definition) {
            try {
                // OrphanedEntries is looked up as a non-public instance property by reflection. If
                // the property is absent or isn't the expected dictionary type, the pattern match
                // fails and null is returned, just as when the key isn't stored.
                var orphanedEntriesProperty = cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
                if ((orphanedEntriesProperty?.GetValue(cfg)) is Dictionary<ConfigDefinition, string> orphanedEntries &&
                    orphanedEntries.TryGetValue(definition, out var storedValue)) {
                    return storedValue;
                }
            }
            catch (System.Exception e) {
                // Any reflection failure is logged as a warning and treated like a missing key.
                // The constructor carries on, and the migration receives null.
                Plugin.Logger.LogWarning($"Couldn't read the stored {definition.Key} before binding it: {e.Message}");
            }
            // Null here means either no stored text or no readable dictionary; callers can't tell
            // the two apart.
            return null;
        }

        /// <summary>
        /// Removes every key still in the orphaned entries, that is, each key in the file that no
        /// Bind in the constructor claimed.
        /// </summary>
        void ClearUnusedEntries(ConfigFile cfg) {
            var orphanedEntriesProperty = cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            // Uses the same non-public property that GetStoredValue reads, but without its null
            // checks or try/catch.
            var orphanedEntries = (Dictionary<ConfigDefinition, string>)orphanedEntriesProperty.GetValue(cfg);
            orphanedEntries.Clear();
            // Once the orphaned entries are cleared, Save writes only the bound entries. The
            // unused keys disappear from the file on disk, and any values set by the migration or
            // BindColor are kept.
            cfg.Save();
        }
    }
}
