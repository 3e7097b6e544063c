namespace LCDrone.Core;

/// <summary>
///     Upgrades config values written by an older version.
/// </summary>
public static class ConfigMigrations
{
    /// <summary>
    ///     Schema version of the current config. Version 0 is configs written before the version was recorded at
    ///     all.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>The old default max health.</summary>
    public const int OldDefaultMaxHealth = 5;

    /// <summary>The current default max health.</summary>
    public const int DefaultMaxHealth = 10;

    /// <summary>
    ///     Raises the max health of a config recorded before version 1 that is still on the old default to the
    ///     new default. Every other value is kept.
    /// </summary>
    public static int MigrateMaxHealth(int configVersion, int maxHealth)
    {
        // Version 0 with 5 becomes 10, and version 0 with 7 stays 7. Version 1 with 5 stays 5.
        return configVersion < CurrentVersion && maxHealth == OldDefaultMaxHealth ? DefaultMaxHealth : maxHealth;
    }

    /// <summary>
    ///     Health the legacy config file records, for importing it. Anything unusable falls back to the old
    ///     default.
    /// </summary>
    public static int ParseLegacyMaxHealth(string storedValue)
    {
        // " 8 " gives 8. Null, "abc", "0" and "-3" all give 5.
        return int.TryParse(storedValue?.Trim(), out int value) && value > 0 ? value : OldDefaultMaxHealth;
    }

    /// <summary>
    ///     The recorded legacy max health, or the old default when the reading is not positive, exactly like
    ///     ParseLegacyMaxHealth falling back.
    /// </summary>
    public static int LegacyMaxHealthOrDefault(int recorded)
    {
        return recorded > 0 ? recorded : OldDefaultMaxHealth;
    }
}
