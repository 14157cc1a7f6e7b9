/*
 * Exercises the tunnel service end to end over WCF. It covers mode switching and what each mode
 * opens, tunnel client sessions and their keep-alive timeout, state notifications, outgoing
 * connection statistics, configuration files, and the connection check against a second service.
 * Commands go either as synchronous calls on a fresh channel, or through the fixture's Run, whose
 * result comes from the state notifications. Some checks read the service's in-process state
 * directly, through TunnelServiceState.Current, S7Imports, or Program's private host list by
 * reflection. All tests share one running service, so most first set the mode they need.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics.Config;
using CYVITIX.TunnelBasics.Statistic;
using CYVITIX.TunnelBasics.TunnelInterfaces;
using CYVITIX.TunnelBasics.TunnelService;
using CYVITIX.TunnelServices;
using Xunit;

namespace Tests.Tunnel
{
    /// <summary>
    /// Issue 5, jobs 1, 2, 5, 6 and 7 and the rules they rest on, through WCF against the
    /// service that Program.Start hosts.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public class TunnelServiceTests
    {
        private readonly ServiceFixture m_Fixture;

        public TunnelServiceTests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
        }

        [Fact]
        public void Modes_OpenTheTunnelEndpointInServerModeAndSwitchTheS7TunnelInClientMode()
        {
            var config = m_Fixture.Open<IConfigurationService>();
            Assert.Equal(0, config.ActivateServerModeSync());
            // In server mode the tunnel endpoint answers Ping with 0, and the S7 switch check
            // reads 0.
            Assert.Equal(0, m_Fixture.Open<ITunnelService>(new TunnelCallback()).Ping());
            Assert.Equal(0, S7Imports.OnlDll_TunnelSwitchCheck());

            Assert.Equal(0, config.ActivateClientModeSync());
            // Client mode turns the S7 switch check to 1.
            Assert.Equal(1, S7Imports.OnlDll_TunnelSwitchCheck());
            // Outside server mode nothing listens on the server port, so the connection attempt
            // throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_Fixture.Server.Port));

            // The same switch as an asynchronous command; Run returns the executed command with
            // its kind and result.
            var done = m_Fixture.Run((s, id) => s.ActivateServerMode(id));
            Assert.Equal(Commands.ActivateServerMode, done.Command);
            Assert.Equal(0, done.Result);
            Assert.Equal(0, m_Fixture.Open<ITunnelService>(new TunnelCallback()).Ping());
            Assert.Equal(0, S7Imports.OnlDll_TunnelSwitchCheck());

            Assert.Equal(0, m_Fixture.Run((s, id) => s.ActivateClientMode(id)).Result);
            Assert.Equal(1, S7Imports.OnlDll_TunnelSwitchCheck());
            Assert.Equal(0, m_Fixture.Run((s, id) => s.ActivateLocalMode(id)).Result);
            Assert.Equal(0, S7Imports.OnlDll_TunnelSwitchCheck());
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_Fixture.Server.Port));
        }

        [Fact]
        public void TunnelClientSession()
        {
            var tunnel = m_Fixture.OpenTunnel(new TunnelCallback());
            var session = tunnel.InitRemoteConnection(42, "session");
            Assert.NotEqual(Guid.Empty, session.Id);
            // The session carries the server's system settings, so the client learns the fixture's
            // ReconnectTimeout of 6 s.
            Assert.Equal(m_Fixture.Server.System.ReconnectTimeout, session.System.ReconnectTimeout);
            tunnel.KeepAlive(session.Id, 42, "session");
            Assert.Equal(0, tunnel.Ping());
            Assert.Equal(263, tunnel.GenericRequest(session.Id, 1, "request").OperationResult);
        }

        [Fact]
        public void KeepAliveTimeout_DropsTheSilentClientWithItsHandles()
        {
            var tunnel = m_Fixture.OpenTunnel(new TunnelCallback());
            var kept = tunnel.InitRemoteConnection(1, "kept").Id;
            var silent = tunnel.InitRemoteConnection(2, "silent").Id;
            // Only the silent client holds a handle, so its drop shows on that handle.
            var handle = tunnel.ScpOpenW(silent, "S7ONLINE");
            Assert.True(handle > 0);

            // Loops while the silent client's send still works, sending KeepAlive for the other
            // client each second. With the fixture's 6 s ReconnectTimeout the drop should come
            // well before the 30 s bound.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (tunnel.ScpSend(silent, handle, 1, new byte[1]) == 0 && DateTime.UtcNow < end)
            {
                tunnel.KeepAlive(kept, 1, "kept");
                System.Threading.Thread.Sleep(1000);
            }

            // Once the client is dropped, its handle is refused both through the tunnel and by the
            // S7 import called directly.
            Assert.Equal(-1, tunnel.ScpSend(silent, handle, 1, new byte[1]));
            Assert.Equal(-1, S7Imports.SCP_send(handle, 0, IntPtr.Zero));
            // The dropped client stays in the state's connection list, marked Disconnected, with
            // no handles left.
            var dropped = (ConnectionStateInfo)CYVITIX.TunnelBasics.TunnelServiceState.Current.ActiveConnections
                .Single(c => ((ConnectionStateInfo)c).ClientID == silent);
            Assert.Equal(ConnectionStates.Disconnected, dropped.State);
            Assert.Empty(dropped.S7DosHandles);
            // The client that kept sending KeepAlive can still open and close a handle.
            var keptHandle = tunnel.ScpOpenW(kept, "S7ONLINE");
            Assert.True(keptHandle > 0);
            Assert.Equal(0, tunnel.ScpClose(kept, keptHandle));
        }

        [Fact]
        public void StateNotifications_ReachEveryRegisteredClient()
        {
            var first = new StateWatcher();
            var second = new StateWatcher();
            var firstChannel = m_Fixture.Open<ITunnelStateNotificationService>(first);
            var secondChannel = m_Fixture.Open<ITunnelStateNotificationService>(second);
            // Each registration is followed by a wait for its first state before the next step,
            // the same order Run keeps for its own watcher.
            var firstId = firstChannel.RegisterClient();
            Assert.NotNull(first.WaitFor(s => true));
            var secondId = secondChannel.RegisterClient();
            Assert.NotNull(second.WaitFor(s => true));
            firstChannel.KeepAlive();

            // A command run through the fixture's own watcher; both extra watchers must also see a
            // state carrying its request id.
            var done = m_Fixture.Run((s, id) => s.ReadServerConfiguration(id));
            Assert.NotNull(first.WaitFor(s => s.LastExecutedCommand?.RequestId == done.RequestId));
            Assert.NotNull(second.WaitFor(s => s.LastExecutedCommand?.RequestId == done.RequestId));

            firstChannel.DeregisterClient(firstId);
            done = m_Fixture.Run((s, id) => s.ReadServerConfiguration(id));
            Assert.NotNull(second.WaitFor(s => s.LastExecutedCommand?.RequestId == done.RequestId));
            // After deregistering, the first watcher gets no such state within 1 s.
            Assert.Null(first.WaitFor(s => s.LastExecutedCommand?.RequestId == done.RequestId, 1));
            secondChannel.DeregisterClient(secondId);
        }

        [Fact]
        public void StateNotifications_DropAClientWhoseCallbackFails()
        {
            var channel = m_Fixture.Open<ITunnelStateNotificationService>(new StateWatcher());
            var clientId = channel.RegisterClient();
            // Reaches the hosted notification service through reflection on Program's private
            // static s_Hosts list.
            var hosts = (List<ServiceHost>)typeof(Program).GetField("s_Hosts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var service = hosts.Select(h => h.SingletonInstance).OfType<TunnelStateNotificationService>().Single();
            Assert.True(service.ClientList.ContainsKey(clientId));

            ((ICommunicationObject)channel).Abort();
            // Each Run makes the service send a state; up to ten rounds give the failing callback
            // room to remove the aborted client.
            for (var i = 0; i < 10 && service.ClientList.ContainsKey(clientId); i++)
            {
                m_Fixture.Run((s, id) => s.ReadServerConfiguration(id));
            }
            Assert.False(service.ClientList.ContainsKey(clientId));
        }

        [Fact]
        public void Statistics_OutgoingConnectionsBecomePartOfTheState()
        {
            // Local mode first, since earlier tests may have left server or client mode on.
            Assert.Equal(0, m_Fixture.Open<IConfigurationService>().ActivateLocalModeSync());
            var watcher = new StateWatcher();
            m_Fixture.Open<ITunnelStateNotificationService>(watcher).RegisterClient();
            Assert.NotNull(watcher.WaitFor(s => true));
            var statistic = m_Fixture.Open<IStatisticService>();
            var clientId = Guid.NewGuid();

            // A new Established outgoing connection appears in a later state and sets
            // IsTunnelActive.
            statistic.ReportNewOutgoingConnection(Outgoing(clientId, ConnectionStates.Established));
            var state = watcher.WaitFor(s => Connections(s, clientId).Any());
            Assert.True(state.IsTunnelActive);

            // Reporting it Disconnected with handle 3 shows up as that handle list and an inactive
            // tunnel.
            statistic.ReportChangedOutgoingConnection(Outgoing(clientId, ConnectionStates.Disconnected, 3));
            state = watcher.WaitFor(s => Connections(s, clientId).Any(c => c.State == ConnectionStates.Disconnected));
            Assert.Equal(new[] { 3 }, Connections(state, clientId).Single().S7DosHandles);
            Assert.False(state.IsTunnelActive);
            statistic.KeepAlive();
        }

        [Fact]
        public void TunnelFlag_StaysWhileAnyOutgoingConnectionIsEstablished()
        {
            Assert.Equal(0, m_Fixture.Open<IConfigurationService>().ActivateLocalModeSync());
            var statistic = m_Fixture.Open<IStatisticService>();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            statistic.ReportNewOutgoingConnection(Outgoing(first, ConnectionStates.Established));
            statistic.ReportNewOutgoingConnection(Outgoing(second, ConnectionStates.Established));

            // One of two Established connections disconnects; the flag stays set because the other
            // is still Established.
            statistic.ReportChangedOutgoingConnection(Outgoing(first, ConnectionStates.Disconnected));
            Assert.True(CYVITIX.TunnelBasics.TunnelServiceState.Current.IsTunnelActive);
            // Connected counts as not Established, so with no Established connection left the flag
            // clears.
            statistic.ReportChangedOutgoingConnection(Outgoing(second, ConnectionStates.Connected));
            Assert.False(CYVITIX.TunnelBasics.TunnelServiceState.Current.IsTunnelActive);
        }

        [Fact]
        public void DecisionMaker_RefusesApplyingAConfigurationWhileTheTunnelIsActive()
        {
            var config = m_Fixture.Open<IConfigurationService>();
            Assert.Equal(0, config.ActivateLocalModeSync());
            var statistic = m_Fixture.Open<IStatisticService>();
            var clientId = Guid.NewGuid();
            var client = new Configuration { Id = Guid.NewGuid() };

            // While an outgoing connection is Established, both apply commands, synchronous or
            // through Run, answer RefusedTunnelActive.
            statistic.ReportNewOutgoingConnection(Outgoing(clientId, ConnectionStates.Established));
            Assert.Equal(TunnelManager.RefusedTunnelActive, config.ApplyNewClientConfigurationSync(client));
            Assert.Equal(TunnelManager.RefusedTunnelActive, config.ApplyServerConfigurationSync(m_Fixture.Server));
            Assert.Equal(TunnelManager.RefusedTunnelActive, m_Fixture.Run((s, id) => s.ApplyNewClientConfiguration(id, client)).Result);
            // The refused client configuration was not stored.
            Assert.NotEqual(client.Id, ((Configuration)config.ReadClientConfigurationSync()).Id);

            statistic.ReportChangedOutgoingConnection(Outgoing(clientId, ConnectionStates.Disconnected));
            // Once the connection is Disconnected, the same configuration is applied and read
            // back.
            Assert.Equal(0, config.ApplyNewClientConfigurationSync(client));
            Assert.Equal(client.Id, ((Configuration)config.ReadClientConfigurationSync()).Id);
        }

        [Fact]
        public void Configuration_IsReadAndAppliedAsFiles()
        {
            var config = m_Fixture.Open<IConfigurationService>();
            Assert.Equal(0, config.ActivateLocalModeSync());
            var client = new Configuration { Id = Guid.NewGuid(), Port = 4711, System = { ReconnectTimeout = 17 } };
            Assert.Equal(0, config.ApplyNewClientConfigurationSync(client));
            // Applying writes the client file into the fixture's configuration folder.
            Assert.True(File.Exists(Path.Combine(m_Fixture.ConfigFolder, ConfigurationController.ClientFileName)));
            var read = (Configuration)config.ReadClientConfigurationSync();
            Assert.Equal(new object[] { client.Id, "127.0.0.1", 4711, 17 }, new object[] { read.Id, read.Host, read.Port, read.System.ReconnectTimeout });
            Assert.Equal(client.Id, ((Configuration)config.GetClientConfiguration()).Id);

            client.Id = Guid.NewGuid();
            Assert.Equal(0, m_Fixture.Run((s, id) => s.ApplyNewClientConfiguration(id, client)).Result);
            Assert.Equal(client.Id, ((Configuration)m_Fixture.Run((s, id) => s.ReadClientConfiguration(id)).Data).Id);

            // The server configuration keeps the fixture's port, the one every channel of the
            // fixture connects to.
            var server = new Configuration { Id = Guid.NewGuid(), Port = m_Fixture.Server.Port, System = { ReconnectTimeout = 6 } };
            Assert.Equal(0, config.ApplyServerConfigurationSync(server));
            Assert.Equal(server.Id, ((Configuration)config.ReadServerConfigurationSync()).Id);
            server.Id = Guid.NewGuid();
            Assert.Equal(0, m_Fixture.Run((s, id) => s.ApplyServerConfiguration(id, server)).Result);
            Assert.Equal(server.Id, ((Configuration)m_Fixture.Run((s, id) => s.ReadServerConfiguration(id)).Data).Id);

            // A null configuration gives 263 for each apply, synchronous or through Run.
            Assert.Equal(263, config.ApplyNewClientConfigurationSync(null));
            Assert.Equal(263, config.ApplyServerConfigurationSync(null));
            Assert.Equal(263, m_Fixture.Run((s, id) => s.ApplyNewClientConfiguration(id, null)).Result);
        }

        [Fact]
        public void CheckClientConnection_PingsASecondServiceStartedAsAProgram()
        {
            // The second service gets its own free ports, and its own folder holding the server
            // configuration it reads at start.
            var second = new Configuration { Port = ServiceFixture.FreePorts(4) };
            var folder = Path.Combine(m_Fixture.ConfigFolder, "second");
            Directory.CreateDirectory(folder);
            using (var file = File.Create(Path.Combine(folder, ConfigurationController.ServerFileName)))
            {
                new DataContractSerializer(typeof(Configuration)).WriteObject(file, second);
            }
            // Starts the service executable under mono with FolderSetting pointing to that folder;
            // all three standard streams are redirected.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CYVITIX.TunnelServices.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables[ConfigurationController.FolderSetting] = folder;
            using (var process = Process.Start(start))
            {
                try
                {
                    // The first stdout line must contain listening; if stdout ends without a line,
                    // stderr's text is asserted instead, so its error shows in the failure.
                    Assert.Contains("listening", process.StandardOutput.ReadLine() ?? process.StandardError.ReadToEnd());
                    var secondConfig = ServiceFixture.Channel(new ChannelFactory<IConfigurationService>(Program.Binding(), ServiceFixture.Address<IConfigurationService>(second)));
                    var config = m_Fixture.Open<IConfigurationService>();
                    // Before the second service is in server mode, the check answers -1.
                    Assert.Equal(-1, config.CheckClientConnection4ConfigSync(second));

                    // Activated through its own channel, the second service makes the check answer
                    // 0.
                    Assert.Equal(0, secondConfig.ActivateServerModeSync());
                    Assert.Equal(0, config.CheckClientConnection4ConfigSync(second));
                    Assert.Equal(0, m_Fixture.Run((s, id) => s.CheckClientConnection4Config(id, second)).Result);
                    // A null configuration is answered with 263, as the apply commands answer it.
                    Assert.Equal(263, config.CheckClientConnection4ConfigSync(null));
                    Assert.Equal(263, m_Fixture.Run((s, id) => s.CheckClientConnection4Config(id, null)).Result);

                    // Main returns at once; Mono's shutdown then takes up to about 30 s while this
                    // process still holds a session to it.
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(60000));
                }
                finally
                {
                    // Kills the process when an assertion failed before it exited, so no second
                    // service outlives the test.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        [Fact]
        public void CommandsWithNoObserver_AreRecordedAsFailedAndSyncCallsRefused()
        {
            // A ConfigurationService made directly, not the hosted one; the state of its command
            // still reaches the registered watcher.
            var bare = new ConfigurationService();
            var watcher = new StateWatcher();
            m_Fixture.Open<ITunnelStateNotificationService>(watcher).RegisterClient();
            Assert.NotNull(watcher.WaitFor(s => true));

            // The asynchronous command returns nothing; its result of 260 arrives only in the
            // state notification.
            bare.ActivateServerMode(77);
            var state = watcher.WaitFor(s => s.LastExecutedCommand?.RequestId == 77);
            Assert.Equal(Commands.ActivateServerMode, state.LastExecutedCommand.Command);
            Assert.Equal(260, state.LastExecutedCommand.Result);
            // Synchronous calls on it are refused with negative codes: -270 for the mode switch,
            // -271 for both applies.
            Assert.Equal(-270, bare.ActivateClientModeSync());
            Assert.Equal(-271, bare.ApplyNewClientConfigurationSync(new Configuration()));
            Assert.Equal(-271, bare.ApplyServerConfigurationSync(new Configuration()));
        }

        private static ConnectionStateInfo Outgoing(Guid clientId, ConnectionStates state, params int[] handles)
        {
            // With no handles passed, params gives an empty array, so S7DosHandles is an empty
            // list.
            return new ConnectionStateInfo { ClientID = clientId, State = state, RemoteAddress = "127.0.0.1", S7DosHandles = handles.ToList() };
        }

        private static IEnumerable<ConnectionStateInfo> Connections(State state, Guid clientId)
        {
            // OfType skips any entry of ActiveConnections that isn't a ConnectionStateInfo.
            return state.ActiveConnections.OfType<ConnectionStateInfo>().Where(c => c.ClientID == clientId);
        }

        [CallbackBehavior(UseSynchronizationContext = false)]
        public class TunnelCallback : ITunnelServiceCallback
        {
            public void OnSinecHwdEventReceived(int dllHandle, long originalHandle, ushort messageId, long wParam, long lParam)
            {
            }
        }
    }
}
