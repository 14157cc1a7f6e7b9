/*
 * Commands gives each configuration service command a number. The first block numbers itself
 * implicitly from 0 in declaration order, and the aliases below reuse those numbers, so reordering
 * the first block also moves the aliases.
 */
namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Commands of the configuration service. The service sends some under other names than the
    /// certificate controller switches on; those names are aliases of the same values.
    /// </summary>
    public enum Commands
    {
        ActivateLocalMode,
        ActivateServerMode,
        ActivateClientMode,
        ReadClientConfiguration,
        ApplyNewClientConfiguration,
        ReadServerConfiguration,
        ApplyNewServerConfiguration,
        CheckConnection,
        CheckLicence,
        CreateImportCertificate,
        CreateCertificate,
        ImportCertificate,
        ExportCertificate,
        GetCertificateList,
        CreateCertificateWithDomainNameSupport,
        /// <summary>
        /// The V2 certificate commands take values 15 to 19; for example, GetCertificateListV2 is
        /// 19.
        /// </summary>
        CreateImportCertificateV2,
        CreateCertificateV2,
        ImportCertificateV2,
        ExportCertificateV2,
        GetCertificateListV2,
        ActivateLocalModeSync,
        ActivateServerModeSync,
        ActivateClientModeSync,
        ApplyNewClientConfigurationSync,
        ApplyNewServerConfigurationSync,

        /// <summary>
        /// Each alias has the same value as its target, so one switch cannot hold case labels for
        /// both names; the compiler rejects the duplicate.
        /// </summary>
        CreateImportCertificateSync = CreateImportCertificateV2,
        /// <summary>
        /// This alias resolves to CreateCertificate, which is 10. Its Sync counterpart resolves to
        /// CreateCertificateV2, which is 16.
        /// </summary>
        CreateUserAuthCertificate = CreateCertificate,
        CreateUserAuthCertificateSync = CreateCertificateV2,
        ImportCertificateSync = ImportCertificateV2,
        ExportCertificateSync = ExportCertificateV2,
        GetCertificatesFromStore = GetCertificateList,
        GetCertificatesFromStoreSync = GetCertificateListV2,
        CreateExportCertificate = CreateCertificateWithDomainNameSupport
    }
}
