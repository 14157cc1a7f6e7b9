/*
 * Binds a certificate to an IP address and port in the Windows HTTP server API's SSL
 * configuration. BindCertificateToAddress reads the server configuration and resolves its host to
 * one address. It copies the serialized socket address and the certificate hash into unmanaged
 * memory and points an HttpServiceConfigSslSet at them. It then opens the API in configuration
 * mode and sets the binding, or deletes and sets again if one is already there. It closes the API
 * before freeing the buffers and turns a native error code into an HRESULT for the caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CYVITIX.CommonInterfaces;
using CYVITIX.TunnelBasics.Config;
using CYVITIX.TunnelBasics.Trace;

namespace CYVITIX.TunnelBasics.Certificates
{
    /// <summary>
    /// Binds a certificate for SSL to the address and port of the server configuration through the
    /// HTTP server API, as "netsh http add sslcert" does.
    /// </summary>
    internal class CertificatePortBinder
    {
        #region private members
        /// <summary>
        /// HTTP_INITIALIZE_CONFIG opens only the configuration part of the API; the same flag goes
        /// to HttpTerminate to close what was opened.
        /// </summary>
        private const uint HttpInitializeConfig = 2;
        /// <summary>
        /// Configuration id that selects SSL certificate bindings keyed by IP address and port.
        /// </summary>
        private const int HttpServiceConfigSslCertInfo = 1;
        /// <summary>
        /// Win32 ERROR_ALREADY_EXISTS, returned by the set call when the address and port already
        /// carry a binding.
        /// </summary>
        private const uint ErrorAlreadyExists = 183;

        /// <summary>
        /// Application id recorded with the binding.
        /// </summary>
        private static readonly Guid ApplicationId = new Guid("0c8b3e69-0368-4d02-943a-e21721d23acf");

        private readonly TraceManaged m_trace;
        #endregion

        #region native
        /// <summary>
        /// HTTPAPI_VERSION; Major 1 with Minor left at 0 is the version passed to HttpInitialize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HttpApiVersion
        {
            public ushort Major;
            public ushort Minor;
        }

        /// <summary>
        /// HTTP_SERVICE_CONFIG_SSL_SET: the key (a sockaddr) followed by the SSL parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigSslSet
        {
            /// <summary>
            /// Points at the raw sockaddr bytes that form the binding's key; the memory stays
            /// allocated until the last native call has returned.
            /// </summary>
            public IntPtr pIpPort;
            public int SslHashLength;
            /// <summary>
            /// Points at SslHashLength bytes of the certificate hash, the binary form of the
            /// thumbprint.
            /// </summary>
            public IntPtr pSslHash;
            public Guid AppId;
            /// <summary>
            /// Name of the local machine store holding the certificate; StoreName.My becomes "My"
            /// through ToString.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            /// <summary>
            /// This and every later field stay zero or null in the struct built below.
            /// </summary>
            public uint DefaultCertCheckMode;
            public int DefaultRevocationFreshnessTime;
            public int DefaultRevocationUrlRetrievalTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            public uint DefaultFlags;
        }

        [DllImport("httpapi.dll")]
        private static extern uint HttpInitialize(HttpApiVersion version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll")]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, int configId,
            ref HttpServiceConfigSslSet configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, int configId,
            ref HttpServiceConfigSslSet configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        private static extern uint HttpTerminate(uint flags, IntPtr reserved);
        #endregion

        public CertificatePortBinder()
        {
            m_trace = TraceManaged.GetTrace();
        }

        /// <summary>
        /// Binds the certificate (found in the local machine store of that name) to the server
        /// configuration's host and port, replacing a certificate bound there before. Returns
        /// Result.Ok, Result.FailResolveHost or the HRESULT of the HTTP server API's error.
        /// </summary>
        public int BindCertificateToAddress(X509Certificate2 certificate, StoreName storeName)
        {
            // A null certificate is rejected before the configuration is read or any memory is
            // allocated.
            if (certificate == null)
            {
                return (int)Result.InvalidParam;
            }
            var configuration = ConfigurationController.Instance.ReadServerConfig();
            IPAddress address;
            try
            {
                address = IPAddress.TryParse(configuration.Host, out address) ? address
                    : Dns.GetHostAddresses(configuration.Host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault();
            }
            catch (SocketException)
            {
                // A failed lookup is handled like an empty answer and ends in FailResolveHost.
                address = null;
            }
            if (address == null)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificatePortBinder.BindCertificateToAddress cannot resolve <" + configuration.Host + ">");
                return (int)Result.FailResolveHost;
            }

            // Serialize yields the sockaddr layout the API takes as key: 16 bytes for IPv4, 28 for
            // IPv6, with the port in network byte order.
            var socketAddress = new IPEndPoint(address, configuration.Port).Serialize();
            var hash = certificate.GetCertHash();
            var ipPort = Marshal.AllocHGlobal(socketAddress.Size);
            var sslHash = Marshal.AllocHGlobal(hash.Length);
            uint result;
            try
            {
                // Copied one byte at a time because SocketAddress exposes its bytes only through
                // its indexer.
                for (var i = 0; i < socketAddress.Size; i++)
                {
                    Marshal.WriteByte(ipPort, i, socketAddress[i]);
                }
                Marshal.Copy(hash, 0, sslHash, hash.Length);
                var sslSet = new HttpServiceConfigSslSet
                {
                    pIpPort = ipPort,
                    SslHashLength = hash.Length,
                    pSslHash = sslHash,
                    AppId = ApplicationId,
                    pSslCertStoreName = storeName.ToString()
                };
                // Size of the struct's native layout, passed with each call as the length of the
                // configuration record.
                var size = Marshal.SizeOf(typeof(HttpServiceConfigSslSet));

                // Version 1.0 with the configuration flag. A nonzero result skips every
                // configuration call and HttpTerminate and is reported below as an HRESULT.
                result = HttpInitialize(new HttpApiVersion { Major = 1 }, HttpInitializeConfig, IntPtr.Zero);
                if (result == 0)
                {
                    result = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigSslCertInfo, ref sslSet, size, IntPtr.Zero);
                    // An existing binding on the same address and port is replaced by deleting it
                    // with the same key and setting it again; a failed delete leaves its own code
                    // in result.
                    if (result == ErrorAlreadyExists)
                    {
                        result = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigSslCertInfo, ref sslSet, size, IntPtr.Zero);
                        if (result == 0)
                        {
                            result = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigSslCertInfo, ref sslSet, size, IntPtr.Zero);
                        }
                    }
                    // Closes what HttpInitialize opened; its return value is ignored so that
                    // result keeps the outcome of the binding.
                    HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
                }
            }
            finally
            {
                // Runs whether the native calls succeed, fail or throw, so the two buffers are
                // released exactly once.
                Marshal.FreeHGlobal(ipPort);
                Marshal.FreeHGlobal(sslHash);
            }
            if (result != 0)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificatePortBinder.BindCertificateToAddress " + address + ":" + configuration.Port + " failed with " + result);
                // Wraps the Win32 code as a FACILITY_WIN32 HRESULT: 5 becomes 0x80070005, 183
                // becomes 0x800700B7.
                return unchecked((int)0x80070000 | (int)result);
            }
            m_trace.Trace(TraceId.Info, "CertificatePortBinder.BindCertificateToAddress " + certificate.Thumbprint + " bound to " + address + ":" + configuration.Port);
            return (int)Result.Ok;
        }
    }
}
