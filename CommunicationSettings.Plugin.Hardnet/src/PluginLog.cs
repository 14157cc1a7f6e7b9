/*
 * Thin static wrappers that send plugin messages to the shared trace logger under the plugin's
 * name.
 */
namespace CommunicationSettings.Plugin.Hardnet
{
    using Siemens.Common.Trace;

    class PluginLog
    {

        public static void Log(string text, params object[] args)
        {
            // The text and args go to the logger as one two-element array, so args stays a nested
            // array and is not spread into separate items.
            Logger.Log(Plugin.PluginName, new object[] { text, args });
        }

        public static void LogError(string component, string text, params object[] args)
        {
            Logger.LogError(Plugin.PluginName, new object[] { text, args });
        }

        public static void LogFn(string component, string text, params object[] args)
        {
            Logger.LogFn(Plugin.PluginName, new object[] { text, args });
        }
    }
}
