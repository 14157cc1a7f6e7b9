/*
 * Declares the WCF contract for switching the tunnel's mode, reading and applying server and
 * client configurations, and creating, importing, exporting and listing certificates. Most
 * operations come twice: once as a void call with a requestId, once as a ...Sync call with a
 * direct result. The known types let IConfiguration arguments and IConfigurationServiceResponse
 * results cross the wire as Configuration and ConfigurationServiceResponse.
 */
namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using CYVITIX.CommonServices.Tunnel;

    /// <summary>
    /// Configures the tunnel service. Calls taking a requestId return at once; their result
    /// comes as the state's last executed command. The ...Sync calls return their result.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(Configuration))]
    [ServiceKnownType(typeof(ConfigurationServiceResponse))]
    public interface IConfigurationService
    {
        [OperationContract]
        void ActivateLocalMode(int requestId);

        [OperationContract]
        void ActivateServerMode(int requestId);

        [OperationContract]
        void ActivateClientMode(int requestId);

        [OperationContract]
        void ReadClientConfiguration(int requestId);

        /// <summary>
        /// The serializer can carry only Configuration for this parameter, the one known type that
        /// implements IConfiguration.
        /// </summary>
        [OperationContract]
        void ApplyNewClientConfiguration(int requestId, IConfiguration newConfiguration);

        [OperationContract]
        void ReadServerConfiguration(int requestId);

        [OperationContract]
        void ApplyServerConfiguration(int requestId, IConfiguration newConfiguration);

        [OperationContract]
        void CreateImportCertificate(int requestId, string filePath);

        /// <summary>
        /// starTimeUtc keeps its spelling because WCF uses parameter names as message element
        /// names, so renaming it changes the wire format for existing clients.
        /// </summary>
        [OperationContract]
        void CreateUserAuthCertificate(int requestId, string name, DateTime starTimeUtc, DateTime endTimeUtc, string filePath);

        /// <summary>
        /// mode picks the certificate store as Modes describes; the same mode locates the
        /// certificate for ExportCertificate and GetCertificatesFromStore.
        /// </summary>
        [OperationContract]
        void ImportCertificate(int requestId, Modes mode, string filePath);

        [OperationContract]
        void ExportCertificate(int requestId, string thumbprint, Modes mode, string filePath);

        [OperationContract]
        void GetCertificatesFromStore(int requestId, Modes mode);

        [OperationContract]
        void CheckClientConnection4Config(int requestId, IConfiguration configurationToCheck);

        /// <summary>
        /// Returns the check's result code directly instead of through the state's last executed
        /// command.
        /// </summary>
        [OperationContract]
        int CheckClientConnection4ConfigSync(IConfiguration configurationToCheck);

        [OperationContract]
        void CheckLicence(int requestId);

        /// <summary>
        /// Returns a Configuration typed as IConfiguration; callers cast it to reach Host, Port and
        /// System.
        /// </summary>
        [OperationContract]
        IConfiguration ReadClientConfigurationSync();

        [OperationContract]
        int ApplyNewClientConfigurationSync(IConfiguration newConfiguration);

        [OperationContract]
        IConfiguration ReadServerConfigurationSync();

        [OperationContract]
        int ApplyServerConfigurationSync(IConfiguration newConfiguration);

        [OperationContract]
        IConfiguration GetClientConfiguration();

        [OperationContract]
        IConfigurationServiceResponse CreateImportCertificateSync(string filePath);

        [OperationContract]
        IConfigurationServiceResponse CreateUserAuthCertificateSync(string name, DateTime starTimeUtc, DateTime endTimeUtc, string filePath);

        [OperationContract]
        IConfigurationServiceResponse ImportCertificateSync(Modes mode, string filePath);

        [OperationContract]
        IConfigurationServiceResponse ExportCertificateSync(string thumbprint, Modes mode, string filePath);

        [OperationContract]
        IConfigurationServiceResponse GetCertificatesFromStoreSync(Modes mode);

        [OperationContract]
        bool CheckLicenceSync();

        [OperationContract]
        int ActivateLocalModeSync();

        [OperationContract]
        int ActivateServerModeSync();

        [OperationContract]
        int ActivateClientModeSync();

        /// <summary>
        /// Takes and returns nothing, so a completed call shows only that the channel is still
        /// open.
        /// </summary>
        [OperationContract]
        void KeepAlive();

        /// <summary>
        /// Answers directly although its name lacks Sync. It takes the store mode, a validity range
        /// and a list of domain names in one call, and the response's Data carries what was
        /// produced.
        /// </summary>
        [OperationContract]
        IConfigurationServiceResponse CreateExportCertificate(Modes mode, string name, DateTime startTimeUtc, DateTime endTimeUtc, string filePath, List<string> domainNames);
    }
}
