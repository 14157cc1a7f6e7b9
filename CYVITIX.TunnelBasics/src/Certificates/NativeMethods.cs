/*
 * Declares the Win32 structures and imports for building a self-signed certificate: a CryptoAPI
 * key container and key, an encoded subject name, a subject alternative name extension of DNS
 * names, time conversion, and certificate creation and release. The structures mirror the native
 * layouts field for field, so they can be passed by reference or placed in unmanaged memory and
 * pointed to. Every import sets the last error, so a false or zero return can be followed by
 * Marshal.GetLastWin32Error. Handles come in pairs: a generated key is released with
 * CryptDestroyKey, and a created certificate context with CertFreeCertificateContext.
 */
using System;
using System.Runtime.InteropServices;

namespace CYVITIX.TunnelBasics.Certificates
{
    /// <summary>
    /// Windows CryptoAPI, certificate and time functions used by the CertificateController to create
    /// self signed certificates.
    /// </summary>
    internal static class NativeMethods
    {
        #region constants
        /// <summary>
        /// CERT_ALT_NAME_DNS_NAME: the alternative name entry holds a DNS name.
        /// </summary>
        public const uint CertAltNameDnsName = 3;

        /// <summary>
        /// X509_ALTERNATE_NAME: structure type id for CryptEncodeObject (a number passed as LPCSTR).
        /// </summary>
        public static readonly IntPtr X509AlternateName = new IntPtr(12);
        #endregion

        #region structures
        /// <summary>
        /// SYSTEMTIME: eight 16-bit fields in this order; CertCreateSelfSignCertificate takes the
        /// validity start and end in this form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SystemTime
        {
            public short Year;
            public short Month;
            public short DayOfWeek;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short Milliseconds;
        }

        /// <summary>
        /// CRYPT_DATA_BLOB / CERT_NAME_BLOB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CryptoApiBlob
        {
            /// <summary>
            /// Byte count of the buffer at Data; the buffer outlives every call that is given the
            /// blob.
            /// </summary>
            public int DataLength;
            public IntPtr Data;

            public CryptoApiBlob(int dataLength, IntPtr data)
            {
                DataLength = dataLength;
                Data = data;
            }
        }

        /// <summary>
        /// CRYPT_OBJID_BLOB: parameters of an algorithm identifier or the value of an extension.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CryptoAlgorithmBlob
        {
            /// <summary>
            /// Byte count first, then the pointer; on 64-bit the sequential layout pads the pointer
            /// to offset 8, as the native struct does.
            /// </summary>
            public uint CbData;
            public IntPtr PbData;
        }

        /// <summary>
        /// CRYPT_ALGORITHM_IDENTIFIER.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CryptAlgorithemIdentifier
        {
            /// <summary>
            /// Dotted OID as an ANSI string, because the native field is a char pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CryptoAlgorithmBlob Parameters;
        }

        /// <summary>
        /// CRYPT_KEY_PROV_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CryptKeyProviderInformation
        {
            /// <summary>
            /// Wide strings, matching the LPWSTR fields of CRYPT_KEY_PROV_INFO.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProviderName;
            /// <summary>
            /// ProviderType and KeySpec identify the provider and key the certificate is linked to;
            /// they correspond to the arguments given to CryptAcquireContextW and CryptGenKey.
            /// </summary>
            public int ProviderType;
            public int Flags;
            /// <summary>
            /// Count and pointer of extra provider parameters; zero and IntPtr.Zero mean there are
            /// none.
            /// </summary>
            public int ProviderParameterCount;
            public IntPtr ProviderParameters;
            public int KeySpec;
        }

        /// <summary>
        /// CERT_EXTENSION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CertExtension
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            /// <summary>
            /// A Win32 BOOL, so an int holding 0 or 1 rather than a managed bool.
            /// </summary>
            public int fCritical;
            /// <summary>
            /// The DER-encoded extension value, such as the bytes CryptEncodeObject produces.
            /// </summary>
            public CryptoAlgorithmBlob Parameters;
        }

        /// <summary>
        /// CERT_EXTENSIONS; a class, so that it is passed as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CertExtensions
        {
            /// <summary>
            /// Number of CertExtension elements laid out one after another at certExtensions.
            /// </summary>
            public uint count;
            public IntPtr certExtensions;
        }

        /// <summary>
        /// The union of CERT_ALT_NAME_ENTRY: every choice is a pointer or a blob starting with one.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct CertAltNameEntryUnion
        {
            /// <summary>
            /// Both fields start at offset 0, so the union is as large as the blob; with
            /// dwAltNameChoice set to CertAltNameDnsName, only pwszDNSName is read.
            /// </summary>
            [FieldOffset(0)]
            public IntPtr pwszDNSName;
            [FieldOffset(0)]
            public CryptoAlgorithmBlob Blob;
        }

        /// <summary>
        /// CERT_ALT_NAME_ENTRY.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CertAltNameEntry
        {
            public uint dwAltNameChoice;
            public CertAltNameEntryUnion Value;
        }

        /// <summary>
        /// CERT_ALT_NAME_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CertAltNameInfo
        {
            /// <summary>
            /// Number of CertAltNameEntry elements in the unmanaged array at rgAltEntry.
            /// </summary>
            public uint cAltEntry;
            public IntPtr rgAltEntry;
        }
        #endregion

        #region imports
        /// <summary>
        /// fileTime is a FILETIME held as one 64-bit value: 100-nanosecond ticks since 1601 UTC, as
        /// DateTime.ToFileTimeUtc returns them.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FileTimeToSystemTime(ref long fileTime, out SystemTime systemTime);

        /// <summary>
        /// ExactSpelling with the W suffix binds the wide entry point directly; providerContext
        /// holds a usable handle only when the call returns true.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptAcquireContextW(out IntPtr providerContext, string container, string provider,
            int providerType, int flags);

        /// <summary>
        /// algorithmId selects the key type; the handle it returns is released with
        /// CryptDestroyKey.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptGenKey(IntPtr providerContext, int algorithmId, int flags, out IntPtr cryptKeyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptDestroyKey(IntPtr cryptKeyHandle);

        /// <summary>
        /// Two-call pattern: with encoded null, encodedLength receives the needed size, and a
        /// second call fills a buffer of that size. x500 points at a wide string that stays
        /// allocated for the call.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CertStrToNameW(int certificateEncodingType, IntPtr x500, int strType, IntPtr reserved,
            [Out] byte[] encoded, ref int encodedLength, out IntPtr errorString);

        /// <summary>
        /// Returns a certificate context pointer, or IntPtr.Zero on failure; a null CertExtensions
        /// is marshaled as a null pointer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateSelfSignCertificate(IntPtr providerHandle, ref CryptoApiBlob subjectIssuerBlob,
            int flags, ref CryptKeyProviderInformation keyProviderInformation, IntPtr signatureAlgorithm,
            ref SystemTime startTime, ref SystemTime endTime, CertExtensions extensions);

        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CertFreeCertificateContext(IntPtr certificateContext);

        /// <summary>
        /// The same size query as CertStrToNameW; structType is X509AlternateName when encoding a
        /// CertAltNameInfo.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptEncodeObject(int certificateEncodingType, IntPtr structType,
            ref CertAltNameInfo structInfo, [Out] byte[] encoded, ref int encodedLength);
        #endregion
    }
}
