/*
 * Checks the licence commands of the configuration service, and AlmClient directly with its
 * registry settings changed. The licence check must fail: the synchronous call returns false, and
 * the asynchronous one records InterfaceCallFailed as its result. The other tests read or rewrite
 * the Sharedpath and TCPPortActive registry values that AlmClient reads. They put the values back
 * in finally blocks, because later tests of the shared collection run against the same registry.
 */
using System;
using System.IO;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.TunnelBasics.Alm;
using Microsoft.Win32;
using Xunit;

namespace Tests.Tunnel
{
    /// <summary>
    /// The licence check against the licence manager stand-in, which never grants. CALMCrypto's
    /// placeholder parameters are no usable Diffie-Hellman group, so the grant fails before the
    /// licence server is asked.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public class LicenceTests
    {
        /// <summary>
        /// The Sharedpath value under this key names the folder that AlmClient uses; the search
        /// list is kept in SWS/historylist.txt below it.
        /// </summary>
        private const string AlmKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\AUTSW\Global";
        private const string PortKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SWS\CommonData\Network";
        private const int InterfaceUnreachable = 0x108;
        private const int InterfaceCallFailed = 0x109;

        private readonly ServiceFixture m_Fixture;

        public LicenceTests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
        }

        [Fact]
        public void CheckLicenceSync_ReportsNoLicence()
        {
            Assert.False(m_Fixture.Open<IConfigurationService>().CheckLicenceSync());
        }

        [Fact]
        public void CheckLicence_ReportsTheRefusedKeyExchange()
        {
            var executed = m_Fixture.Run((service, id) => service.CheckLicence(id));
            Assert.Equal(Commands.CheckLicence, executed.Command);
            Assert.Equal(InterfaceCallFailed, executed.Result);
        }

        [Fact]
        public void AddToSearchList_KeepsHostWithAndWithoutPort()
        {
            // A unique host, so the assertion can't be met by lines that earlier runs left in the
            // shared history file.
            var host = "alm-" + Guid.NewGuid().ToString("N");
            var client = new AlmClient();
            // With a port the host is kept as host:port; with port 0 it is kept alone, as the two
            // Contains checks show.
            Assert.Equal(0, client.AddToSearchList(host, 4410));
            Assert.Equal(0, client.AddToSearchList(host + "-b", 0));

            var kept = File.ReadAllLines(Path.Combine((string)Registry.GetValue(AlmKey, "Sharedpath", null), "SWS", "historylist.txt"));
            Assert.Contains(host + ":4410", kept);
            Assert.Contains(host + "-b", kept);
        }

        [Fact]
        public void TcpLocalPortActive_TakesANumberElseTheDefault()
        {
            try
            {
                // Without the value, the default 4410 is taken.
                Assert.Equal(4410, new AlmClient().TcpLocalPortActive);
                Registry.SetValue(PortKey, "TCPPortActive", "4711");
                Assert.Equal(4711, new AlmClient().TcpLocalPortActive);
                // A value that doesn't parse as a number falls back to the default instead of
                // failing.
                Registry.SetValue(PortKey, "TCPPortActive", "no number");
                Assert.Equal(4410, new AlmClient().TcpLocalPortActive);
            }
            finally
            {
                // The value is deleted rather than restored, so the default case holds for later
                // runs. False makes DeleteValue quiet when the value is absent, and ?. covers a
                // key that doesn't exist.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\SWS\CommonData\Network", true))
                {
                    key?.DeleteValue("TCPPortActive", false);
                }
            }
        }

        [Fact]
        public void LicenceCodes_NoLicenceManagerInstalled()
        {
            // Kept as read, so it can be written back unchanged in finally.
            var sharedPath = Registry.GetValue(AlmKey, "Sharedpath", null);
            try
            {
                // An empty Sharedpath, and then one naming a folder that doesn't exist, each make
                // the AlmClient call answer InterfaceUnreachable.
                Registry.SetValue(AlmKey, "Sharedpath", "");
                Assert.Equal(InterfaceUnreachable, new AlmClient().GrantLicence("<grant/>"));
                Assert.Equal(InterfaceUnreachable, new AlmClient().AddToSearchList("host", 0));
                Registry.SetValue(AlmKey, "Sharedpath", Path.Combine(m_Fixture.ConfigFolder, "no-alm"));
                Assert.Equal(InterfaceUnreachable, new AlmClient().CheckLicenceAvailable("<grant/>", "<free/>"));
            }
            finally
            {
                Registry.SetValue(AlmKey, "Sharedpath", sharedPath);
            }
        }
    }
}
