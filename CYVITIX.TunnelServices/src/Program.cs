namespace CYVITIX.TunnelServices
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.TunnelBasics.Config;
    using CYVITIX.TunnelBasics.Statistic;
    using CYVITIX.TunnelBasics.Trace;
    using CYVITIX.TunnelBasics.TunnelInterfaces;

    /// <summary>
    /// The tunnel service program. It hosts the configuration, statistic and state notification
    /// services on the server configuration's host and runs the tunnel manager until stdin ends
    /// or Ctrl+C.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Each service listens on its own port (one net.tcp listener per port here): the
        /// configured port plus the service's index, so the tunnel endpoint that remote clients
        /// use is the configured port itself.
        /// </summary>
        private static readonly string[] s_Services = { "TunnelService", "ConfigurationService", "StatisticService", "TunnelStateNotificationService" };

        private static readonly List<ServiceHost> s_Hosts = new List<ServiceHost>();
        private static TunnelManager s_Manager;

        private static void Main()
        {
            Start();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            Console.WriteLine("Tunnel service listening on " + Address(ConfigurationController.Instance.ReadServerConfig(), "ConfigurationService") + "; Ctrl+C or end of input stops it.");
            stop.WaitOne();
            Stop();
        }

        /// <summary>
        /// Opens the three services of the server configuration and creates the tunnel manager,
        /// which starts in local mode.
        /// </summary>
        internal static void Start()
        {
            var configuration = ConfigurationController.Instance.ReadServerConfig();
            TraceManaged.GetTrace().Trace(TraceId.AlwaysOn, "Program.Start on " + configuration.Host + ":" + configuration.Port);
            var configurationService = new ConfigurationService();
            s_Hosts.Add(OpenHost(configurationService, typeof(IConfigurationService), configuration));
            s_Hosts.Add(OpenHost(new StatisticService(), typeof(IStatisticService), configuration));
            s_Hosts.Add(OpenHost(new TunnelStateNotificationService(), typeof(ITunnelStateNotificationService), configuration));
            s_Manager = new TunnelManager(configurationService);
        }

        internal static void Stop()
        {
            TraceManaged.GetTrace().Trace(TraceId.AlwaysOn, "Program.Stop");
            s_Manager?.Dispose();
            s_Manager = null;
            foreach (var host in s_Hosts)
            {
                host.Abort();
            }
            s_Hosts.Clear();
        }

        internal static NetTcpBinding Binding()
        {
            return new NetTcpBinding(SecurityMode.None);
        }

        /// <summary>
        /// Address of a service by its class name, e.g. "TunnelService".
        /// </summary>
        internal static Uri Address(Configuration configuration, string service)
        {
            return new Uri("net.tcp://" + configuration.Host + ":" + (configuration.Port + Array.IndexOf(s_Services, service)) + "/" + service);
        }

        /// <summary>
        /// Hosts the single instance on its address; the contract's name without its leading I
        /// names the service. Sessions are throttled as .NET Framework 4 does by default (Mono
        /// keeps the older limit of 10, which registered clients soon reach).
        /// </summary>
        internal static ServiceHost OpenHost(object service, Type contract, Configuration configuration)
        {
            var host = new ServiceHost(service);
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 100 * Environment.ProcessorCount });
            KnownTypesBehavior.Apply(host.AddServiceEndpoint(contract, Binding(), Address(configuration, contract.Name.Substring(1))));
            host.Open();
            return host;
        }
    }
}
