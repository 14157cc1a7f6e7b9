namespace CYVITIX.ServiceAgents
{
    using System;
    using System.ServiceModel;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.TunnelBasics.Trace;
    using CYVITIX.TunnelBasics.TunnelInterfaces;
    using CYVITIX.TunnelBasics.TunnelService;
    using CYVITIX.TunnelServices;

    /// <summary>
    /// Client side of a remote tunnel server.
    /// </summary>
    internal class TunnelServiceAgent
    {
        private static readonly TunnelServiceAgent s_CurrentInstance = new TunnelServiceAgent();

        public static TunnelServiceAgent CurrentInstance
        {
            get { return s_CurrentInstance; }
        }

        /// <summary>
        /// Connects to the tunnel server that the configuration names and returns its Ping;
        /// a server that cannot be reached throws. The channel is aborted, not closed: Mono's
        /// duplex channel waits on Close for a receive loop that does not end.
        /// </summary>
        public int CheckConnection(IConfiguration configuration)
        {
            var config = (Configuration)configuration;
            var address = Program.Address(config, "TunnelService");
            TraceManaged.GetTrace().Trace(TraceId.FctCalls, ">> TunnelServiceAgent.CheckConnection " + address);
            var factory = new DuplexChannelFactory<ITunnelService>(new InstanceContext(new NoCallback()), Program.Binding(), new EndpointAddress(address));
            try
            {
                return factory.CreateChannel().Ping();
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>
        /// A connection check registers no window, so no message comes back.
        /// </summary>
        private class NoCallback : ITunnelServiceCallback
        {
            public void OnSinecHwdEventReceived(int dllHandle, long originalHandle, ushort messageId, long wParam, long lParam)
            {
            }
        }
    }
}
