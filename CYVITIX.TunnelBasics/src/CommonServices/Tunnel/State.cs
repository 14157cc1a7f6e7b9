/*
 * Snapshot of the tunnel service sent to notification clients: the configuration in use, whether
 * the tunnel runs, its connections and the last command's outcome. The KnownType lets
 * ConnectionStateInfo items travel in the interface-typed list.
 */
namespace CYVITIX.CommonServices.Tunnel
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces.Tunnel;

    /// <summary>
    /// The tunnel service state that the notification service sends to its clients.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ConnectionStateInfo))]
    public class State
    {
        public State()
        {
            // A State built in code starts with an empty connection list.
            ActiveConnections = new List<IConnectionStateInfo>();
        }

        [DataMember]
        public Configuration UsedConfiguration { get; set; }

        [DataMember]
        public bool IsTunnelActive { get; set; }

        [DataMember]
        public List<IConnectionStateInfo> ActiveConnections { get; set; }

        [DataMember]
        public ConfigurationServiceResponse LastExecutedCommand { get; set; }
    }
}
