namespace CYVITIX.CommonServices.Tunnel
{
    using System;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces.Tunnel;

    /// <summary>
    /// A tunnel configuration. Host and Port are where the service listens (server
    /// configuration) or where the remote tunnel server is (client configuration); the defaults
    /// point at this machine.
    /// </summary>
    [DataContract]
    public class Configuration : IConfiguration
    {
        public const string DefaultHost = "127.0.0.1";
        public const int DefaultPort = 8733;

        public Configuration()
        {
            SetDefaults(default(StreamingContext));
        }

        /// <summary>
        /// Id of the configuration; a tunnel server hands each new client its own.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public SystemConfiguration System { get; set; }

        /// <summary>
        /// A stored configuration that lacks a member reads it as the default.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Host = DefaultHost;
            Port = DefaultPort;
            System = new SystemConfiguration();
        }
    }

    /// <summary>
    /// Settings of the tunnel system as a whole.
    /// </summary>
    [DataContract]
    public class SystemConfiguration
    {
        public const int DefaultReconnectTimeout = 30;

        public SystemConfiguration()
        {
            ReconnectTimeout = DefaultReconnectTimeout;
        }

        /// <summary>
        /// Seconds without a keep-alive after which a tunnel client is dropped.
        /// </summary>
        [DataMember]
        public int ReconnectTimeout { get; set; }
    }
}
