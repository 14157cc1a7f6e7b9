namespace CommunicationSettings.Plugin.CPBase
{
    using System.Collections.Generic;
    using CommunicationSettings.Core;

    /// <summary>
    /// The kinds of forms a plug-in asks the host's matrix for.
    /// </summary>
    public enum FormQueryType
    {
        GENERAL,
        CEHARDNET
    }

    public static class PluginHelper
    {
        /// <summary>
        /// The forms of the matrix offered under the query type (an empty list when none).
        /// </summary>
        public static List<IForm> GetForms(PluginMatrix pm, FormQueryType queryType)
        {
            return pm[queryType];
        }
    }
}
