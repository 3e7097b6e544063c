/*
 * Holds the plugin's fixed id, name and version as compile-time string constants.
 */
namespace LCDrone;

public static class PluginInfo
{
    public const string PLUGIN_GUID    = "LCDrone";
    public const string PLUGIN_NAME    = "LCDrone";
    public const string PLUGIN_VERSION = "1.0.1";
}
