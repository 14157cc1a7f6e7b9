/*
 * Creates self-signed certificates through native CryptoAPI calls, stores them in Windows
 * certificate stores, exports their public part to files, imports certificate files and binds
 * HTTPS certificates to an address. SyncCertificateHandling is the entry point and dispatches each
 * command to these helpers. Creation runs through CreateCertificate, which marshals extensions and
 * names into unmanaged memory and frees it in a finally block. It then runs
 * ImportCertificateInStore, in some branches AddAccessToCertificate, and finally
 * ExportCertificateInFile. Most helpers report outcomes as integer Result codes or HRESULTs, and
 * SyncCertificateHandling turns any exception that escapes them into a Result code in its
 * response. Reads and writes of caller-supplied file paths happen inside
 * Impersionator.ImpersonateCurrentUser scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using CYVITIX.CommonInterfaces;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics.Trace;
using CYVITIX.TunnelBasics.WindowsCredential;
using Commands = CYVITIX.CommonInterfaces.Tunnel.Commands;
using Dns = System.Net.Dns;
using File = System.IO.File;

namespace CYVITIX.TunnelBasics.Certificates
{
    /// <summary>
    /// This Controller which allow all sync operation to create, binding, export and import certificates
    /// 
    /// Use CYVITIX.TunnelBasics.WindowsCredential.Impersionator if some file access won't permit for specific operation.
    /// </summary>
    internal class CertificateController
    {
        #region private members
        /// <summary>
        /// Used only by BindCertificate, which passes it the certificate rebuilt from the store to
        /// attach to an address.
        /// </summary>
        private readonly CertificatePortBinder m_portBinder;
        /// <summary>
        /// Trace sink used by SyncCertificateHandling and WriteCertificateArrayToFile. Every
        /// message in this class goes to the TraceErrors channel, including plain progress
        /// messages.
        /// </summary>
        private readonly TraceManaged m_trace;
        #endregion
        #region constructors, destructors
        /// <summary>
        /// Each instance creates its own port binder and takes the trace object from
        /// TraceManaged.GetTrace. No store or key state is kept between calls.
        /// </summary>
        public CertificateController()
        {
            m_portBinder = new CertificatePortBinder();
            m_trace = TraceManaged.GetTrace();
        }
        #endregion
        #region public functions
        /// <summary>
        /// This function will create new self signed certificate
        /// </summary>
        /// <param name="certificateName"></param>
        /// <param name="dnsNames">If null or empty is passed no subject alternative names are added</param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="generatedCertificate"></param>
        /// <returns></returns>
        public int CreateCertificate(string certificateName, IReadOnlyCollection<string> dnsNames,
            DateTime startTime, DateTime endTime, out X509Certificate2 generatedCertificate)
        {
            // Set first so that every early return leaves the out value null. It only becomes
            // non-null after CertCreateSelfSignCertificate has returned a valid handle.
            generatedCertificate = null;
            if (string.IsNullOrEmpty(certificateName))
            {
                return (int)Result.InvalidParam;
            }
            // Two extended key usage purpose OIDs. They are wrapped below in a critical enhanced
            // key usage extension.
            var ekuPurposeOid = new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.2"),
                new Oid("1.3.6.1.5.5.7.3.1")
            };

            // The three fixed extensions are critical key usage for digital signature and key
            // encipherment, critical enhanced key usage, and a non-critical basic constraints
            // extension. Basic constraints marks the certificate as not a certificate authority
            // and sets no path length constraint.
            var x509ExtensionCollection = new X509ExtensionCollection
            {
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature
                                          | X509KeyUsageFlags.KeyEncipherment, true),
                new X509EnhancedKeyUsageExtension(ekuPurposeOid, true),
                new X509BasicConstraintsExtension(false, false, 0, false)
            };

            // Encode the Subject Alternative Names.
            if ((dnsNames != null) && (dnsNames.Count > 0))
            {
                // Names are validated before any unmanaged memory is allocated. A single malformed
                // name makes the method return InvalidSan with nothing to free and no certificate
                // created.
                if (dnsNames.Any(name => !Helper.IsWellFormedHostName(name)))
                {
                    return (int)Result.InvalidSan;
                }

                byte[] ansEncodedDnsNames;
                // If encoding fails, the SAN extension is left out and creation continues with
                // only the three fixed extensions. The HRESULT from EncodeDnsNames is not passed
                // back to the caller.
                if (EncodeDnsNames(dnsNames, out ansEncodedDnsNames) == 0)
                {
                    // The encoded bytes become a critical extension under the subject alternative
                    // name OID, so the count of extensions rises from three to four.
                    x509ExtensionCollection.Add(new X509Extension(
                        new AsnEncodedData("2.5.29.17", ansEncodedDnsNames), true));
                }
            }

            // Create x509 extensions.
            var extensions = new List<NativeMethods.CertExtension>();
            // The raw DER bytes of each extension are copied into their own unmanaged block. The
            // finally block later releases those blocks by walking the extensions list.
            foreach (var extension in x509ExtensionCollection)
            {
                var extensionStruct = new NativeMethods.CertExtension
                {
                    pszObjId = extension.Oid.Value,
                    fCritical = extension.Critical ? 1 : 0
                };

                var parametersStruct = new NativeMethods.CryptoAlgorithmBlob
                {
                    CbData = (uint)extension.RawData.Length,
                    PbData = Marshal.AllocHGlobal(extension.RawData.Length)
                };
                Marshal.Copy(extension.RawData, 0, parametersStruct.PbData, (int)parametersStruct.CbData);

                extensionStruct.Parameters = parametersStruct;

                extensions.Add(extensionStruct);
            }
            var extensionsStruct = new NativeMethods.CertExtensions();
            // The native array size is entry count times struct size. With a SAN this is 4 *
            // SizeOf(CertExtension); with null or empty dnsNames it is 3 * SizeOf(CertExtension).
            var sizeX509EXmembers = Marshal.SizeOf(typeof(NativeMethods.CertExtension)) * x509ExtensionCollection.Count;
            extensionsStruct.count = (uint)x509ExtensionCollection.Count;
            extensionsStruct.certExtensions = Marshal.AllocHGlobal(sizeX509EXmembers);
            // Structs are written back to back, so entry i starts at certExtensions + i *
            // SizeOf(CertExtension). For example, the third entry (i = 2) starts two struct sizes
            // past the base address.
            for (var currentExtension = 0; currentExtension < extensions.Count; currentExtension++)
            {
                var extensionOffset = currentExtension * Marshal.SizeOf(typeof(NativeMethods.CertExtension));
                var adress = extensionOffset + extensionsStruct.certExtensions.ToInt64();
                var ptr = new IntPtr(adress);
                // fDeleteOld is false because the target block was just allocated and holds no
                // earlier structure that would need releasing.
                Marshal.StructureToPtr(extensions.ElementAt(currentExtension), ptr, false);
            }
            NativeMethods.SystemTime startDate;
            // Both times are converted before any key container is created. A conversion failure
            // returns its HRESULT directly, and an out-of-range date throws out of this method
            // instead.
            var resultConversionStart = DateTimeToSystemTime(startTime, out startDate);
            if (resultConversionStart != 0)
            {
                return resultConversionStart;
            }
            NativeMethods.SystemTime endDate;
            var resultConversionEnd = DateTimeToSystemTime(endTime, out endDate);
            if (resultConversionEnd != 0)
            {
                return resultConversionEnd;
            }

            // The prefix is added only when it is missing, so both "host01" and "CN=host01" yield
            // the subject "CN=host01".
            if (!certificateName.StartsWith("CN="))
            {
                certificateName = "CN=" + certificateName;
            }

            // A fresh GUID names the key container, so each call creates a new, separate key set
            // rather than reusing an earlier one.
            var containerName = Guid.NewGuid().ToString();

            var gch = new GCHandle();
            var providerHandle = IntPtr.Zero;
            var certificateHandle = IntPtr.Zero;
            var storeHandle = IntPtr.Zero;
            var oidPtr = IntPtr.Zero;
            try
            {
                // The container named above is created here. Its name, provider type 1 and flag 32
                // are repeated in cryptKeyProviderInformation, which is what makes the certificate
                // refer to the key generated next.
                if (NativeMethods.CryptAcquireContextW(out var providerContext, containerName, null, 1, 8 | 32))
                {
                    if (NativeMethods.CryptGenKey(providerContext, 1, 0x08000000, out providerHandle))
                    {
                        int certificateLength = 0;
                        // The subject string is pinned so that its character buffer can be handed
                        // to the native call as a wide-string pointer.
                        gch = GCHandle.Alloc(certificateName, GCHandleType.Pinned);
                        // The first call passes a null buffer so that certificateLength receives
                        // the required size, and the second call fills a buffer of exactly that
                        // size. Either failure returns the last Win32 error as an HRESULT, and
                        // finally releases the pin.
                        if (!NativeMethods.CertStrToNameW(65537, gch.AddrOfPinnedObject(), 3, IntPtr.Zero, null,
                            ref certificateLength, out _))
                        {
                            return Marshal.GetHRForLastWin32Error();
                        }
                        var certificateArray = new byte[certificateLength];
                        if (!NativeMethods.CertStrToNameW(65537, gch.AddrOfPinnedObject(), 3, IntPtr.Zero, certificateArray,
                            ref certificateLength, out _))
                        {
                            return Marshal.GetHRForLastWin32Error();
                        }

                        // The string pin is released before the handle is reused for the encoded
                        // name buffer. Finally only frees whatever gch holds at the end, so
                        // without this step the first pinned handle would never be freed.
                        gch.Free();
                        gch = GCHandle.Alloc(certificateArray, GCHandleType.Pinned);
                        // The blob points into the pinned array, so the array must stay pinned
                        // until CertCreateSelfSignCertificate returns. Its handle is freed only in
                        // finally.
                        var cryptObject = new NativeMethods.CryptoApiBlob(
                            certificateArray.Length,
                            gch.AddrOfPinnedObject());
                        var cryptKeyProviderInformation = new NativeMethods.CryptKeyProviderInformation
                        {
                            ContainerName = containerName,
                            ProviderType = 1,
                            KeySpec = 1,
                            Flags = 32
                        };

                        // The signature algorithm identifier is marshaled into unmanaged memory
                        // because the native call takes a pointer to it rather than the structure
                        // itself.
                        var algorithmIdentifier = new NativeMethods.CryptAlgorithemIdentifier
                        {
                            pszObjId = "1.2.840.113549.1.1.11",
                            Parameters = new NativeMethods.CryptoAlgorithmBlob()
                        };

                        oidPtr = Marshal.AllocHGlobal(Marshal.SizeOf(algorithmIdentifier));
                        Marshal.StructureToPtr(algorithmIdentifier, oidPtr, false);

                        // This call receives the name blob, the key provider info, the algorithm
                        // pointer, both UTC times and the extension array. A zero handle means
                        // failure, and the last Win32 error is then returned as an HRESULT.
                        certificateHandle = NativeMethods.CertCreateSelfSignCertificate(
                            providerContext,
                            ref cryptObject, 0, ref cryptKeyProviderInformation,
                            oidPtr, ref startDate, ref endDate, extensionsStruct);

                        if (certificateHandle == IntPtr.Zero)
                        {
                            return Marshal.GetHRForLastWin32Error();
                        }

                        // The managed certificate is built from the native context before finally
                        // releases that context handle.
                        generatedCertificate = new X509Certificate2(certificateHandle);
                    }
                    else
                    {
                        return Marshal.GetHRForLastWin32Error();
                    }
                    // Reached only when both the key pair and the certificate were created.
                    return (int)Result.Ok;
                }
                else
                {
                    return Marshal.GetHRForLastWin32Error();
                }
            }
            finally
            {
                // Cleanup runs on every exit, including early returns from inside the try. Each
                // resource is released only if it was actually obtained.
                if (gch.IsAllocated)
                {
                    gch.Free();
                }
                if (certificateHandle != IntPtr.Zero)
                {
                    NativeMethods.CertFreeCertificateContext(certificateHandle);
                }
                if (storeHandle != IntPtr.Zero)
                {
                    NativeMethods.CertFreeCertificateContext(storeHandle);
                }
                if (providerHandle != IntPtr.Zero)
                {
                    NativeMethods.CryptDestroyKey(providerHandle);
                }
                if (oidPtr != IntPtr.Zero)
                {
                    // DestroyStructure releases the unmanaged copy of the OID string inside the
                    // marshaled structure before the block itself is freed.
                    Marshal.DestroyStructure(oidPtr, typeof(NativeMethods.CryptAlgorithemIdentifier));
                    Marshal.FreeHGlobal(oidPtr);
                }
                // Frees the per-extension DER copies allocated in the extension loop, skipping any
                // entry whose pointer is zero.
                foreach (var extension in extensions.Where(extension => extension.Parameters.PbData != IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(extension.Parameters.PbData);
                }
                if (extensionsStruct.certExtensions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(extensionsStruct.certExtensions);
                }
            }
        }

        /// <summary>
        /// Opens the store read-write, adds the certificate and closes the store in finally on
        /// every path. Crypto and security exceptions map to Unauthorized, argument errors map to
        /// InvalidParam and anything else maps to NoSuccess. The specific catches must stay above
        /// the general one.
        /// </summary>
        public int ImportCertificateInStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            if (certificate == null)
            {
                return (int)Result.InvalidParam;
            }
            X509Store store = null;
            try
            {
                // If the constructor throws, store stays null and the null-conditional close in
                // finally skips it.
                store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            catch (CryptographicException)
            {
                return (int)Result.Unauthorized;
            }
            catch (System.Security.SecurityException)
            {
                return (int)Result.Unauthorized;
            }
            catch (ArgumentException)
            {
                return (int)Result.InvalidParam;
            }
            catch (Exception)
            {
                return (int)Result.NoSuccess;
            }
            finally
            {
                store?.Close();
            }
            return (int)Result.Ok;
        }

        /// <summary>
        /// Scans the store for the first certificate whose Thumbprint equals the given string. The
        /// comparison is ordinal and case-sensitive, so the caller must pass the same hex
        /// formatting that the Thumbprint property produces. When nothing matches, it returns
        /// NoSuccess with a null certificate even though no exception occurred.
        /// </summary>
        public int GetCertificateFromStore(string thumbprint, StoreName certStoreName, StoreLocation location, out X509Certificate2 certificate)
        {
            int retVal = (int)Result.Ok;
            X509Store store = null;
            certificate = null;
            // A null or empty thumbprint is rejected before any store is opened.
            if (string.IsNullOrEmpty(thumbprint))
            {
                return (int)Result.InvalidParam;
            }
            try
            {
                store = new X509Store(certStoreName, location);
                store.Open(OpenFlags.ReadOnly);
                // Only the first match is taken. The loop closes the store and breaks on it, and
                // finally closes it again.
                foreach (var cert in store.Certificates.Cast<X509Certificate2>().Where(cert => cert.Thumbprint != null && cert.Thumbprint.Equals(thumbprint)))
                {
                    certificate = cert;
                    store.Close();
                    break;
                }
            }
            catch (CryptographicException)
            {
                return (int)Result.Unauthorized;
            }
            catch (System.Security.SecurityException)
            {
                return (int)Result.Unauthorized;
            }
            catch (ArgumentException)
            {
                return (int)Result.InvalidParam;
            }
            catch (Exception)
            {
                // Unlike the other catches, a general failure does not return at once. It sets
                // retVal, and the check below keeps NoSuccess.
                retVal = (int)Result.NoSuccess;
            }
            finally
            {
                store?.Close();
            }
            // Covers both the no-match case and the general-exception case, replacing Ok with
            // NoSuccess whenever no certificate was found.
            if (certificate == null)
            {
                retVal = (int)Result.NoSuccess;
            }
            return retVal;
        }

        /// <summary>
        /// Looks up the certificate with FindByThumbprint and validOnly false, so expired or
        /// untrusted certificates are still exported. Store errors are not caught here; when the
        /// call comes from SyncCertificateHandling they reach its catch list. X509ContentType.Cert
        /// exports only the public certificate, never the private key.
        /// </summary>
        public int ExportCertificateInFile(object thumbprint, StoreLocation storelocation, StoreName storeName, string filePath)
        {
            // Only the path is checked up front. The thumbprint is passed through unchanged as an
            // object to Find.
            if (string.IsNullOrEmpty(filePath))
            {
                return (int)Result.InvalidParam;
            }
            //open the store and retrieve certificate stored by this(selected) thumbprint ID
            X509Store store = new X509Store(storeName, storelocation);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2Collection selectedCert = certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            store.Close();
            byte[] certArray = selectedCert.Export(X509ContentType.Cert); //extract cert as byte array

            return WriteCertificateArrayToFile(certArray, filePath);
        }

        /// <summary>
        /// The same export as the overload above, but for a certificate already in hand. Both
        /// overloads finish in WriteCertificateArrayToFile, so their file error mapping is
        /// identical.
        /// </summary>
        public int ExportCertificateInFile(X509Certificate2 certificate, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return (int)Result.InvalidParam;
            }
            if (certificate == null)
            {
                return (int)Result.InvalidParam;
            }
            byte[] certArray = certificate.Export(X509ContentType.Cert); //extract cert as byte array

            return WriteCertificateArrayToFile(certArray, filePath);
        }
        /// <summary>
        /// Static and without side effects. Any exception, including a missing store or denied
        /// access, is reported as false rather than as an error code. The thumbprint comparison is
        /// exact and case-sensitive, and a null thumbprint never matches.
        /// </summary>
        public static bool CertificateExists(string certThumbprint, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                if (store.Certificates.Cast<X509Certificate2>().Any(cert => cert.Thumbprint != null && cert.Thumbprint.Equals(certThumbprint)))
                {
                    store.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                store?.Close();
            }
            return false;
        }
        #endregion

        #region private functions
        /// <summary>
        /// ToFileTime converts the value to UTC file time, so start and end reach the native call
        /// as UTC. A date before the file time epoch makes ToFileTime throw
        /// ArgumentOutOfRangeException instead of returning an HRESULT, and SyncCertificateHandling
        /// catches that as an ArgumentException.
        /// </summary>
        private int DateTimeToSystemTime(DateTime dateTime, out NativeMethods.SystemTime systemTime)
        {
            var fileTime = dateTime.ToFileTime();
            // A failed conversion is returned as the last Win32 error converted to an HRESULT.
            if (!NativeMethods.FileTimeToSystemTime(ref fileTime, out systemTime))
            {
                return Marshal.GetHRForLastWin32Error();
            }
            return (int)Result.Ok;
        }

        #endregion


        /// <summary>
        /// This function will create own result types as reason for 
        /// this we wont expose the internal WIN32 so our clients have an self described 
        /// FqApi.
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="certs"></param>
        /// <returns></returns>
        public int GetAllCertificatesFromStore(StoreName storeName, out List<X509Certificate2> certs)
        {
            // Always reads from the LocalMachine location; only the store name varies. certs is
            // never null on return, and it stays empty if the store cannot be opened.
            var returnVal = (int)Result.Ok;
            certs = new List<X509Certificate2>();
            X509Store certStore = null;
            try
            {
                certStore = new X509Store(storeName, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);
                certs.AddRange(certStore.Certificates.Cast<X509Certificate2>());
            }
            catch (CryptographicException)
            {
                return (int)Result.Unauthorized;
            }
            catch (System.Security.SecurityException)
            {
                return (int)Result.Unauthorized;
            }
            catch (ArgumentException)
            {
                return (int)Result.InvalidParam;
            }
            catch (Exception)
            {
                // A general failure does not return early. It falls through so that finally closes
                // the store, and the method then returns NoSuccess.
                returnVal = (int)Result.NoSuccess;
            }
            finally
            {
                certStore?.Close();
            }
            return returnVal;
        }

        /// <summary>
        /// Dispatches one certificate command and returns a response rather than throwing. The
        /// response starts with the current UTC time, the caller's args as Data and the command,
        /// and the chosen branch sets Result. Each command shares a branch with its V2 twin, and a
        /// missing args yields InvalidParam.
        /// </summary>
        public ConfigurationServiceResponse SyncCertificateHandling(Commands command, CertificateData args, List<string> domainNames = null)
        {
            var response = new ConfigurationServiceResponse
            {
                TimeStamp = DateTime.UtcNow,
                Data = args,
                Command = command
            };
            // The catch list maps exceptions to Result codes, and its order is required.
            // PathTooLongException and DirectoryNotFoundException derive from IOException and must
            // precede it, and every specific catch must precede Exception. ArgumentException also
            // covers ArgumentOutOfRangeException from date conversion and the exceptions thrown by
            // AddAccessToCertificate.
            try
            {
                X509Certificate2 createdOrLoadedCertificate;

                switch (command)
                {
                    // Creates a host-named certificate in the machine personal store and exports
                    // it to args.FilePath. It then writes the resulting name and thumbprint into
                    // args and sets the mode to HTTPS.
                    case Commands.CreateImportCertificate:
                    case Commands.CreateImportCertificateV2:
                        if(args != null)
                        {
                            //Impersonaiton is not needed, new certificate will stored only in memory
                            string certificateName;
                            string certificateThumbprint;

                            response.Result = CreateImportCertificate(args.FilePath, out certificateName,
                                out certificateThumbprint);

                            // args is updated even when CreateImportCertificate failed. In that
                            // case Name and Thumbprint become null while Mode is still set to
                            // HTTPS.
                            args.Name = certificateName;
                            args.Thumbprint = certificateThumbprint;
                            args.Mode = Modes.ModeHttps;
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    case Commands.CreateCertificate:
                    case Commands.CreateCertificateV2:
                        if (args != null)
                        {
                            // No subject alternative names are requested in this branch. The name
                            // and validity period come from args.
                            response.Result = CreateCertificate(args.Name, null,
                            args.StartTime, args.EndTime, out createdOrLoadedCertificate);

                            if (response.Result == (int)Result.Ok)
                            {
                                args.Thumbprint = createdOrLoadedCertificate.Thumbprint;
                                //Impersonation needed, new certificate will be stored in current user folder
                                //if command was called by service user this will be a service user location
                                //impersionation will make sure the certificate is stored on current user
                                string currentUser, currentdomain;

                                // User name and domain are read inside the impersonation scope so
                                // that they identify the impersonated user. That same account is
                                // then given access to the key file.
                                using (Impersionator.ImpersonateCurrentUser())
                                {
                                    response.Result = ImportCertificateInStore(createdOrLoadedCertificate, StoreName.My,
                                        StoreLocation.CurrentUser);
                                    currentdomain = Environment.UserDomainName;
                                    currentUser = Environment.UserName;
                                }

                                //Add read access to current user to private key, this will allow to export the certificate
                                //When service is running with other user priviliges this would throw exception
                                AddAccessToCertificate(createdOrLoadedCertificate, currentdomain,currentUser,
                                             FileSystemRights.Read, AccessControlType.Allow);
                                // Export happens only if the store import succeeded. The
                                // permission step just above runs either way, and when it finds no
                                // CSP key or key file its ArgumentException is caught below as
                                // InvalidParam.
                                if (response.Result == (int)Result.Ok)
                                {
                                    response.Result = ExportCertificateInFile(createdOrLoadedCertificate, args.FilePath);
                                }
                            }
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    case Commands.ImportCertificate:
                    case Commands.ImportCertificateV2:
                        if (args != null)
                        {
                            string certThumbprint = string.Empty;
                            string certName = string.Empty;
                            // The mode picks the target store: HTTP certificates go to the machine
                            // Root store and HTTPS certificates to the machine personal store. Any
                            // other mode yields UnknownError and leaves the name and thumbprint as
                            // empty strings.
                            switch (args.Mode)
                            {
                                case Modes.ModeHttp:
                                    response.Result = ImportCustomCertificate(args.FilePath,
                                       StoreLocation.LocalMachine, StoreName.Root, out certName, out certThumbprint);
                                    break;
                                case Modes.ModeHttps:
                                    //for https certificate binding we need to extract the snToHash thumbprint
                                    response.Result = ImportCustomCertificate(args.FilePath,
                                      StoreLocation.LocalMachine, StoreName.My, out certName, out certThumbprint);
                                    // Binding runs only after a successful import. It uses the
                                    // thumbprint read back from the imported file.
                                    if (response.Result == (int)Result.Ok)
                                    {
                                        //bind port
                                        response.Result = BindCertificate(certThumbprint, StoreLocation.LocalMachine, StoreName.My);
                                    }
                                    break;
                                default:
                                    response.Result = (int)Result.UnknownError;
                                    break;
                            }
                            // Written back for every mode. After a failed import the values are
                            // null, because ImportCustomCertificate clears its outputs first.
                            args.Name = certName;
                            args.Thumbprint = certThumbprint;
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    case Commands.ExportCertificate:
                    case Commands.ExportCertificateV2:
                        if (args != null)
                        {
                            // Uses the same mode-to-store mapping as the import branch. The
                            // thumbprint in args selects the certificate to export.
                            switch (args.Mode)
                            {
                                case Modes.ModeHttp:
                                    response.Result = ExportCertificateInFile(args.Thumbprint,
                                         StoreLocation.LocalMachine, StoreName.Root, args.FilePath);
                                    break;
                                case Modes.ModeHttps:
                                    response.Result = ExportCertificateInFile(args.Thumbprint,
                                         StoreLocation.LocalMachine, StoreName.My, args.FilePath);
                                    break;
                                default:
                                    response.Result = (int)Result.UnknownError;
                                    break;
                            }
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    case Commands.GetCertificateList:
                    case Commands.GetCertificateListV2:
                        
                        if (args != null)
                        {
                            List<X509Certificate2> certList = null;
                            // Lists the whole machine store chosen by the mode. certList stays
                            // null for an unknown mode, and the check below guards against that.
                            switch (args.Mode)
                            {
                                case Modes.ModeHttp:
                                    response.Result = GetAllCertificatesFromStore(StoreName.Root, out certList);
                                    break;
                                case Modes.ModeHttps:
                                    response.Result = GetAllCertificatesFromStore(StoreName.My, out certList);
                                    break;
                                default:
                                    response.Result = (int)Result.UnknownError;
                                    break;
                            }

                            // A failed or empty listing leaves Data as the original args rather
                            // than an empty array.
                            if (response.Result == (int)Result.Ok && certList != null && certList.Count > 0)
                            {
                                var certs = new CertificateData[certList.Count];
                                for (int counter = 0; counter < certs.Length; counter++)
                                {
                                    // Name is the issuer text between the first and second '='
                                    // sign, so an issuer "CN=host01" gives "host01". A null issuer
                                    // name gives "Unknown".
                                    certs[counter] = new CertificateData
                                    {
                                        Mode = args.Mode,
                                        Name = certList[counter].IssuerName.Name != null ? certList[counter].IssuerName.Name.Split('=')[1] : "Unknown",
                                        Thumbprint = certList[counter].Thumbprint
                                    };
                                }
                                response.Data = certs;
                            }
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    // Like CreateCertificate, but passes domainNames as subject alternative names
                    // and lets the mode choose the store. HTTP imports into the impersonated
                    // user's personal store and grants that user read access to the key file.
                    // HTTPS imports into the machine personal store without changing any
                    // permissions.
                    case Commands.CreateCertificateWithDomainNameSupport:
                        if (args != null)
                        {
                            response.Result = CreateCertificate(args.Name, domainNames,
                            args.StartTime, args.EndTime, out createdOrLoadedCertificate);

                            if (response.Result == (int)Result.Ok)
                            {
                                args.Thumbprint = createdOrLoadedCertificate.Thumbprint;
                                string currentUser, currentdomain;
                                switch (args.Mode)
                                {
                                    case Modes.ModeHttp:
                                        //Impersonation needed, new certificate will be stored in current user folder
                                        //if command was called by service user this will be a service user location
                                        //impersionation will make sure the certificate is stored on current user
                                        using (Impersionator.ImpersonateCurrentUser())
                                        {
                                            response.Result = ImportCertificateInStore(createdOrLoadedCertificate, StoreName.My,
                                                StoreLocation.CurrentUser);
                                            currentdomain = Environment.UserDomainName;
                                            currentUser = Environment.UserName;
                                        }
                                        //Add read access to current user to private key, this will allow to export the certificate
                                        //When service is running with other user priviliges this would throw exception
                                        AddAccessToCertificate(createdOrLoadedCertificate, currentdomain,currentUser, FileSystemRights.Read,
                                                               AccessControlType.Allow);
                                        break;
                                    case Modes.ModeHttps:
                                        response.Result = ImportCertificateInStore(createdOrLoadedCertificate, StoreName.My, StoreLocation.LocalMachine);
                                        break;
                                    default:
                                        // An unsupported mode is traced and then thrown, and the
                                        // NotSupportedException catch below turns it into
                                        // UnknownError. By then the certificate has been created
                                        // and args.Thumbprint set, but nothing has been stored or
                                        // exported.
                                        m_trace.Trace(TraceManaged.TraceErrors,
                                            "CertificateController.SyncCertificateHandling CreateCertificate for not supported mode <" + args.Mode + "> called");
                                        throw new NotSupportedException(args.Mode + " not supported for CreateCertificate");
                                }
                               
                                // Export runs for either supported mode once the import reported
                                // Ok.
                                if (response.Result == (int)Result.Ok)
                                {
                                    response.Result = ExportCertificateInFile(createdOrLoadedCertificate, args.FilePath);
                                }
                            }
                        }
                        else
                        {
                            response.Result = (int)Result.InvalidParam;
                        }
                        break;
                    default:
                        response.Result = (int)Result.UnknownError;
                        break;
                }
            }
            catch (ArgumentException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling ArgumentException <" + e.Message + ">");
                response.Result = (int)Result.InvalidParam;
            }
            catch (PlatformNotSupportedException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling PlatformNotSupportedException <" + e.Message + ">");
                response.Result = (int)Result.UnknownError;
            }
            catch (System.IO.PathTooLongException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling PathTooLongException <" + e.Message + ">");
                response.Result = (int)Result.InvalidParam;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling DirectoryNotFoundException <" + e.Message + ">");
                response.Result = (int)Result.InvalidParam;
            }
            catch (System.IO.IOException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling IOException <" + e.Message + ">");
                response.Result = (int)Result.FailExportCert;
            }
            catch (UnauthorizedAccessException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling UnauthorizedAccessException <" + e.Message + ">");
                response.Result = (int)Result.Unauthorized;
            }
            catch (NotSupportedException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling NotSupportedException <" + e.Message + ">");
                response.Result = (int)Result.UnknownError;
            }
            catch (CryptographicException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling CryptographicException <" + e.Message + ">");
                // As in the store helpers, CryptographicException is reported as Unauthorized.
                response.Result = (int)Result.Unauthorized;
            }
            catch (System.Security.SecurityException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling SecurityException <" + e.Message + ">");
                response.Result = (int)Result.Unauthorized;
            }
            catch (OutOfMemoryException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling OutOfMemoryException <" + e.Message + ">");
                response.Result = (int)Result.OutOfMemoryError;
            }
            catch (Exception e)
            {
                m_trace.Trace(TraceManaged.TraceErrors, "CertificateController.SyncCertificateHandling Exception <" + e.Message + ">");
                response.Result = (int)Result.NoSuccess;
            }
            return response;
        }

        /// <summary>
        /// Creates a ten-year self-signed certificate named after the local host, imports it into
        /// the machine personal store and exports its public part to filePath. name and thumbprint
        /// are set only when the sequence reaches the export step; after any earlier failure they
        /// stay null.
        /// </summary>
        public int CreateImportCertificate(string filePath, out string name, out string thumbprint)
        {
            name = null;
            thumbprint = null;
            string certName;
            try
            {
                // A failed host name lookup stops the method before any certificate is created.
                certName = Dns.GetHostName();
            }
            catch (SocketException)
            {
                return (int)Result.FailResolveHost;
            }

            // Validity runs from local midnight today until the same calendar day ten years later.
            var startTime = DateTime.Today;
            var endTime = startTime.AddYears(10);
            var certStoreLocation = StoreLocation.LocalMachine;
            var storeName = StoreName.My;
            X509Certificate2 createdCert;
            int result;

            try
            {
                result = CreateCertificate(certName, null, startTime, endTime, out createdCert);

                if (result != (int)Result.Ok)
                {
                    return result;
                }
                result = ImportCertificateInStore(createdCert, storeName, certStoreLocation);

                if (result != (int)Result.Ok)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                if ((ex.HResult & 5) == 5)
                {
                    return (int)Result.Unauthorized;
                }

                return (int)Result.NoSuccess;
            }

            // The name is the issuer text after the first '='. For this self-signed certificate
            // the issuer is the host-based subject, so "CN=host01" gives "host01". The export
            // result becomes the method's result.
            if (createdCert.IssuerName.Name != null)
            {
                name = createdCert.IssuerName.Name.Split('=')[1];
                thumbprint = createdCert.Thumbprint;
                return ExportCertificateInFile(createdCert, filePath);
            }
            return (int)Result.InvalidParam;
        }
        /// <summary>
        /// Loads the certificate file while impersonating the current user, so the file is read
        /// with that user's rights. It then imports the certificate into the given store outside
        /// the impersonation scope, with the process's own rights. Exceptions from the
        /// X509Certificate2 constructor are not caught here and propagate to the caller.
        /// </summary>
        public int ImportCustomCertificate(string filePath, StoreLocation certStoreLocation, StoreName certStoreName, out string name, out string thumbprint)
        {
            name = null;
            thumbprint = null;
            X509Certificate2 customCertificate;

            using (Impersionator.ImpersonateCurrentUser())
            {
                customCertificate = new X509Certificate2(filePath);
            }
            var importResult = ImportCertificateInStore(customCertificate, certStoreName, certStoreLocation);

            if (importResult != (int)Result.Ok)
            {
                return importResult;
            }

            // name and thumbprint are filled only after a successful import, and only if an issuer
            // name exists to derive the name from.
            if (customCertificate.IssuerName.Name == null)
            {
                return (int)Result.InvalidParam;
            }

            // Takes the text after the first '=' sign, so "CN=host01" gives "host01".
            var issuerNameParts = customCertificate.IssuerName.Name.Split('=');
            name = issuerNameParts[1];
            thumbprint = customCertificate.Thumbprint;
            return (int)Result.Ok;

        }
        /// <summary>
        /// Finds the certificate by thumbprint, copies its public DER bytes into a new
        /// X509Certificate2 and hands that to the port binder with the store name. The binder's
        /// return value becomes the result. Store errors are not caught here and propagate as
        /// exceptions.
        /// </summary>
        public int BindCertificate(object thumbprint, StoreLocation storelocation, StoreName storeName)
        {
            X509Store store = new X509Store(storeName, storelocation);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2Collection selectedCert = certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            store.Close();
            byte[] certArray = selectedCert.Export(X509ContentType.Cert); //extract cert as byte array

            //R1, otherwise Server Authentication error for wcf
            var certificate = new X509Certificate2(certArray);
            return m_portBinder.BindCertificateToAddress(certificate, storeName);
        }
        /// <summary>
        /// Creates or overwrites filePath with the given bytes while impersonating the current
        /// user, and converts file errors into Result codes. The stream is closed in finally, after
        /// the impersonation scope has already ended.
        /// </summary>
        private int WriteCertificateArrayToFile(byte[] certAsByteArray, string filePath)
        {
            System.IO.FileStream fs = null;
            try
            {
                // The target path is logged through the error trace channel even when the write
                // succeeds.
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile to " + filePath);
                using (Impersionator.ImpersonateCurrentUser())
                {
                    fs = File.Create(filePath);
                    fs.Write(certAsByteArray, 0, certAsByteArray.Length);
                }
            }
            catch (UnauthorizedAccessException)
            {
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile UnauthorizedAccessException");
                return (int)Result.Unauthorized;
            }
            catch (ArgumentException)
            {
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile ArgumentException");
                return (int)Result.InvalidParam;
            }
            catch (System.IO.PathTooLongException)
            {
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile PathTooLongException");
                return (int)Result.InvalidParam;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                // A missing directory is reported as Unauthorized rather than InvalidParam. This
                // catch must stay above IOException because DirectoryNotFoundException derives
                // from it.
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile DirectoryNotFoundException <" + e.HResult + ">");
                return (int)Result.Unauthorized;
            }
            catch (System.IO.IOException e)
            {
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile IOException <" + e.HResult + ">");
                // The exception's HResult is compared directly against two Result values, and both
                // map to Unauthorized. Every other IO failure becomes FailExportCert.
                if (e.HResult == (int)Result.PathNotAccessible || e.HResult == (int)Result.IoError)
                {
                    return (int)Result.Unauthorized;
                }
                return (int)Result.FailExportCert;
            }
            catch (Exception e)
            {
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile Exception <" + e.Message + ">");
                m_trace.Trace(TraceManaged.TraceErrors,
                    "CertificateController.WriteCertificateArrayToFile Exception <" + e.HResult + ">");
                return (int)Result.NoSuccess;
            }
            finally
            {
                fs?.Close();
            }

            return (int)Result.Ok;
        }
        /// <summary>
        /// Locates a private key file by its unique container name. It first checks for the file
        /// directly in the machine key folder under CommonApplicationData. If that fails, it
        /// searches recursively below the user's roaming RSA key folder and returns the first
        /// match.
        /// </summary>
        private static bool FindCertificationFile(string keyFileName, out string path)
        {
            path = Environment.GetFolderPath(
                            System.Environment.SpecialFolder.CommonApplicationData) +
                            @"\Microsoft\Crypto\RSA\MachineKeys\" + keyFileName;

            if (File.Exists(path))
            {
                return true;
            }

            // path now holds the user folder, so on a false return it names that folder rather
            // than a file.
            path = Environment.GetFolderPath(
                          System.Environment.SpecialFolder.ApplicationData) +
                            @"\Microsoft\Crypto\RSA\";

            // Directory.GetFiles throws if the user folder does not exist. That exception
            // propagates through AddAccessToCertificate to the caller.
            var keyfiles = System.IO.Directory.GetFiles(path, keyFileName, System.IO.SearchOption.AllDirectories);
            if (!keyfiles.Any())
            {
                return false;
            }

            path = keyfiles[0];
            return true;
        }

        private static void AddAccessToCertificate(X509Certificate2 cert, string userDomainName, string userName, FileSystemRights additionalRights, AccessControlType type)
        {
            // Find the certificate key file
            RSACryptoServiceProvider rsaCsp = cert.PrivateKey as RSACryptoServiceProvider;
            if (rsaCsp == null)
            {
                throw new ArgumentException("No private key for this certificate " + cert.Thumbprint + " avaible");
            }
            string path;
            if (!FindCertificationFile(rsaCsp.CspKeyContainerInfo.UniqueKeyContainerName, out path))
            {
                throw new ArgumentException("No file for this certificate " + cert.Thumbprint + " avaible");
            }

            // Get the file info and security descriptor
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
            FileSecurity fileSecurity = fileInfo.GetAccessControl();

            // Add our additional rights to the user
            
            AuthorizationRuleCollection fileAccessRules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
            string fullUserName = userDomainName + @"\" + userName;
            FileSystemAccessRule existingRule =
                fileAccessRules.Cast<FileSystemAccessRule>().FirstOrDefault(currentRule => currentRule.IdentityReference.Value == fullUserName);
            NTAccount myAccount = new NTAccount(fullUserName);
            // When a rule for the account exists, ModifyAccessRule with Add merges the rights into
            // it; otherwise a new rule of the given type is added. Nothing changes on disk until
            // SetAccessControl writes the descriptor back.
            if (existingRule != null)
            {
                // Modify exisiting rule to add rigths
                bool modified;
                fileSecurity.ModifyAccessRule(AccessControlModification.Add,
                    new FileSystemAccessRule(myAccount, additionalRights, type), out modified);
                
            }
            else
            {
                //Add new rule
                fileSecurity.AddAccessRule(new FileSystemAccessRule(myAccount, additionalRights, type));
            }
            fileInfo.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// ASN.1-encodes the host names as a subject alternative name value. Each name is copied
        /// into an unmanaged UTF-16 string and the entries are laid out contiguously.
        /// CryptEncodeObject is called once to size the output and once to fill it. On failure the
        /// method returns the HRESULT with the output null, and finally frees all unmanaged memory
        /// either way.
        /// </summary>
        private int EncodeDnsNames(IReadOnlyCollection<string> dnsNames, out byte[] ansEncodedDnsNames)
        {
            ansEncodedDnsNames = null;
            var altNameEntriesAddress = IntPtr.Zero;
            NativeMethods.CertAltNameEntry[] dnsNamesArray = null;
            byte[] encodedDnsNames;
            try
            {
                // Every entry is of the DNS name kind. counter tracks the position because the
                // input collection has no indexer.
                dnsNamesArray = new NativeMethods.CertAltNameEntry[dnsNames.Count];
                var counter = 0;
                foreach (var dnsName in dnsNames)
                {
                    dnsNamesArray[counter] = new NativeMethods.CertAltNameEntry
                    {
                        dwAltNameChoice = NativeMethods.CertAltNameDnsName,
                        Value = new NativeMethods.CertAltNameEntryUnion
                        {
                            pwszDNSName = Marshal.StringToHGlobalUni(dnsName)
                        }
                    };
                    counter++;
                }

                altNameEntriesAddress = Marshal.AllocHGlobal(dnsNamesArray.Length * Marshal.SizeOf(typeof(NativeMethods.CertAltNameEntry)));
                for (int dataCount = 0; dataCount < dnsNamesArray.Length; dataCount++)
                {
                    // Entry i sits at altNameEntriesAddress + i * SizeOf(CertAltNameEntry), so the
                    // second name (i = 1) starts one entry size past the base.
                    var ptr = (IntPtr)((long)altNameEntriesAddress + (dataCount * Marshal.SizeOf(typeof(NativeMethods.CertAltNameEntry))));
                    Marshal.StructureToPtr(dnsNamesArray[dataCount], ptr, true);
                }

                // cAltEntry equals the number of input names. CreateCertificate only calls this
                // method with at least one name.
                var dnsData = new NativeMethods.CertAltNameInfo
                {
                    cAltEntry = (uint)dnsNamesArray.Length,
                    rgAltEntry = altNameEntriesAddress
                };

                int dwSizeDnsArray = 0;
                // This call passes a null buffer and only reports the required size in
                // dwSizeDnsArray. The buffer allocated next has exactly that length.
                var result = NativeMethods.CryptEncodeObject(
                    65537, NativeMethods.X509AlternateName, ref dnsData, null, ref dwSizeDnsArray);
                if (!result)
                {
                    return Marshal.GetHRForLastWin32Error();
                }
                encodedDnsNames = new byte[dwSizeDnsArray];
                result = NativeMethods.CryptEncodeObject(65537, NativeMethods.X509AlternateName, ref dnsData,
                    encodedDnsNames, ref dwSizeDnsArray);
                if (!result)
                {
                    return Marshal.GetHRForLastWin32Error();
                }
            }
            finally
            {
                if (dnsNamesArray != null)
                {
                    // Frees each per-name string. Entries still holding a zero pointer are
                    // skipped.
                    foreach (var certAltNameEntry in dnsNamesArray.Where(certAltNameEntry => certAltNameEntry.Value.pwszDNSName != IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(certAltNameEntry.Value.pwszDNSName);
                    }
                }
                if (altNameEntriesAddress != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(altNameEntriesAddress);
                }
            }

            // Reached only when both encoding calls succeeded, so the caller receives a fully
            // encoded value.
            ansEncodedDnsNames = encodedDnsNames;
            return (int)Result.Ok;
        }
    }
}
