/*
 * Binds every LCDrone setting to the BepInEx config file and exposes each one as a ConfigEntry
 * that other code reads for current values. The constructor runs in a fixed order. It first
 * captures the raw stored MaxHealth text, then binds all entries, then runs a one-time migration,
 * and finally deletes every key in the file that no Bind call claimed before saving. Color
 * settings are stored as hex strings. BindColor tidies their prefix when the file is loaded, and
 * ReadMapColor turns them into a Unity Color with a fallback to the default. The private
 * OrphanedEntries property of ConfigFile is reached by reflection both to read the stored value
 * and to clear the unused ones.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using LCDrone.Core;
using LCDrone.Core.Modules;
using LCDrone.Core.Scanning;
using UnityEngine;

namespace LCDrone.Configuration;

/// <summary>
/// Holds one ConfigEntry per setting, each assigned once in the constructor. Callers read .Value
/// each time they need a setting, so edits made while the game runs are picked up without
/// rebinding.
/// </summary>
public class PluginConfig
{
    public ConfigEntry<int> MaxHealth { get; }
    public ConfigEntry<int> ConfigVersion { get; }
    /// <summary>
    /// Holds a value written by MigrateOldValues on the first migration. It is kept in the Internal
    /// section alongside ConfigVersion.
    /// </summary>
    public ConfigEntry<int> LegacyMaxHealth { get; }

    /// <summary>
    /// Passes the stored number through ConfigMigrations rather than returning
    /// LegacyMaxHealth.Value directly.
    /// </summary>
    public int LegacyMaxHealthValue => ConfigMigrations.LegacyMaxHealthOrDefault(LegacyMaxHealth.Value);

    public ConfigEntry<bool> UpgradesEnabled { get; }

    public ConfigEntry<bool> ModulesEnabled { get; }
    public ConfigEntry<int> ScannerPrice { get; }
    public ConfigEntry<float> ScanBonusChance { get; }
    public ConfigEntry<int> LampPrice { get; }
    public ConfigEntry<int> ReceiverPrice { get; }
    public ConfigEntry<bool> TeleportWithoutReceiver { get; }
    public ConfigEntry<int> TowPrice { get; }
    public ConfigEntry<int> TurretPrice { get; }
    public ConfigEntry<int> TurretAmmoPrice { get; }
    public ConfigEntry<int> TurretBurstDamage { get; }
    public ConfigEntry<int> TurretPlayerDamage { get; }
    public ConfigEntry<int> HealthUpgradePrice { get; }
    public ConfigEntry<int> SpeedUpgradePrice { get; }
    public ConfigEntry<int> WeightUpgradePrice { get; }
    public ConfigEntry<int> ResetUpgradePrice { get; }
    public ConfigEntry<bool> ShowLabelsInFirstPerson { get; }
    public ConfigEntry<bool> ShowRoomOutlines { get; }
    public ConfigEntry<int> NumberLabelSizePercent { get; }
    public ConfigEntry<string> RoomNumberColor { get; }
    public ConfigEntry<string> RoomOutlineColor { get; }
    public ConfigEntry<string> OutsideNumberColor { get; }
    public ConfigEntry<string> CommandStationScreenColor { get; }
    public ConfigEntry<bool> SonarPulse { get; }
    public ConfigEntry<bool> SonarDarkening { get; }
    public ConfigEntry<float> SonarViewDistance { get; }
    /// <summary>
    /// The property has the same name as its enum type. Because of this, the constructor has to
    /// spell out the enum's full namespace when it gives the default.
    /// </summary>
    public ConfigEntry<SonarQuality> SonarQuality { get; }
    public ConfigEntry<bool> ForestGiantInvestigatesDrone { get; }
    public ConfigEntry<bool> MouthDogAttacksDrone { get; }
    public ConfigEntry<bool> ThumperAttacksDrone { get; }
    public ConfigEntry<bool> CoilHeadStopsForDroneVision { get; }
    public ConfigEntry<bool> BrackenEvadesFromDroneVision { get; }
    public ConfigEntry<bool> SporeLizardDefendsFromDrone { get; }
    public ConfigEntry<bool> HygrodereFollowsDrone { get; }
    public ConfigEntry<bool> SnareFleaAttacksDrone { get; }
    public ConfigEntry<bool> BarberAttacksDrone { get; }
    public ConfigEntry<bool> NutcrackerAttacksDrone { get; }
    public ConfigEntry<bool> ManticoilEvadesFromDrone { get; }
    public ConfigEntry<bool> RoamingLocustsFleeFromDrone { get; }
    public ConfigEntry<bool> CircuitBeesAttackDrone { get; }
    public ConfigEntry<bool> FeioparReactsToDroneVision { get; }
    public ConfigEntry<bool> KidnapperFoxReactsToDroneVision { get; }

    /// <summary>
    /// A single ConfigFile is expected per instance. Each Bind call registers its key, so any later
    /// step that relies on "unbound" keys must run after every Bind below.
    /// </summary>
    public PluginConfig(ConfigFile cfg)
    {
        // The stored text is read before MaxHealth is bound. This lets the migration see the value
        // as written in the file, not the bound entry, which is held to 1–20. It is null when the
        // file has no such key or the reflection read fails.
        string storedMaxHealth = GetStoredValue(cfg, new ConfigDefinition("Drone", "MaxHealth"));
        MaxHealth = cfg.Bind("Drone", "MaxHealth", 10, new ConfigDescription(
            "Maximum health of each drone. A drone is disabled and drops its cargo at 0 health.", new AcceptableValueRange<int>(1, 20)));
        ConfigVersion = cfg.Bind("Internal", "ConfigVersion", 0, new ConfigDescription("Used by LCDrone to update old settings once after an update. Don't change it."));
        LegacyMaxHealth = cfg.Bind("Internal", "LegacyMaxHealth", 0, new ConfigDescription("MaxHealth before LCDrone 0.7.0, used once to update old drone saves. Don't change it."));
        UpgradesEnabled = cfg.Bind("Upgrades", "Enabled", true,
            "Allow drones to be upgraded on the drone screen (upgrades, upgrade <name>). When off, bought upgrades stay saved but don't count.");
        // A single range object is shared by every price entry, limiting each one to 0–10000
        // credits.
        var price = new AcceptableValueRange<int>(0, 10000);
        HealthUpgradePrice = cfg.Bind("Upgrades", "HealthBasePrice", 100,
            new ConfigDescription("Credits for level 1 of the health upgrade (+10% max health per level). Level n costs n times this.", price));
        SpeedUpgradePrice = cfg.Bind("Upgrades", "SpeedBasePrice", 100,
            new ConfigDescription("Credits for level 1 of the speed upgrade (+15% speed per level). Level n costs n times this.", price));
        WeightUpgradePrice = cfg.Bind("Upgrades", "WeightBasePrice", 100,
            new ConfigDescription("Credits for level 1 of the carry weight upgrade (+10% per level). Level n costs n times this.", price));
        ResetUpgradePrice = cfg.Bind("Upgrades", "ResetBasePrice", 150,
            new ConfigDescription("Credits for level 1 of the reset upgrade (levels 1-3: a reset gives 1 more health each; " +
                "levels 4-5: one more reset charge each). Level n costs n times this.", price));
        ModulesEnabled = cfg.Bind("Modules", "Enabled", true,
            "Allow modules to be bought and installed on the drone screen (modules, module <buy|install|remove> <name>). When off, installed modules stay saved but don't work and aren't shown; all module commands are blocked.");
        // Module prices take their defaults from ModuleCatalog, so the config default matches the
        // catalog's default price.
        ScannerPrice = cfg.Bind("Modules", "ScannerPrice", ModuleCatalog.Scanner.DefaultPrice,
            new ConfigDescription("Credits for one scanner module (scan counts the scrap in the drone's room; rooms lists what the scans found this round).", price));
        LampPrice = cfg.Bind("Modules", "LampPrice", ModuleCatalog.Lamp.DefaultPrice,
            new ConfigDescription("Credits for one lamp module (lamp on/off switches a light on the drone's front). It takes no module slot.", price));
        ReceiverPrice = cfg.Bind("Modules", "ReceiverPrice", ModuleCatalog.Receiver.DefaultPrice,
            new ConfigDescription("Credits for one teleport receiver module. A drone with it that is off the ship at take-off is teleported to the " +
                "ship for one reset charge instead of being lost, and keeps its scrap on any teleport. It can only be bought once the crew owns " +
                "the ship teleporter.", price));
        TeleportWithoutReceiver = cfg.Bind("Modules", "TeleportWithoutReceiver", false,
            "Let the ship teleporter button teleport drones that have no teleport receiver (they drop their cargo where they are). Off: only drones " +
            "with the teleport receiver can be teleported. Ignored while modules are switched off: then every drone can be teleported.");
        TowPrice = cfg.Bind("Modules", "TowPrice", ModuleCatalog.Tow.DefaultPrice,
            new ConfigDescription("Credits for one tow module. It goes on the drone's back slot and tows one two-handed item or body next to the " +
                "normal cargo; the towed item's weight doesn't count.", price));
        TurretPrice = cfg.Bind("Modules", "TurretPrice", ModuleCatalog.Turret.DefaultPrice,
            new ConfigDescription("Credits for one turret module. It goes on the drone's top slot and, while armed (turret on), fires bursts at " +
                "enemies near the drone. It never aims at players, but hits players in its line of fire.", price));
        TurretAmmoPrice = cfg.Bind("Modules", "TurretAmmoPrice", 200,
            new ConfigDescription("Credits for 5 turret bursts (module buy ammo). They go into the ship's stock; " +
                "turret reload on the ship fills a turret (it holds 5).", price));
        TurretBurstDamage = cfg.Bind("Modules", "TurretBurstDamage", 3,
            new ConfigDescription(
                "Damage one turret burst does to an enemy. 3 kills a Hoarding bug or Snare flea in one burst.", new AcceptableValueRange<int>(1, 100)));
        TurretPlayerDamage = cfg.Bind("Modules", "TurretPlayerDamage", 50,
            new ConfigDescription(
                "Damage one turret burst does to a player in its line of fire (players have 100 health). Below " +
                "50 the game leaves a player who would die at 5 health once, so it takes more hits.", new AcceptableValueRange<int>(0, 100)));
        ScanBonusChance = cfg.Bind("Modules", "ScanBonusChance", 10f,
            new ConfigDescription(
                "Chance in percent that the first scan of a room uncovers a hidden scrap item of the moon. Each room gets one chance per round, so scanning it again doesn't reroll. 0 switches it off.",
                new AcceptableValueRange<float>(0f, 100f)));
        ShowLabelsInFirstPerson = cfg.Bind("Map", "ShowLabelsInFirstPerson", false,
            "Show map labels in first-person view. They remain visible on the ship monitor map either way.");
        ShowRoomOutlines = cfg.Bind("Map", "ShowRoomOutlines", false,
            "Draw a line around every room on the map, so you can see how far each numbered room reaches. Only affects your own view and applies " +
            "right away. The outlines command on the drone screen switches it too.");
        NumberLabelSizePercent = cfg.Bind("Map", "NumberLabelSizePercent", 100,
            new ConfigDescription(
                "Size of room and outside-point numbers as a percentage of their default size. Only affects your own view and applies right away.",
                new AcceptableValueRange<int>(50, 200)));
        // The three map colors go through BindMapColor, which fixes the section to "Map". The
        // Command Station color uses BindColor directly because it lives in its own section.
        RoomNumberColor = BindMapColor(cfg, "RoomNumberColor", "#EBEBEB",
            "Color of room numbers in your view, in #RRGGBB or #RRGGBBAA hex. Try #FF33CC (magenta) to stand out on both the bright green rooms and the black background. Applies right away.");
        RoomOutlineColor = BindMapColor(cfg, "RoomOutlineColor", "#999999",
            "Color of the room outlines (ShowRoomOutlines, the outlines command) in your view, in #RRGGBB hex. Only affects your own view and applies right away.");
        OutsideNumberColor = BindMapColor(cfg, "OutsideNumberColor", "#9E9E9E",
            "Color of outside-point numbers in your view, in #RRGGBB or #RRGGBBAA hex. Applies right away.");
        CommandStationScreenColor = BindColor(cfg, "CommandStation", "ScreenColor", "#03E715",
            "Color of the Command Station screen in your view, in #RRGGBB hex: the text is this color, the borders and background darker shades of it. " +
            "The default is the ship terminal's green. Only affects your own screen and applies right away.");
        SonarPulse = cfg.Bind("Effects", "SonarPulse", true,
            "Show the sonar pulse when a drone near you scans: a grid sweeps over the surfaces around it and items, enemies, hazards and doors glow. Only affects your own screen.");
        SonarDarkening = cfg.Bind("Effects", "SonarDarkening", true,
            "Darken what the sonar pulse has passed, so the grid stands out. Turn it off to keep your normal view under the grid. Only affects your own screen.");
        SonarViewDistance = cfg.Bind("Effects", "SonarViewDistance", 40f,
            new ConfigDescription(
                "How far away (m) you still see a drone's sonar pulse. It fades out over the last 10 m and isn't shown at all beyond this. Only affects your own screen.",
                new AcceptableValueRange<float>(10f, 200f)));
        // The full namespace is needed here because the name SonarQuality inside this class refers
        // to the property, not the enum.
        SonarQuality = cfg.Bind("Effects", "SonarQuality", LCDrone.Core.Scanning.SonarQuality.High,
            "How many rays your game casts to find where a sonar pulse stops at walls and doors: High (32,768 rays), Medium (8,192) or Low (2,048). " +
            "Lower is cheaper on a slow PC; the pulse's edges at walls and doorways get coarser. Only affects your own screen.");
        ForestGiantInvestigatesDrone = cfg.Bind("Enemies", "ForestGiantInvestigatesDrone", true,
            "Allow Forest Giants to investigate a visible drone's location. Giants do not attack or eat drones.");
        MouthDogAttacksDrone = cfg.Bind("Enemies", "MouthDogAttacksDrone", true,
            "Allow Mouth Dogs to hear the drone's noise, lunge at it, and damage it on contact.");
        ThumperAttacksDrone = cfg.Bind("Enemies", "ThumperAttacksDrone", true,
            "Allow Thumpers to chase drones they can see and damage them on contact.");
        CoilHeadStopsForDroneVision = cfg.Bind("Enemies", "CoilHeadStopsForDroneVision", true,
            "Coil Heads stop when visible in a live drone's passive camera cone; monitor focus is not required.");
        BrackenEvadesFromDroneVision = cfg.Bind("Enemies", "BrackenEvadesFromDroneVision", true,
            "Brackens evade when visible in a live drone's passive camera cone; drone vision does not build stare-down anger.");
        SporeLizardDefendsFromDrone = cfg.Bind("Enemies", "SporeLizardDefendsFromDrone", true,
            "Allow Spore Lizards to stomp or puff defensively when a drone comes close. They do not chase drones.");
        HygrodereFollowsDrone = cfg.Bind("Enemies", "HygrodereFollowsDrone", true,
            "Allow nearby Hygroderes to follow drones and slow them by 50% while within 4 metres. Hygroderes do not damage drones.");
        SnareFleaAttacksDrone = cfg.Bind("Enemies", "SnareFleaAttacksDrone", true,
            "Allow Snare Fleas to drop when a drone passes beneath them and damage it once per drop.");
        BarberAttacksDrone = cfg.Bind("Enemies", "BarberAttacksDrone", true,
            "Allow Barbers to snip drones within their scissor range, damaging them once per snip.");
        NutcrackerAttacksDrone = cfg.Bind("Enemies", "NutcrackerAttacksDrone", true,
            "Allow Nutcrackers to fire one aimed shot at moving drones they see, without chasing drones.");
        ManticoilEvadesFromDrone = cfg.Bind("Enemies", "ManticoilEvadesFromDrone", true,
            "Allow Manticoils to take flight or evade when a drone comes near, like they do for players.");
        RoamingLocustsFleeFromDrone = cfg.Bind("Enemies", "RoamingLocustsFleeFromDrone", true,
            "Allow Roaming Locusts to flee from nearby drones, like they do from players.");
        CircuitBeesAttackDrone = cfg.Bind("Enemies", "CircuitBeesAttackDrone", true,
            "Allow Circuit Bees to follow a drone carrying their hive and damage drones on contact.");
        FeioparReactsToDroneVision = cfg.Bind("Enemies", "FeioparReactsToDroneVision", false,
            "Allow stalking Feiopars to briefly startle when seen in the passive drone camera.");
        KidnapperFoxReactsToDroneVision = cfg.Bind("Enemies", "KidnapperFoxReactsToDroneVision", false,
            "Allow hiding Kidnapper Foxes to notice and briefly retreat from drones seen in the passive camera.");
        // The migration runs after all binds because it reads and writes MaxHealth, ConfigVersion
        // and LegacyMaxHealth.
        MigrateOldValues(storedMaxHealth);
        // This must come last. Clearing the orphaned entries before some key was bound would
        // discard that key's stored value, and the key would start at its default.
        ClearUnusedEntries(cfg);
    }

    /// <summary>
    /// A shortcut that puts a color entry in the "Map" section.
    /// </summary>
    private static ConfigEntry<string> BindMapColor(ConfigFile cfg, string key, string defaultValue, string description)
    {
        return BindColor(cfg, "Map", key, defaultValue, description);
    }

    /// <summary>
    /// Binds a string color setting and repairs a missing or repeated '#' in the stored text. For
    /// example, a stored "FF33CC" or " ##FF33CC" becomes "#FF33CC" and is written back to the
    /// entry.
    /// </summary>
    private static ConfigEntry<string> BindColor(ConfigFile cfg, string section, string key, string defaultValue, string description)
    {
        ConfigEntry<string> entry = cfg.Bind(section, key, defaultValue, description);
        string normalized = WithHexPrefix(entry.Value);
        // The value is written back only when normalizing changed it and the result parses as a
        // color. Text that still fails to parse is left as the user wrote it, and ReadMapColor
        // falls back to the default when it is read.
        if (normalized != entry.Value && ColorUtility.TryParseHtmlString(normalized, out _))
        {
            entry.Value = normalized;
        }
        return entry;
    }

    /// <summary>
    /// Converts a color entry to a Unity Color each time it is called, so a changed setting applies
    /// on the next read. The value is read with a '#' prefix added, so "EBEBEB" and "#EBEBEB" give
    /// the same color.
    /// </summary>
    internal static Color ReadMapColor(ConfigEntry<string> entry)
    {
        // Text that is not valid hex after the prefix, such as "zzz" (read as "#zzz"), fails to
        // parse. In that case the entry's DefaultValue is parsed instead, so RoomNumberColor would
        // give the color of "#EBEBEB".
        if (!ColorUtility.TryParseHtmlString(WithHexPrefix(entry.Value), out Color color))
        {
            ColorUtility.TryParseHtmlString((string)entry.DefaultValue, out color);
        }
        return color;
    }

    /// <summary>
    /// Trims surrounding whitespace, removes every leading '#', then adds exactly one. For example,
    /// " #03E715 " becomes "#03E715", and "##999999" becomes "#999999".
    /// </summary>
    private static string WithHexPrefix(string value)
    {
        return "#" + value.Trim().TrimStart('#');
    }

    /// <summary>
    /// Runs only while ConfigVersion is below 1. Because ConfigVersion defaults to 0, this covers
    /// both an older file and a fresh file on its first load. Setting the version to 1 at the end
    /// makes every later launch return early.
    /// </summary>
    private void MigrateOldValues(string storedMaxHealth)
    {
        if (ConfigVersion.Value >= 1)
        {
            return;
        }
        // Saves the legacy MaxHealth, parsed from the raw text captured before binding, so later
        // code can still use it through LegacyMaxHealthValue after MaxHealth has been changed.
        LegacyMaxHealth.Value = ConfigMigrations.ParseLegacyMaxHealth(storedMaxHealth);
        // ConfigMigrations decides the new MaxHealth from the version and the current value.
        // MaxHealth is written and a log line is added only when that result differs, so a value
        // that needs no change is left untouched.
        int migrated = ConfigMigrations.MigrateMaxHealth(ConfigVersion.Value, MaxHealth.Value);
        if (migrated != MaxHealth.Value)
        {
            Plugin.Logger.LogInfo($"Updated the old default MaxHealth {MaxHealth.Value} to the new default {migrated}.");
            MaxHealth.Value = migrated;
        }
        // This is set after the other writes, so the migration is marked as done only once
        // LegacyMaxHealth and MaxHealth have been updated.
        ConfigVersion.Value = 1;
    }

    /// <summary>
    /// Looks up the stored text of a key in the file that has not yet been bound, read from
    /// ConfigFile's non-public OrphanedEntries dictionary.
    /// </summary>
    private static string GetStoredValue(ConfigFile cfg, ConfigDefinition definition)
    {
        try
        {
            // The property is looked up by name via reflection. If it is missing or is not a
            // Dictionary<ConfigDefinition, string>, the pattern match fails and the method returns
            // null.
            PropertyInfo property = cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            if (property?.GetValue(cfg) is Dictionary<ConfigDefinition, string> stored && stored.TryGetValue(definition, out string value))
            {
                return value;
            }
        }
        catch (System.Exception exception)
        {
            // Any exception from the reflection is logged as a warning and not thrown, so the
            // config still loads and the caller receives null.
            Plugin.Logger.LogWarning($"Couldn't read the stored {definition.Key} before binding it: {exception.Message}");
        }
        // Null means there is no stored value, whether because the key is absent, the dictionary
        // could not be read, or an exception occurred.
        return null;
    }

    /// <summary>
    /// Removes every key still held as orphaned once all binds are done. These are keys in the file
    /// that no Bind call in this class claimed. Saving then rewrites the file without them.
    /// </summary>
    private void ClearUnusedEntries(ConfigFile cfg)
    {
        // Uses the same non-public property that GetStoredValue reads. Here the result is not
        // null-checked, unlike in GetStoredValue.
        PropertyInfo property = cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
        var stored = (Dictionary<ConfigDefinition, string>)property.GetValue(cfg);
        // Clearing the dictionary alone only changes memory. The Save call on the next line is
        // what removes those keys from the file on disk.
        stored.Clear();
        cfg.Save();
    }
}
