/*
 * Exercises the configuration service's certificate commands over WCF, and the controller directly
 * where a mode cannot be serialized. Each test makes fresh self-signed certificates by running
 * openssl and records them in m_Made. It then either imports their files through the service or
 * places them in the LocalMachine Root or My store itself. Dispose removes every recorded
 * certificate from both stores, because all test classes of the collection share one service and
 * one set of stores. Synchronous commands go over a new channel per call through Service.
 * Asynchronous ones go through the fixture's Run, whose result is the state's last executed
 * command with the matching request id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CYVITIX.CommonInterfaces;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics.Certificates;
using Xunit;

namespace Tests.Tunnel
{
    /// <summary>
    /// The certificate commands of the configuration service. Certificates are made by openssl at
    /// test time; Mono's local machine stores are files (under /usr/share/.mono/certs), so every
    /// certificate a test makes is removed from them again.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public class CertificateTests : IDisposable
    {
        /// <summary>
        /// Validity window handed to the create commands: midnight UTC of the current day to one
        /// year later. It is static, so every test of the class passes the same pair.
        /// </summary>
        private static readonly DateTime Start = DateTime.UtcNow.Date;
        private static readonly DateTime End = Start.AddYears(1);

        private readonly ServiceFixture m_Fixture;
        private readonly string m_Folder;
        /// <summary>
        /// Every certificate openssl made for this instance, in the order made. Dispose removes
        /// each one from Root and from My, so certificates don't pile up in the stores the shared
        /// service reads.
        /// </summary>
        private readonly List<X509Certificate2> m_Made = new List<X509Certificate2>();

        public CertificateTests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
            // Certificate, key and exported files all go under the fixture's configuration folder,
            // which is new for each run. CreateDirectory does nothing when the folder already
            // exists, as it does for every test after the first, since each test gets a new
            // instance.
            m_Folder = Path.Combine(fixture.ConfigFolder, "certificates");
            Directory.CreateDirectory(m_Folder);
        }

        /// <summary>
        /// A new channel for each call: under Mono a channel connects when it is made, and the
        /// service accepts no other client while a connected channel sends nothing.
        /// </summary>
        private IConfigurationService Service
        {
            get { return m_Fixture.Open<IConfigurationService>(); }
        }

        public void Dispose()
        {
            // Both stores are cleaned for every certificate, because HTTP imports land in Root,
            // HTTPS imports in My, and some tests add certificates to either store by hand. xunit
            // disposes the instance after each test, so this also runs when an assertion failed.
            foreach (var name in new[] { StoreName.Root, StoreName.My })
            {
                var store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                m_Made.ForEach(store.Remove);
                store.Close();
            }
        }

        [Fact]
        public void ImportCertificate_HttpGoesToRoot_HttpsToMyAndIsBound()
        {
            X509Certificate2 http, https;
            // Two separate certificates, so each mode's import can be checked against the other
            // mode's store.
            var httpFile = MakeCertificateFile(out http);
            var httpsFile = MakeCertificateFile(out https);

            // The synchronous import answers at once; its Data is a CertificateData carrying the
            // thumbprint and simple subject name of the certificate read from the file.
            var imported = Service.ImportCertificateSync(Modes.ModeHttp, httpFile);
            Assert.Equal((int)Result.Ok, imported.Result);
            Assert.Equal(http.Thumbprint, ((CertificateData)imported.Data).Thumbprint);
            Assert.Equal(http.GetNameInfo(X509NameType.SimpleName, true), ((CertificateData)imported.Data).Name);
            // HTTP mode must put the certificate in Root and nowhere in My.
            Assert.True(InStore(http, StoreName.Root));
            Assert.False(InStore(http, StoreName.My));

            // Ok only when the binding to the server configuration's address was set as well.
            var executed = m_Fixture.Run((service, id) => service.ImportCertificate(id, Modes.ModeHttps, httpsFile));
            Assert.Equal((int)Result.Ok, executed.Result);
            Assert.Equal(https.Thumbprint, ((CertificateData)executed.Data).Thumbprint);
            // HTTPS mode does the opposite: My only, never Root.
            Assert.True(InStore(https, StoreName.My));
            Assert.False(InStore(https, StoreName.Root));
        }

        [Fact]
        public void GetCertificatesFromStore_HttpListsRoot_HttpsListsMy()
        {
            X509Certificate2 root, my;
            // Only the loaded X509Certificate2 objects are used here; the certificates enter the
            // stores directly instead of through the import command.
            MakeCertificateFile(out root);
            MakeCertificateFile(out my);
            AddToStore(root, StoreName.Root);
            AddToStore(my, StoreName.My);

            // The stores may hold other certificates as well, so the checks look for these two by
            // thumbprint instead of counting entries.
            var http = (CertificateData[])Service.GetCertificatesFromStoreSync(Modes.ModeHttp).Data;
            Assert.Contains(http, c => c.Thumbprint == root.Thumbprint && c.Mode == Modes.ModeHttp
                && c.Name == root.GetNameInfo(X509NameType.SimpleName, true));
            Assert.DoesNotContain(http, c => c.Thumbprint == my.Thumbprint);

            // The asynchronous listing arrives as the Data of the executed command that Run hands
            // back.
            var executed = m_Fixture.Run((service, id) => service.GetCertificatesFromStore(id, Modes.ModeHttps));
            Assert.Equal((int)Result.Ok, executed.Result);
            var https = (CertificateData[])executed.Data;
            Assert.Contains(https, c => c.Thumbprint == my.Thumbprint && c.Mode == Modes.ModeHttps);
            Assert.DoesNotContain(https, c => c.Thumbprint == root.Thumbprint);
        }

        [Fact]
        public void ExportCertificate_WritesTheStoredCertificateToTheFile()
        {
            X509Certificate2 root, my;
            MakeCertificateFile(out root);
            MakeCertificateFile(out my);
            AddToStore(root, StoreName.Root);
            AddToStore(my, StoreName.My);
            // Fixed file names are enough, because the fixture's folder is new for each run and no
            // other test uses these names.
            var httpFile = Path.Combine(m_Folder, "exported-http.cer");
            var httpsFile = Path.Combine(m_Folder, "exported-https.cer");

            Assert.Equal((int)Result.Ok, Service.ExportCertificateSync(root.Thumbprint, Modes.ModeHttp, httpFile).Result);
            // The exported file must equal the stored certificate's raw DER bytes, the same form
            // openssl wrote.
            Assert.Equal(root.RawData, File.ReadAllBytes(httpFile));
            var executed = m_Fixture.Run((service, id) => service.ExportCertificate(id, my.Thumbprint, Modes.ModeHttps, httpsFile));
            Assert.Equal((int)Result.Ok, executed.Result);
            Assert.Equal(my.RawData, File.ReadAllBytes(httpsFile));
        }

        /// <summary>
        /// Making a certificate takes Windows' CryptoAPI (key containers, crypt32) and a certificate
        /// from a native handle: here those calls throw, and the controller's catch answers.
        /// </summary>
        [Fact]
        public void CreateCertificates_EndInTheCatchResult()
        {
            var file = Path.Combine(m_Folder, "created.cer");
            // Names that pass the domain-name check, so CreateExportCertificate gets past SAN
            // validation (see the next test) and reaches the creation step, which fails.
            var wellFormed = new List<string> { "tunnel.example", "host-1" };

            // Each create command, synchronous or sent through Run, must end in NoSuccess.
            Assert.Equal((int)Result.NoSuccess, Service.CreateImportCertificateSync(file).Result);
            Assert.Equal((int)Result.NoSuccess, Service.CreateUserAuthCertificateSync("user", Start, End, file).Result);
            Assert.Equal((int)Result.NoSuccess, Service.CreateExportCertificate(Modes.ModeHttps, "server", Start, End, file, wellFormed).Result);
            Assert.Equal((int)Result.NoSuccess, m_Fixture.Run((service, id) => service.CreateImportCertificate(id, file)).Result);
            Assert.Equal((int)Result.NoSuccess, m_Fixture.Run((service, id) => service.CreateUserAuthCertificate(id, "user", Start, End, file)).Result);
            // None of the failed creations may leave a file behind.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void CreateExportCertificate_IllFormedDomainName_IsInvalidSan()
        {
            var file = Path.Combine(m_Folder, "san.cer");
            // Each entry breaks one rule: an underscore, a leading hyphen, a trailing hyphen, an
            // empty label between two dots, an empty name, and a 64-character label, one more than
            // DNS allows per label.
            foreach (var name in new[] { "under_score.example", "-lead.example", "trail-.example", "two..dots", "", new string('a', 64) + ".example" })
            {
                // The valid name comes first, so the rejection shows that every entry of the list
                // is checked, not just the first.
                var names = new List<string> { "tunnel.example", name };
                Assert.Equal((int)Result.InvalidSan, Service.CreateExportCertificate(Modes.ModeHttps, "server", Start, End, file, names).Result);
            }
        }

        [Fact]
        public void Mistakes_GiveTheResultsOfTheControllersChecksAndCatches()
        {
            X509Certificate2 root;
            MakeCertificateFile(out root);
            AddToStore(root, StoreName.Root);
            var garbage = Path.Combine(m_Folder, "garbage.cer");
            // Plain text that is no certificate, for the HTTPS import below.
            File.WriteAllText(garbage, "no certificate");

            Assert.Equal((int)Result.InvalidParam, Service.ExportCertificateSync(root.Thumbprint, Modes.ModeHttp, "").Result);
            // A thumbprint that matches no stored certificate gives NoSuccess.
            Assert.Equal((int)Result.NoSuccess, Service.ExportCertificateSync("00", Modes.ModeHttp, Path.Combine(m_Folder, "unknown.cer")).Result);
            // The target folder doesn't exist; the controller answers this failed write with
            // Unauthorized.
            Assert.Equal((int)Result.Unauthorized, Service.ExportCertificateSync(root.Thumbprint, Modes.ModeHttp, Path.Combine(m_Folder, "no-folder", "x.cer")).Result);
            Assert.Equal((int)Result.InvalidParam, Service.ImportCertificateSync(Modes.ModeHttp, "").Result);
            // A source file that doesn't exist gives FailExportCert, while an unreadable file in
            // HTTPS mode gives Unauthorized.
            Assert.Equal((int)Result.FailExportCert, Service.ImportCertificateSync(Modes.ModeHttp, Path.Combine(m_Folder, "missing.cer")).Result);
            Assert.Equal((int)Result.Unauthorized, Service.ImportCertificateSync(Modes.ModeHttps, garbage).Result);
        }

        /// <summary>
        /// A mode that Modes lacks cannot cross WCF (the serializer refuses it): asked of the
        /// controller itself.
        /// </summary>
        [Fact]
        public void UnknownModeOrNoArguments_AreRefused()
        {
            // A controller made directly, outside the service, so an undefined mode value can
            // reach its command handling.
            var controller = new CertificateController();
            foreach (var command in new[] { Commands.ImportCertificate, Commands.ExportCertificate, Commands.GetCertificateList })
            {
                // (Modes)2 is outside the enumeration; the other fields are filled so that the
                // mode is the only thing wrong.
                var args = new CertificateData { Mode = (Modes)2, FilePath = Path.Combine(m_Folder, "mode.cer"), Thumbprint = "00" };
                Assert.Equal((int)Result.UnknownError, controller.SyncCertificateHandling(command, args).Result);
                // A null argument object gives InvalidParam for all three commands, unlike the
                // UnknownError of a bad mode.
                Assert.Equal((int)Result.InvalidParam, controller.SyncCertificateHandling(command, null).Result);
            }
        }

        /// <summary>
        /// A DER certificate file made by openssl, its subject unique to the test.
        /// </summary>
        private string MakeCertificateFile(out X509Certificate2 certificate)
        {
            // The 32 hex digits of the GUID make each subject and file name unique, so a Contains
            // check can't match another test's certificate.
            var name = "tunnel-test-" + Guid.NewGuid().ToString("N");
            var path = Path.Combine(m_Folder, name + ".cer");
            // Self-signed RSA 2048 certificate valid for two days, with an unencrypted key
            // (-nodes) written to a .key file beside it. The certificate itself is written as DER.
            var start = new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + name
                + " -keyout \"" + path + ".key\" -outform DER -out \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var openssl = Process.Start(start))
            {
                // stderr is read to the end before WaitForExit, so openssl can't block on a full
                // pipe while this thread waits for it to exit.
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                Assert.Equal(0, openssl.ExitCode);
            }
            // Only the public certificate is loaded from the DER file; its thumbprint and RawData
            // are what the assertions compare.
            certificate = new X509Certificate2(path);
            // Recorded before the path is returned, so Dispose removes it even if the test fails
            // later on.
            m_Made.Add(certificate);
            return path;
        }

        private static void AddToStore(X509Certificate2 certificate, StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }

        private static bool InStore(X509Certificate2 certificate, StoreName name)
        {
            // Membership is checked with the controller's own thumbprint lookup in LocalMachine,
            // the location this class adds to and Dispose cleans.
            return CertificateController.CertificateExists(certificate.Thumbprint, name, StoreLocation.LocalMachine);
        }
    }
}
