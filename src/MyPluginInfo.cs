/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace BaldiPlus
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "mitarel.baldiplus";
        public const string PLUGIN_NAME = "BaldiPlus";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
