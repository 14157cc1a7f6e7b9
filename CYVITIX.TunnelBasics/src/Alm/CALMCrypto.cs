/*
 * Creates an ephemeral Diffie-Hellman key through the Windows CryptoAPI so its public part can be
 * handed to the licensing DLL as a blob, and can derive a shared key from a peer blob for
 * encrypting and decrypting data. A static provider handle and key container are shared by all
 * instances: InitCryptProvider must be called before constructing an instance and
 * ReleaseCryptProvider deletes the container afterwards. Each instance owns its own DH key and
 * exchange key handles, which Close and the finalizer destroy. The constructor loads the static P
 * and G buffers into a new DH key, GetPublicBlob exports its public key, and SetPublicBlob imports
 * a peer key to produce the exchange key used by EncodeData and DecodeData.
 */
using System;
using System.Runtime.InteropServices;

namespace CYVITIX.TunnelBasics.Alm
{
   /// <summary>
   /// Compatible with ALM DLL in Win32
   /// workaround for errors with different Crypto Providers installed 
   /// </summary>
   internal class CALMCrypto
    {
        // -------------------------------------------------------------------
        // Use the CAPI definitions for the following number constants
        private const int PKCS_7_ASN_ENCODING = 0x00010000;
        private const int X509_ASN_ENCODING = 0x00000001;
        private const int USED_ENCODING = (X509_ASN_ENCODING | PKCS_7_ASN_ENCODING);

        private const string MS_ENH_DSS_DH_PROV = "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider";
        private const int PROV_DSS_DH = 13;

        private const int ALG_CLASS_KEY_EXCHANGE = (5 << 13);
        private const int ALG_TYPE_DH = (5 << 9);
        private const int ALG_SID_DH_EPHEM = 2;
        /// <summary>
        /// Combines class, type and sub-id into the CryptoAPI algorithm id: 0xA000 | 0xA00 | 2
        /// gives 0xAA02.
        /// </summary>
        private const int CALG_DH_EPHEM = (ALG_CLASS_KEY_EXCHANGE
                                           | ALG_TYPE_DH
                                           | ALG_SID_DH_EPHEM);

        private const int ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        private const int ALG_TYPE_BLOCK = (3 << 9);
        private const int ALG_SID_CYLINK_MEK = 12;
        /// <summary>
        /// Same composition for the symmetric algorithm assigned to the exchange key: 0x6000 |
        /// 0x600 | 12 gives 0x660C.
        /// </summary>
        private const int CALG_CYLINK_MEK = (ALG_CLASS_DATA_ENCRYPT
                                             | ALG_TYPE_BLOCK
                                             | ALG_SID_CYLINK_MEK);

        /// <summary>
        /// Container flags: the machine keyset is always used, combined with NEWKEYSET to create
        /// the container or with DELETEKEYSET to remove it.
        /// </summary>
        private const int CRYPT_MACHINE_KEYSET = 0x00000020;
        private const int CRYPT_NEWKEYSET = 0x00000008;
        private const int CRYPT_DELETEKEYSET = 0x00000010;

        /// <summary>
        /// Generates the DH key without its final values, so P and G can be set before KP_X
        /// completes it in Init.
        /// </summary>
        private const int CRYPT_PREGEN = 0x00000040;

        /// <summary>
        /// Only these two errors from opening the container cause a second attempt that creates it;
        /// any other error fails provider setup.
        /// </summary>
        private const uint NTE_BAD_KEYSET = (uint)0x80090016;
        private const uint NTE_KEYSET_NOT_DEF = (uint)0x80090019;


        /// <summary>
        /// Both DH parameters are 64 bytes, which makes a 512-bit key; Init reuses cbGClient as the
        /// length for P as well.
        /// </summary>
        private const int cbGClient = 64;
        private const int cbPClient = 64;

        /// <summary>
        /// Key parameter ids for CryptSetKeyParam; Init sets P, then G, then X in that order.
        /// </summary>
        private const int KP_P = 11;
        private const int KP_G = 12;
        private const int KP_X = 14;

        private const int KP_ALGID = 7;

        /// <summary>
        /// Export type that writes only the public half of the DH key.
        /// </summary>
        private const int PUBLICKEYBLOB = 0x6;


        /////////////////////////////////////////////////////////////////////////////
        ///  Assume that all buffers are filled with the data when they are passed
        ///  to these routines

        /// ///////////////////////////////////////////////////////////////////////
        /// Structure support for passing buffers back and forth
        /// 
        public struct CRYPTOAPI_BLOB
        {
            /// <summary>
            /// Managed form handed to callers, holding the byte count and the key bytes as an
            /// array.
            /// </summary>
            public int cbData;
            public byte[] pbData;
        }

        /// <summary>
        /// Sequential layout matching the native blob of a length followed by a pointer, which Init
        /// marshals to pass P and G to CryptSetKeyParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPTOAPI_BLOB_Intern
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Every import sets SetLastError, so Marshal.GetLastWin32Error right after a failed call
        /// returns that call's error code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContext(
           ref IntPtr phProv,
           string pszContainer,
           string pszProvider,
           int dwProvType,
           int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGenKey(IntPtr hProv, int Algid, int dwFlags, ref IntPtr phKey);

        /// <summary>
        /// The IntPtr overload takes a pointer to a marshalled blob for P and G; the byte-array
        /// overload passes raw bytes for KP_X and the algorithm id.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetKeyParam(IntPtr hKey, int dwParam, IntPtr pbData, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetKeyParam(IntPtr hKey, int dwParam, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptExportKey(IntPtr hKey, IntPtr hExpKey, int dwBlobType, int dwFlags, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, ref int pdwDataLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptImportKey(IntPtr hProv, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int dwDataLen, IntPtr hPubKey, int dwFlags, ref IntPtr phKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptEncrypt(IntPtr hKey, IntPtr hHash, bool Final, int dwFlags, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, ref int pdwDataLen, int dwBufLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, int dwFlags, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, ref int pdwDataLen);

        /// <summary>
        /// Destroys an export key and frees a handle.
        /// </summary>
        private void CloseExchangeKey()
        {

            // Resetting the handle to zero after destroying it makes repeated Close calls,
            // including the one from the finalizer, do nothing.
            if (!m_hExchangeKey.Equals(IntPtr.Zero))
            {
                CryptDestroyKey(m_hExchangeKey);
                m_hExchangeKey = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Destroys a DH key.
        /// </summary>
        private void CloseDHKey()
        {
            if (!m_hDHKey.Equals(IntPtr.Zero))
            {
                CryptDestroyKey(m_hDHKey);
                m_hDHKey = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The crypto provider or cryptographic service provider (CSP), 
        /// whose name is provided in this function is acquired.
        /// </summary>
        public static bool InitCryptProvider()
        {
            // Starts as true so a call made while a provider is already held succeeds without
            // touching it.
            bool res = true;

            if (m_hProv.Equals(IntPtr.Zero))
            {
                // Each acquisition uses a fresh GUID container name, which ReleaseCryptProvider
                // later needs to delete that same container.
                m_strContainer = Guid.NewGuid().ToString();

                /////////////////////////////////////////////////////////////////////////////
                ///  First, try and open the key container
                /// 
                if (!CryptAcquireContext(ref m_hProv, m_strContainer, MS_ENH_DSS_DH_PROV, PROV_DSS_DH, CRYPT_MACHINE_KEYSET))
                {

                    // The error is read immediately because any later P/Invoke could overwrite the
                    // last Win32 error.
                    uint err = (uint)Marshal.GetLastWin32Error();

                    /////////////////////////////////////////////////////////////////////////
                    /// If that fails, we will attempt to regenerate the key store
                    /// 
                    if ((NTE_BAD_KEYSET == err) || (NTE_KEYSET_NOT_DEF == err))
                    {
                        // Retries with NEWKEYSET to create the container when it did not exist or
                        // was not defined.
                        if (!CryptAcquireContext(ref m_hProv, m_strContainer, MS_ENH_DSS_DH_PROV, PROV_DSS_DH, (CRYPT_MACHINE_KEYSET | CRYPT_NEWKEYSET)))
                        {
                            res = false;
                        }
                    }
                    else
                    {
                        res = false;
                    }
                }
            }
            return res;
        }

        //////////////////////////////////////////////////////////////////////////////
        ///  Release the Crypto Context
        ///  
        public static bool ReleaseCryptProvider()
        {
            // Returns false when no provider is held, so a second release reports failure.
            bool res = false;

            if (!m_hProv.Equals(IntPtr.Zero))
            {
                // Calling CryptAcquireContext with DELETEKEYSET removes the container and frees
                // the context, so no separate release call follows.
                res = CryptAcquireContext(ref m_hProv, m_strContainer, MS_ENH_DSS_DH_PROV, PROV_DSS_DH, (CRYPT_MACHINE_KEYSET | CRYPT_DELETEKEYSET));
                // The handle is cleared even when the delete fails, so the next InitCryptProvider
                // acquires a new container.
                m_hProv = IntPtr.Zero;
            }
            return res;
        }

        /// <summary>
        /// Destroys the exchange key before the DH key it was derived from; both steps are skipped
        /// for handles already zero.
        /// </summary>
        public void Close()
        {

            CloseExchangeKey();
            CloseDHKey();
        }

        /// <summary>
        /// The diffie hellmann key to create a matching pair to the imported blob.
        /// </summary>
        private IntPtr m_hDHKey = IntPtr.Zero;

        /// <summary>
        /// This key is shared between the client DH and the server DH or blob.
        /// </summary>
        private IntPtr m_hExchangeKey = IntPtr.Zero;


        /// <summary>
        /// Static because the provider and container are shared by every instance and by the static
        /// Init and Release methods.
        /// </summary>
        private static IntPtr m_hProv = IntPtr.Zero;
        private static string m_strContainer = "";

        // The SafeNet key
        private static byte[] pbGClient = new Byte[cbGClient];
        /// <summary>
        /// Static buffers shared by all instances; each construction overwrites them with the
        /// parameter values before Init reads them.
        /// </summary>
        private static byte[] pbPClient = new Byte[cbPClient];

        // Placeholder values for the Diffie-Hellman parameters G and P
        private static readonly byte[] GClientPlaceholder = new Byte[cbGClient];
        private static readonly byte[] PClientPlaceholder = new Byte[cbPClient];

        /// <summary>
        /// Imports P and G from the static safe net keys and tries to create 
        /// the diffie hellman key afterwards.
        /// </summary>
        public CALMCrypto()
        {

            // Both key handles start at zero so the Close inside Init skips them.
            m_hDHKey = IntPtr.Zero;
            m_hExchangeKey = IntPtr.Zero;

            Array.Copy(GClientPlaceholder, pbGClient, cbGClient);

            Array.Copy(PClientPlaceholder, pbPClient, cbPClient);

            // P is passed first and G second, both 64 bytes long; the boolean result of Init is
            // not kept by the constructor.
            Init(pbPClient, pbGClient, cbGClient);
        }

        /// <summary>
        /// Destroys any remaining key handles when the instance is collected; the static provider
        /// is not touched here.
        /// </summary>
        ~CALMCrypto()
        {
            Close();
        }

        //////////////////////////////////////////////////////////////////////////////
        ///  Init
        ///
        private bool Init(byte[] pKeyP, byte[] pKeyG, int lengthOfKey)
        {
            // Builds the DH key in four steps: generate a pregenerated-style key, set P, set G,
            // then set X with no data to finish it. Each step returns false on failure, and any
            // earlier keys are closed first so calling Init again does not leave old handles
            // behind.
            CRYPTOAPI_BLOB_Intern cpSafenetKey = new CRYPTOAPI_BLOB_Intern();
            bool bResult = false;

            Close();

            // The key size in bits goes into the upper 16 bits of the flags: 64 bytes times 8 is
            // 512, shifted left 16 gives 0x02000000, ORed with CRYPT_PREGEN 0x40 gives 0x02000040.
            if (!CryptGenKey(m_hProv, CALG_DH_EPHEM, (lengthOfKey * 8 << 16) | CRYPT_PREGEN, ref m_hDHKey))
            {

                return (false);
            }

            // The parameter bytes are copied into unmanaged memory because the native blob holds a
            // pointer, not a managed array.
            cpSafenetKey.pbData = Marshal.AllocCoTaskMem(lengthOfKey);
            Marshal.Copy(pKeyP, 0, cpSafenetKey.pbData, lengthOfKey);
            cpSafenetKey.cbData = lengthOfKey;

            // The blob struct is itself marshalled to unmanaged memory because KP_P expects a
            // pointer to the blob, not the bytes directly.
            IntPtr memorySafenetKey = Marshal.AllocCoTaskMem(Marshal.SizeOf(cpSafenetKey));
            Marshal.StructureToPtr(cpSafenetKey, memorySafenetKey, false);
            bResult = CryptSetKeyParam(m_hDHKey, KP_P, memorySafenetKey, 0);
            Marshal.FreeCoTaskMem(memorySafenetKey);
            // Both unmanaged allocations are freed before the result is checked, so neither leaks
            // on the failure path.
            Marshal.FreeCoTaskMem(cpSafenetKey.pbData);
            if (!bResult)
            {
                return (false);
            }

            // Repeats the same marshal, set and free sequence for G.
            cpSafenetKey.pbData = Marshal.AllocCoTaskMem(lengthOfKey);
            Marshal.Copy(pKeyG, 0, cpSafenetKey.pbData, lengthOfKey);
            cpSafenetKey.cbData = lengthOfKey;
            memorySafenetKey = Marshal.AllocCoTaskMem(Marshal.SizeOf(cpSafenetKey));
            Marshal.StructureToPtr(cpSafenetKey, memorySafenetKey, false);
            bResult = CryptSetKeyParam(m_hDHKey, KP_G, memorySafenetKey, 0);
            Marshal.FreeCoTaskMem(memorySafenetKey);
            Marshal.FreeCoTaskMem(cpSafenetKey.pbData);
            if (!bResult)
            {
                return (false);
            }

            // Setting KP_X with no data completes key generation once P and G are in place.
            bResult = CryptSetKeyParam(m_hDHKey, KP_X, null, 0);
            if (!bResult)
            {
                return (false);
            }

            return true;
        }

        //////////////////////////////////////////////////////////////////////////////
        ///  GetPublicBlob
        ///
        ///  Arguments in: --
        ///  out: array with binary key
        ///       length of the key
        ///    
        public bool GetPublicBlob(out CRYPTOAPI_BLOB PublicBlob)
        {
            // Uses the two-call CryptoAPI pattern: first ask for the blob size, then allocate an
            // array of that size and export into it. On either failure the out blob is returned
            // empty with a null array and zero length.
            bool bResult = false;
            int dwBlobLen = 0;

            PublicBlob.pbData = null;
            PublicBlob.cbData = 0;

            // A null buffer makes CryptExportKey write only the required length into dwBlobLen.
            bResult = CryptExportKey(m_hDHKey,
                 IntPtr.Zero,
                 PUBLICKEYBLOB,
                 0,
                 null,
                 ref dwBlobLen);
            if (!bResult)
            {

                int lastError = Marshal.GetLastWin32Error();
                PublicBlob.pbData = null;
                PublicBlob.cbData = 0;
                return false;
            }

            PublicBlob.pbData = new byte[dwBlobLen];
            PublicBlob.cbData = dwBlobLen;

            // cbData is passed by reference so it ends up holding the bytes actually written.
            bResult = CryptExportKey(m_hDHKey,
                 IntPtr.Zero,
                 PUBLICKEYBLOB,
                 0,
                 PublicBlob.pbData,
                 ref PublicBlob.cbData);
            if (!bResult)
            {

                int lastError = Marshal.GetLastWin32Error();
                PublicBlob.pbData = null;
                PublicBlob.cbData = 0;
                return false;
            }

            return true;
        }

        //////////////////////////////////////////////////////////////////////////////
        ///  SetPublicBlob
        ///
        public bool SetPublicBlob(CRYPTOAPI_BLOB PublicBlob)
        {
            // Imports a peer public key blob against the own DH key, which yields the shared
            // exchange key, then assigns that key the symmetric algorithm 0x660C. Any earlier
            // exchange key is destroyed first, so calling this again replaces it.
            bool bResult = false;

            // if already called -> close
            CloseExchangeKey();

            // Passing m_hDHKey as the import key makes CryptoAPI combine the peer's public value
            // with the own private value.
            bResult = CryptImportKey(m_hProv,
                                     PublicBlob.pbData,
                                     PublicBlob.cbData,
                                     m_hDHKey,
                                     0,
                                     ref m_hExchangeKey);
            if (!bResult)
            {
                int lastError = Marshal.GetLastWin32Error();
                return (false);
            }

            int mekVal = CALG_CYLINK_MEK;
            // The literal 7 below equals the KP_ALGID constant, which this local array of the same
            // name hides within the method.
            byte[] KP_ALGID = BitConverter.GetBytes(mekVal);
            // BitConverter gives the four bytes of the id in machine byte order, which is what
            // CryptSetKeyParam reads for this parameter.
            bResult = CryptSetKeyParam(m_hExchangeKey, 7, KP_ALGID, 0);
            if (!bResult)
            {
                return false;
            }

            return true;
        }

        //////////////////////////////////////////////////////////////////////////////
        ///  EncodeData
        /// pEncodedData must point to NULL or Null with a length 
        /// 
        public bool EncodeData(byte[] pMsg, int lengthOfMsg, out byte[] pEncodedData, out int lengthOfEncoded)
        {
            // The out values are reset first, so a failed call returns a null array and zero
            // length.
            bool bResult = false;
            Int32 dwDataLength = lengthOfMsg;

            pEncodedData = null;
            lengthOfEncoded = 0;
            // With a null buffer and Final set, CryptEncrypt writes into dwDataLength the output
            // size for lengthOfMsg bytes, padding included.
            bResult = CryptEncrypt(m_hExchangeKey,
                                   IntPtr.Zero,
                                   true,
                                   0,
                                   null,
                                   ref dwDataLength,
                                   0);
            if (!bResult)
            {

                return (false);
            }

            // The size from the query above is exposed as lengthOfEncoded.
            lengthOfEncoded = dwDataLength;
            if (pEncodedData == null)
            {
                return true;
            }

            pEncodedData = pMsg;
            dwDataLength = lengthOfMsg;
            bResult = CryptEncrypt(m_hExchangeKey,
                                   IntPtr.Zero,
                                   true,
                                   0,
                                   pEncodedData,
                                   ref dwDataLength,
                                   lengthOfEncoded);
            if (!bResult)
            {

                return false;
            }

            lengthOfEncoded = dwDataLength;
            return (true);
        }

        /// <summary>
        /// Decrypts in place: pDecodedData refers to the same array as pMsg, so the ciphertext is
        /// overwritten by the plaintext.
        /// </summary>
        public bool DecodeData(byte[] pMsg, int lengthOfMsg, out byte[] pDecodedData, out int lengthOfDecoded)
        {
            bool bResult = false;
            Int32 dwDataLength = lengthOfMsg;

            pDecodedData = pMsg;

            // Final is true, so CryptDecrypt strips padding and dwDataLength comes back as the
            // plaintext length.
            bResult = CryptDecrypt(m_hExchangeKey,
                                   IntPtr.Zero,
                                   true,
                                   0,
                                   pDecodedData,
                                   ref dwDataLength);

            if (!bResult)
            {

                int nLastError = Marshal.GetLastWin32Error();

                pDecodedData = null;
                lengthOfDecoded = 0;
                return false;
            }

            // On success only the first lengthOfDecoded bytes of the array are plaintext; the rest
            // of the array still holds its earlier contents.
            lengthOfDecoded = dwDataLength;
            return true;
        }
    }
}
