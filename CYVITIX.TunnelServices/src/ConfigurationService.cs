/*
 * Runs as a WCF service whose asynchronous operations do no work themselves: each packs a command,
 * the caller's request id and an optional payload into a ConfigurationServiceResponse and raises
 * NewCommand with it on a thread-pool task. If nothing is subscribed, the command is given Result
 * 260 and published as the last executed command in the shared TunnelServiceState, under that
 * state's lock. The Sync operations run on the calling thread through the configuration
 * controller, a new CertificateController, the tunnel service agent, or the DecisionMaker and
 * SyncExecutor delegates. Those delegates must be assigned first, or the calls that need them
 * return negative codes.
 */
namespace CYVITIX.TunnelServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.ServiceAgents;
    using CYVITIX.TunnelBasics;
    using CYVITIX.TunnelBasics.Alm;
    using CYVITIX.TunnelBasics.Certificates;
    using CYVITIX.TunnelBasics.Config;
    using CYVITIX.TunnelBasics.Trace;

    /// <summary>
    /// One instance serves every client, so the event and both delegate properties are shared by
    /// all sessions. Reentrant allows further calls into the instance while a call is waiting on an
    /// outgoing call, and clients receive exception details.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class ConfigurationService : IConfigurationService
    {
        private readonly TraceManaged m_Trace;
        /// <summary>
        /// Receives every asynchronous command; handlers run on a thread-pool thread, not on the
        /// WCF call's thread.
        /// </summary>
        public event EventHandler<NewCommandEventArgs> NewCommand;

        /// <summary>
        /// Consulted before a synchronous configuration write. Any non-zero result is returned to
        /// the caller unchanged and the write is skipped; while null, those writes return -271.
        /// </summary>
        public CanExecuteCommand DecisionMaker { get; set; }

        /// <summary>
        /// Runs the three synchronous mode switches; while null, they return -270 without doing
        /// anything.
        /// </summary>
        public ExecuteCommand SyncExecutor { get; set; }

        public ConfigurationService()
        {
            m_Trace = TraceManaged.GetTrace();
        }

        private void DelegateCommand(ConfigurationServiceResponse command)
        {
            // Copying the delegate first means a handler removed on another thread after the null
            // check cannot cause a NullReferenceException.
            var newCommand = NewCommand;
            if (newCommand != null)
            {
                // The WCF call returns at once, so the caller never sees the handler's outcome or
                // any exception it throws.
                Task.Run(() => newCommand(this, new NewCommandEventArgs { Command = command }));
                return;
            }
            m_Trace.Trace(1, "S7TunnelConfigurationService.ActivateLocalMode ERROR no observer found! tunnel manager not initialized?");
            // Only this path changes Result from the 0 set at creation, so state observers can
            // tell an undelivered command from a delivered one.
            command.Result = 260;
            var lockTaken = false;
            try
            {
                // Passing lockTaken by ref lets the finally block release the lock only if it was
                // actually acquired, even when Enter is interrupted.
                Monitor.Enter(TunnelServiceState.Lock, ref lockTaken);
                TunnelServiceState.Current.LastExecutedCommand = command;
                // The notification is raised while still holding the lock, so observers see
                // LastExecutedCommand and the rest of the state together.
                TunnelServiceState.NotifyStateChange();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(TunnelServiceState.Lock);
            }
        }

        private void CreateDelegateCommand(Commands command, int requestId, object data = null)
        {
            // Data stays null for commands that carry no payload, such as the mode switches and
            // the reads.
            var newCommand = new ConfigurationServiceResponse { Command = command, RequestId = requestId, Result = 0, Data = data };
            DelegateCommand(newCommand);
        }

        public void ActivateLocalMode(int requestId)
        {
            CreateDelegateCommand(Commands.ActivateLocalMode, requestId);
        }

        public void ActivateServerMode(int requestId)
        {
            CreateDelegateCommand(Commands.ActivateServerMode, requestId);
        }

        public void ActivateClientMode(int requestId)
        {
            CreateDelegateCommand(Commands.ActivateClientMode, requestId);
        }

        public void ReadClientConfiguration(int requestId)
        {
            CreateDelegateCommand(Commands.ReadClientConfiguration, requestId);
        }

        public void ApplyNewClientConfiguration(int requestId, IConfiguration newConfiguration)
        {
            CreateDelegateCommand(Commands.ApplyNewClientConfiguration, requestId, newConfiguration);
        }

        public void ReadServerConfiguration(int requestId)
        {
            CreateDelegateCommand(Commands.ReadServerConfiguration, requestId);
        }

        public void ApplyServerConfiguration(int requestId, IConfiguration newConfiguration)
        {
            CreateDelegateCommand(Commands.ApplyNewServerConfiguration, requestId, newConfiguration);
        }

        public void CreateImportCertificate(int requestId, string filePath)
        {
            // Each certificate command fills only the CertificateData fields it needs; the rest
            // keep their defaults.
            CreateDelegateCommand(Commands.CreateImportCertificate, requestId, new CertificateData { FilePath = filePath });
        }

        public void CreateUserAuthCertificate(int requestId, string name, DateTime starTimeUtc, DateTime endTimeUtc, string filePath)
        {
            CreateDelegateCommand(Commands.CreateUserAuthCertificate, requestId, new CertificateData { FilePath = filePath, Name = name, StartTime = starTimeUtc, EndTime = endTimeUtc });
        }

        public void ImportCertificate(int requestId, Modes mode, string filePath)
        {
            CreateDelegateCommand(Commands.ImportCertificate, requestId, new CertificateData { FilePath = filePath, Mode = mode });
        }

        public void ExportCertificate(int requestId, string thumbprint, Modes mode, string filePath)
        {
            CreateDelegateCommand(Commands.ExportCertificate, requestId, new CertificateData { FilePath = filePath, Mode = mode, Thumbprint = thumbprint});
        }

        public void GetCertificatesFromStore(int requestId, Modes mode)
        {
            CreateDelegateCommand(Commands.GetCertificatesFromStore, requestId, new CertificateData { Mode = mode });
        }

        public void CheckClientConnection4Config(int requestId, IConfiguration configurationToCheck)
        {
            // This request is sent as Commands.CheckConnection.
            CreateDelegateCommand(Commands.CheckConnection, requestId, configurationToCheck);
        }

        /// <summary>
        /// Returns 263 when the argument is not a Configuration, -1 when reaching or calling the
        /// agent throws, and otherwise the agent's own result.
        /// </summary>
        public int CheckClientConnection4ConfigSync(IConfiguration configurationToCheck)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.CheckClientConnection4ConfigSync");
            int ret;
            var config = configurationToCheck as Configuration;
            if (config == null)
            {
                ret = 263;
                return ret;
            }
            try
            {
                // Obtaining the agent is inside the try, so any exception from it also produces
                // -1.
                var proxy = TunnelServiceAgent.CurrentInstance;
                ret = proxy.CheckConnection(configurationToCheck);
            }
            catch (Exception e)
            {
                m_Trace.Trace(1, "S7TunnelConfigurationService.CheckClientConnection4ConfigSync Exception <" + e.Message + ">");
                ret = -1;
            }
            return ret;
        }
        public void CheckLicence(int requestId)
        {
            CreateDelegateCommand(Commands.CheckLicence, requestId);
        }

        public IConfiguration ReadClientConfigurationSync()
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ReadClientConfigurationSync");
            var configCtrl = ConfigurationController.Instance;
            return configCtrl.ReadClientConfig();
        }
        /// <summary>
        /// The checks run in a fixed order: type, then whether DecisionMaker is set, then its
        /// verdict, and only then the write. For example, if DecisionMaker returns 5, the caller
        /// gets 5 and the stored client configuration is unchanged.
        /// </summary>
        public int ApplyNewClientConfigurationSync(IConfiguration newConfiguration)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ApplyNewClientConfigurationSync");
            if (!(newConfiguration is Configuration))
            {
                return 263;
            }
            int ret;
            if (DecisionMaker == null)
            {
                ret = -271;
                return ret;
            }
            ret = DecisionMaker(Commands.ApplyNewClientConfigurationSync);
            if (ret != 0)
            {
                return ret;
            }
            var configuration = (Configuration)newConfiguration;
            var configCtrl = ConfigurationController.Instance;
            ret = configCtrl.WriteClientConfig(configuration);
            return ret;
        }

        public IConfiguration ReadServerConfigurationSync()
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ReadServerConfigurationSync");
            var configCtrl = ConfigurationController.Instance;
            return configCtrl.ReadServerConfig();
        }

        /// <summary>
        /// Follows the same check order as the client variant, but asks about and writes the server
        /// configuration.
        /// </summary>
        public int ApplyServerConfigurationSync(IConfiguration newConfiguration)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ApplyServerConfigurationSync");
            if (!(newConfiguration is Configuration))
            {
                return 263;
            }
            int ret;
            if(DecisionMaker == null)
            {
                ret = -271;
                return ret;
            }
            ret = DecisionMaker(Commands.ApplyNewServerConfigurationSync);
            if (ret != 0)
            {
                return ret;
            }
            var configuration = (Configuration) newConfiguration;
            var configCtrl = ConfigurationController.Instance;
            ret = configCtrl.WriteServerConfig(configuration);
            return ret;
        }

        /// <summary>
        /// Gives the same result as ReadClientConfigurationSync but writes no trace entry.
        /// </summary>
        public IConfiguration GetClientConfiguration()
        {
            var configCtrl = ConfigurationController.Instance;
            return configCtrl.ReadClientConfig();
        }
        public IConfigurationServiceResponse CreateImportCertificateSync(string filePath)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.CreateBindCertificateSync");
            // A new controller is created for each call, so no certificate state is kept between
            // calls.
            var cc = new CertificateController();
            var certData = new CertificateData {FilePath = filePath};
            return cc.SyncCertificateHandling(Commands.CreateImportCertificateSync, certData);
        }

        public IConfigurationServiceResponse CreateUserAuthCertificateSync(string name, DateTime starTimeUtc, DateTime endTimeUtc, string filePath)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.CreateUserAuthCertificateSync");
            var cc = new CertificateController();
            var certData = new CertificateData { FilePath = filePath, Name = name, StartTime = starTimeUtc, EndTime = endTimeUtc};
            return cc.SyncCertificateHandling(Commands.CreateUserAuthCertificateSync, certData);
        }
        public IConfigurationServiceResponse ImportCertificateSync(Modes mode, string filePath)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ImportCertificateSync");
            var cc = new CertificateController();
            var certData = new CertificateData { Mode = mode, FilePath = filePath };
            return cc.SyncCertificateHandling(Commands.ImportCertificateSync, certData);
        }
        public IConfigurationServiceResponse ExportCertificateSync(string thumbprint, Modes mode, string filePath)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.ExportCertificateSync");
            var cc = new CertificateController();
            var certData = new CertificateData { Thumbprint = thumbprint, Mode = mode, FilePath = filePath };
            return cc.SyncCertificateHandling(Commands.ExportCertificateSync, certData);
        }
        public IConfigurationServiceResponse GetCertificatesFromStoreSync(Modes mode)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.GetCertificatesFromStoreSync");
            var cc = new CertificateController();
            var certData = new CertificateData { Mode = mode };
            return cc.SyncCertificateHandling(Commands.GetCertificatesFromStoreSync, certData);
        }

        /// <summary>
        /// Passes two fixed XML request strings to a new AlmClient and reports true only when that
        /// call returns 0.
        /// </summary>
        public bool CheckLicenceSync()
        {
            m_Trace.Trace(3, "S7TunnelConfigurationService.CheckLicenceSync");
            var ret = new AlmClient().CheckLicenceAvailable(
                "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><grant LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"        COUNT=\"0\"        LOGON_STATION=\"\"        USER_SID=\"\"        USER_NAME=\"\"        PARAMETER=\"0x4013\"",
                "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"") == 0;
            return ret;
        }

        /// <summary>
        /// Returns SyncExecutor's result unchanged, so the caller gets whatever code the executor
        /// produces.
        /// </summary>
        public int ActivateLocalModeSync()
        {
            if (SyncExecutor == null)
            {
                return -270;
            }
            return SyncExecutor(Commands.ActivateLocalModeSync);
        }

        public int ActivateServerModeSync()
        {
            if (SyncExecutor == null)
            {
                return -270;
            }
            return SyncExecutor(Commands.ActivateServerModeSync);
        }

        public int ActivateClientModeSync()
        {
            if (SyncExecutor == null)
            {
                return -270;
            }
            return SyncExecutor(Commands.ActivateClientModeSync);
        }

        /// <summary>
        /// Does nothing; a call that completes shows only that the service answered.
        /// </summary>
        public void KeepAlive()
        {
        }

        /// <summary>
        /// Despite the missing Sync suffix, this runs synchronously, and it is the only certificate
        /// operation that passes a list of domain names to the controller.
        /// </summary>
        public IConfigurationServiceResponse CreateExportCertificate(Modes mode, string name, DateTime startTimeUtc, DateTime endTimeUtc, string filePath, List<string> domainNames)
        {
            m_Trace.Trace(1, "S7TunnelConfigurationService.CreateExportCertificate");
            var cc = new CertificateController();
            var certData = new CertificateData { Mode = mode, FilePath = filePath, Name = name, StartTime = startTimeUtc, EndTime = endTimeUtc};
            return cc.SyncCertificateHandling(Commands.CreateExportCertificate, certData, domainNames);
        }
    }
}
