using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics.Config;
using CYVITIX.TunnelBasics.Trace;
using CYVITIX.TunnelBasics.TunnelInterfaces;
using CYVITIX.TunnelServices;
using Xunit;

namespace Tests.Tunnel
{
    /// <summary>
    /// One tunnel service for every test class marked [Collection(ServiceFixture.Collection)]:
    /// a fresh configuration folder, a server configuration on 127.0.0.1 and free ports
    /// (ReconnectTimeout 6 s, the minimum), started through the program's own Program.Start.
    /// Tests of the collection run one after another and share the service's state.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Collection = "Tunnel service";

        public ServiceFixture()
        {
            // Mono's WCF holds a pool thread per open session at each end, and the tests' sessions
            // and the service's share this process: Mono's limit of 100 per CPU is soon reached.
            ThreadPool.SetMaxThreads(1000, 1000);
            ThreadPool.SetMinThreads(64, 64);
            ConfigFolder = Path.Combine(Path.GetTempPath(), "tunnel-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(ConfigurationController.FolderSetting, ConfigFolder);
            Environment.SetEnvironmentVariable(TraceManaged.FileSetting, Path.Combine(ConfigFolder, "trace.log"));
            Server = new Configuration { Host = "127.0.0.1", Port = FreePorts(4), System = { ReconnectTimeout = 6 } };
            Assert.Equal(0, ConfigurationController.Instance.WriteServerConfig(Server));
            Program.Start();
        }

        /// <summary>Folder of the configuration files and of trace.log.</summary>
        public string ConfigFolder { get; }

        /// <summary>The server configuration the service started with.</summary>
        public Configuration Server { get; }

        /// <summary>A channel to the service of contract T (IConfigurationService, IStatisticService).</summary>
        public T Open<T>()
        {
            return Channel(new ChannelFactory<T>(Program.Binding(), Address<T>(Server)));
        }

        /// <summary>A duplex channel (ITunnelStateNotificationService, ITunnelService) calling back on callback.</summary>
        public T Open<T>(object callback)
        {
            return Channel(new DuplexChannelFactory<T>(new InstanceContext(callback), Program.Binding(), Address<T>(Server)));
        }

        /// <summary>A channel of the factory, with the known types that Mono's formatter needs.</summary>
        public static T Channel<T>(ChannelFactory<T> factory)
        {
            KnownTypesBehavior.Apply(factory.Endpoint);
            return factory.CreateChannel();
        }

        /// <summary>Activates server mode and opens a tunnel channel.</summary>
        public ITunnelService OpenTunnel(object callback)
        {
            Assert.Equal(0, Open<IConfigurationService>().ActivateServerModeSync());
            return Open<ITunnelService>(callback);
        }

        /// <summary>
        /// Sends an async command with a fresh request id (e.g. (s, id) => s.CheckLicence(id)) and
        /// returns it as the state's last executed command once executed, or null after 30 s.
        /// One registered state client and one configuration channel serve every Run: Mono's
        /// net.tcp listener now and then leaves a connection that it has accepted unanswered (its
        /// client waits for the preamble ack until the socket is reset), and fewer connections
        /// meet that less often.
        /// </summary>
        public ConfigurationServiceResponse Run(Action<IConfigurationService, int> command)
        {
            var requestId = Interlocked.Increment(ref s_RequestId);
            if (m_Service == null)
            {
                m_Watcher = new StateWatcher();
                Open<ITunnelStateNotificationService>(m_Watcher).RegisterClient();
                // Mono's duplex channel is not safe for a callback sent while the RegisterClient
                // reply is still being written: wait for the state that registration sends first.
                m_Watcher.WaitFor(s => true);
                m_Service = Open<IConfigurationService>();
            }
            command(m_Service, requestId);
            return m_Watcher.WaitFor(s => s.LastExecutedCommand?.RequestId == requestId, 30)?.LastExecutedCommand;
        }

        private StateWatcher m_Watcher;
        private IConfigurationService m_Service;
        private static int s_RequestId = 1000;

        public static EndpointAddress Address<T>(Configuration configuration)
        {
            return new EndpointAddress(Program.Address(configuration, typeof(T).Name.Substring(1)));
        }

        /// <summary>First of count consecutive free ports on 127.0.0.1.</summary>
        public static int FreePorts(int count)
        {
            while (true)
            {
                var listeners = new TcpListener[count];
                try
                {
                    listeners[0] = new TcpListener(IPAddress.Loopback, 0);
                    listeners[0].Start();
                    var port = ((IPEndPoint)listeners[0].LocalEndpoint).Port;
                    for (var i = 1; i < count; i++)
                    {
                        listeners[i] = new TcpListener(IPAddress.Loopback, port + i);
                        listeners[i].Start();
                    }
                    return port;
                }
                catch (Exception e) when (e is SocketException || e is ArgumentOutOfRangeException)
                {
                }
                finally
                {
                    foreach (var listener in listeners)
                    {
                        listener?.Stop();
                    }
                }
            }
        }

        public void Dispose()
        {
            Program.Stop();
        }
    }

    /// <summary>
    /// A state notification client: keeps every state it is sent.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class StateWatcher : IConfigurationServiceCallback
    {
        private readonly BlockingCollection<State> m_States = new BlockingCollection<State>();

        public void OnServiceStateChanged(State state)
        {
            m_States.Add(state);
        }

        /// <summary>The first state not yet taken that matches, or null after the timeout.</summary>
        public State WaitFor(Func<State, bool> match, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            State state;
            while (m_States.TryTake(out state, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(state))
                {
                    return state;
                }
            }
            return null;
        }
    }

    [CollectionDefinition(ServiceFixture.Collection)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
