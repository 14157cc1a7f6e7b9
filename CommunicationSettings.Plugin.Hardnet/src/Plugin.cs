/*
 * Implements the host's plugin interface for Hardnet: it reports a display name and returns the
 * forms it contributes, which a shared helper selects from the plugin matrix by query type.
 */
namespace CommunicationSettings.Plugin.Hardnet
{
    using System.Collections.Generic;
    using CommunicationSettings.Core;
    using CommunicationSettings.Plugin.CPBase;

    public class Plugin : IPlugin
    {
        #region public declaration

        public string Name
        {
            get { return PluginName; }
        }

        public List<IForm> GetForms(PluginMatrix pm)
        {
            return PluginHelper.GetForms(pm, FormQueryType.CEHARDNET);
        }
        #endregion

        #region private declaration
        /// <summary>
        /// PluginLog also uses this name to tag every entry it writes.
        /// </summary>
        internal static readonly string PluginName = "SIMATIC NET Hardnet";
        #endregion
    }
}
