using System;
using System.ServiceModel;

using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics;
using CYVITIX.TunnelBasics.Trace;

namespace CYVITIX.TunnelServices
{
    /// <summary>
    /// event arguments for new command events.
    /// </summary>
    internal class NewCommandEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public ConfigurationServiceResponse Command 
        { 
            get; 
            set; 
        }
    }
}
