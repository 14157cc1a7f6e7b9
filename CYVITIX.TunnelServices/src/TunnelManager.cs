/*
 * Plugs itself into the ConfigurationService at construction as the NewCommand handler, the
 * DecisionMaker and the SyncExecutor, and detaches all three on Dispose. Queued commands arrive
 * through OnNewCommand, run in Execute and end in TunnelServiceState as the last executed command.
 * Sync mode switches go straight through ExecuteSync and return their code. Every mode switch from
 * these paths runs through ActivateMode under one lock, so the tunnel host and the S7 switch
 * change together.
 */
namespace CYVITIX.TunnelServices
{
    using System;
    using System.ServiceModel;
    using CYVITIX.CommonInterfaces;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.ServiceAgents;
    using CYVITIX.TunnelBasics;
    using CYVITIX.TunnelBasics.Alm;
    using CYVITIX.TunnelBasics.Certificates;
    using CYVITIX.TunnelBasics.Config;
    using CYVITIX.TunnelBasics.Trace;
    using CYVITIX.TunnelBasics.TunnelInterfaces;

    /// <summary>
    /// The observer of the configuration service: it executes the commands, decides whether a
    /// configuration may be applied and switches the modes. In server mode the tunnel endpoint
    /// is open for remote clients; in client mode the S7 tunnel switch is on. It starts in local
    /// mode.
    /// </summary>
    internal class TunnelManager : IDisposable
    {
        /// <summary>
        /// DecisionMaker's answer to applying a configuration while the tunnel is active.
        /// </summary>
        public const int RefusedTunnelActive = 269;

        /// <summary>
        /// Both strings are passed unchanged to AlmClient.CheckLicenceAvailable by the CheckLicence
        /// command; this class reads nothing from them.
        /// </summary>
        private const string GrantQuery = "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><grant LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"        COUNT=\"0\"        LOGON_STATION=\"\"        USER_SID=\"\"        USER_NAME=\"\"        PARAMETER=\"0x4013\"";
        private const string FreeQuery = "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"";

        private readonly ConfigurationService m_ConfigurationService;
        private readonly TraceManaged m_Trace;
        /// <summary>
        /// Serializes ActivateMode, which the constructor, Dispose, queued commands and sync calls
        /// all reach. m_TunnelHost and m_TunnelService are only touched under this lock.
        /// </summary>
        private readonly object m_ModeLock = new object();
        /// <summary>
        /// Both fields are null except while the tunnel endpoint is open; they are set and cleared
        /// together.
        /// </summary>
        private ServiceHost m_TunnelHost;
        private TunnelService m_TunnelService;

        public TunnelManager(ConfigurationService configurationService)
        {
            m_Trace = TraceManaged.GetTrace();
            m_ConfigurationService = configurationService;
            m_ConfigurationService.NewCommand += OnNewCommand;
            m_ConfigurationService.DecisionMaker = CanExecute;
            m_ConfigurationService.SyncExecutor = ExecuteSync;
            // With no host yet, the close step does nothing. This call only turns the S7 tunnel
            // switch off if it was left on.
            ActivateMode(Commands.ActivateLocalMode);
        }

        public void Dispose()
        {
            // The event handler and both delegates are cleared before the final switch to local
            // mode. That switch closes the endpoint and turns the S7 switch off.
            m_ConfigurationService.NewCommand -= OnNewCommand;
            m_ConfigurationService.DecisionMaker = null;
            m_ConfigurationService.SyncExecutor = null;
            ActivateMode(Commands.ActivateLocalMode);
        }

        /// <summary>
        /// Executes the command and records it with its result as the last executed command.
        /// </summary>
        private void OnNewCommand(object sender, NewCommandEventArgs e)
        {
            var command = e.Command;
            try
            {
                Execute(command);
            }
            catch (Exception ex)
            {
                // A fatal exception propagates, and the command is then never recorded. Every
                // other exception, from a switch, a write or a certificate call, becomes
                // NoSuccess.
                if (ex.IsFatal()) throw;

                m_Trace.Trace(TraceId.Error, "TunnelManager.OnNewCommand " + command.Command + " <" + ex.Message + ">");
                command.Result = (int)Result.NoSuccess;
            }
            // The command is stamped in UTC after execution, on failure too, so the time is that
            // of completion.
            command.TimeStamp = DateTime.UtcNow;
            // Recording and notifying under one lock means observers never see the new command
            // without the notification.
            lock (TunnelServiceState.Lock)
            {
                TunnelServiceState.Current.LastExecutedCommand = command;
                TunnelServiceState.NotifyStateChange();
            }
        }

        private void Execute(ConfigurationServiceResponse command)
        {
            m_Trace.Trace(TraceId.FctCalls, "TunnelManager.Execute " + command.Command + " request " + command.RequestId);
            var configCtrl = ConfigurationController.Instance;
            switch (command.Command)
            {
                case Commands.ActivateLocalMode:
                case Commands.ActivateServerMode:
                case Commands.ActivateClientMode:
                    command.Result = ActivateMode(command.Command);
                    break;
                case Commands.ReadClientConfiguration:
                    command.Data = configCtrl.ReadClientConfig();
                    break;
                case Commands.ReadServerConfiguration:
                    command.Data = configCtrl.ReadServerConfig();
                    break;
                case Commands.ApplyNewClientConfiguration:
                case Commands.ApplyNewServerConfiguration:
                    // A Data that is not a Configuration becomes null through as, which Apply
                    // answers with 263.
                    command.Result = Apply(command.Command, command.Data as Configuration);
                    break;
                case Commands.CheckConnection:
                    command.Result = CheckConnection(command.Data as Configuration);
                    break;
                case Commands.CheckLicence:
                    command.Result = new AlmClient().CheckLicenceAvailable(GrantQuery, FreeQuery);
                    break;
                case Commands.CreateImportCertificate:
                case Commands.CreateUserAuthCertificate:
                case Commands.ImportCertificate:
                case Commands.ExportCertificate:
                case Commands.GetCertificatesFromStore:
                    // Data is replaced by the controller's response data, so the result comes back
                    // in the field that carried the request.
                    var response = new CertificateController().SyncCertificateHandling(command.Command, command.Data as CertificateData);
                    command.Result = response.Result;
                    command.Data = response.Data;
                    break;
                // Unlisted commands, the Sync variants among them, get 263, the same code
                // ExecuteSync gives for anything but a mode switch.
                default:
                    command.Result = 263;
                    break;
            }
        }

        /// <summary>
        /// Maps each Sync mode to its queued counterpart, because ActivateMode compares only
        /// against the non-Sync values. A Sync value passed there directly would be taken as local
        /// mode.
        /// </summary>
        private int ExecuteSync(Commands command)
        {
            switch (command)
            {
                case Commands.ActivateLocalModeSync:
                    return ActivateMode(Commands.ActivateLocalMode);
                case Commands.ActivateServerModeSync:
                    return ActivateMode(Commands.ActivateServerMode);
                case Commands.ActivateClientModeSync:
                    return ActivateMode(Commands.ActivateClientMode);
                default:
                    return 263;
            }
        }

        /// <summary>
        /// A configuration is not applied while the tunnel is active; everything else may run.
        /// </summary>
        private int CanExecute(Commands command)
        {
            switch (command)
            {
                // Queued and Sync apply variants are both checked, so the refusal holds whichever
                // path the configuration service takes.
                case Commands.ApplyNewClientConfiguration:
                case Commands.ApplyNewClientConfigurationSync:
                case Commands.ApplyNewServerConfiguration:
                case Commands.ApplyNewServerConfigurationSync:
                    lock (TunnelServiceState.Lock)
                    {
                        return TunnelServiceState.Current.IsTunnelActive ? RefusedTunnelActive : 0;
                    }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Same codes as the sync calls: 263 for no Configuration, the refusal, else the write's.
        /// </summary>
        private int Apply(Commands command, Configuration configuration)
        {
            if (configuration == null)
            {
                return 263;
            }
            // The check runs again at execution time, since the tunnel may have become active
            // after the configuration service's own decision.
            var ret = CanExecute(command);
            if (ret != 0)
            {
                return ret;
            }
            var configCtrl = ConfigurationController.Instance;
            // Only the queued client variant writes the client configuration; every other command
            // reaching here writes the server configuration.
            return command == Commands.ApplyNewClientConfiguration ? configCtrl.WriteClientConfig(configuration) : configCtrl.WriteServerConfig(configuration);
        }

        /// <summary>
        /// Same codes as CheckClientConnection4ConfigSync: 263 for no Configuration, -1 when the
        /// server cannot be reached.
        /// </summary>
        private int CheckConnection(Configuration configuration)
        {
            if (configuration == null)
            {
                return 263;
            }
            try
            {
                return TunnelServiceAgent.CurrentInstance.CheckConnection(configuration);
            }
            catch (Exception e)
            {
                // Any non-fatal exception gives -1, not only an unreachable server; the message
                // goes to the trace.
                if (e.IsFatal()) throw;

                m_Trace.Trace(TraceId.Error, "TunnelManager.CheckConnection <" + e.Message + ">");
                return -1;
            }
        }

        /// <summary>
        /// Opens the tunnel endpoint in server mode and closes it otherwise, then sets the S7
        /// tunnel switch: on in client mode, off otherwise. A failure gives -268, as a failed
        /// call of the tunnel service does.
        /// </summary>
        private int ActivateMode(Commands mode)
        {
            lock (m_ModeLock)
            {
                m_Trace.Trace(TraceId.AlwaysOn, "TunnelManager.ActivateMode " + mode);
                try
                {
                    // Only server mode keeps the endpoint. Local mode, client mode and any other
                    // value close it.
                    if (mode == Commands.ActivateServerMode)
                    {
                        OpenTunnelEndpoint();
                    }
                    else
                    {
                        CloseTunnelEndpoint();
                    }
                    var on = mode == Commands.ActivateClientMode;
                    // The switch is flipped only when the checked state differs from the wanted
                    // one, and a nonzero check counts as on. For example, client mode with check 0
                    // gives (false != true), so the switch flips once. A second client-mode call
                    // finds it on and leaves it.
                    if ((S7Imports.OnlDll_TunnelSwitchCheck() != 0) != on)
                    {
                        S7Imports.OnlDll_TunnelSwitchOnOff();
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    // If the endpoint step succeeded and an S7 call then throws, the endpoint
                    // change stays in effect even though -268 is returned.
                    if (e.IsFatal()) throw;

                    m_Trace.Trace(TraceId.Error, "TunnelManager.ActivateMode " + mode + " <" + e.Message + ">");
                    return -268;
                }
            }
        }

        private void OpenTunnelEndpoint()
        {
            if (m_TunnelHost != null)
            {
                return;
            }
            var service = new TunnelService();
            try
            {
                m_TunnelHost = Program.OpenHost(service, typeof(ITunnelService), ConfigurationController.Instance.ReadServerConfig());
                // The fields are assigned only after Open succeeds, so a failed open leaves both
                // null.
                m_TunnelService = service;
            }
            catch (Exception)
            {
                // The unused service is disposed before rethrowing; ActivateMode turns the
                // exception into -268.
                service.Dispose();
                throw;
            }
        }

        private void CloseTunnelEndpoint()
        {
            if (m_TunnelHost == null)
            {
                return;
            }
            // Abort drops connected clients at once instead of waiting for them. The service is
            // disposed only after its host has been aborted.
            m_TunnelHost.Abort();
            m_TunnelService.Dispose();
            m_TunnelHost = null;
            m_TunnelService = null;
            // The dropped clients no longer keep the tunnel active, as the keep-alive check would
            // find; it stops with the service.
            lock (TunnelServiceState.Lock)
            {
                TunnelServiceState.Current.IsTunnelActive = false;
                TunnelServiceState.NotifyStateChange();
            }
        }
    }
}
