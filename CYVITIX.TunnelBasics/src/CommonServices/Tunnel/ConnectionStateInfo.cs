namespace CYVITIX.CommonServices.Tunnel
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces.Tunnel;

    /// <summary>
    /// One tunnel client: who it is, the S7 handles it opened and when it last kept alive.
    /// </summary>
    [DataContract]
    public class ConnectionStateInfo : IConnectionStateInfo
    {
        [DataMember]
        public Guid ClientID { get; set; }

        [DataMember]
        public int ProcessId { get; set; }

        [DataMember]
        public string ProcessName { get; set; }

        [DataMember]
        public string RemoteAddress { get; set; }

        [DataMember]
        public ConnectionStates State { get; set; }

        [DataMember]
        public EndpointTypes EndpointType { get; set; }

        [DataMember]
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Ticks (UTC) of the last keep-alive.
        /// </summary>
        [DataMember]
        public long TimeStampLastKeepAlive { get; set; }

        [DataMember]
        public List<int> S7DosHandles { get; set; }

        public bool OpenHandlesExists
        {
            get { return S7DosHandles != null && S7DosHandles.Count > 0; }
        }
    }
}
