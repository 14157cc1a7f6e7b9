/*
 * Covers the 32-bit branches of CPUtilities, EpaApiManager, DirectDataAccess and the log device
 * types; each test returns at once unless PROCESSOR_ARCHITECTURE is exactly x86, so a 64-bit run
 * passes them without checking anything. Registry flags, log device values and bus profiles are
 * set, read back, and in several places written back to their first values, because later tests in
 * the shared collection read the same configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunicationSettings.CPUtils;
using Microsoft.Win32;
using Xunit;

namespace Tests.CPUtils
{
    /// <summary>
    /// The 32-bit branches. EpaApiManager and DirectDataAccess fix their branch at type load, so
    /// these run in their own test run with PROCESSOR_ARCHITECTURE=x86 (filter Arch=x86); in a
    /// 64-bit run they return at once.
    /// </summary>
    [Collection("CPUtils")]
    [Trait("Arch", "x86")]
    public class X86Tests
    {
        private const string Cp1623Unit = "{6B2E1623-0001-4C00-9000-000000001623}";

        private static bool X86
        {
            // Compared case-sensitively, so only the exact value x86 enables these tests.
            get { return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86"; }
        }

        [Fact]
        public void CPList_32BitNamesTypesAndFullEthernetName()
        {
            if (!X86) return;
            Assert.Equal(new[] { "CP1623<1>", "CP5611<1>", "Ethernet<1>" }, CPUtilities.CPList.Select(c => c.Name));
            Assert.Equal(LogDeviceType.TcpIp, Cards.Cp1623.TcpLogDevice.Type);
            Assert.Equal(LogDeviceType.Iso, Cards.Cp1623.IsoLogDevice.Type);
            // Lower-casing the name makes the check independent of its case.
            Assert.Equal("cp5611(profibus)", Cards.Profibus.Name.ToLowerInvariant());
            // The cut adapter name is completed through the EPA API's device details.
            Assert.EndsWith("...", Cards.Ethernet.Device);
            Assert.Equal("Intel(R) Ethernet Connection I219-LM", Cards.Ethernet.DeviceName);

            // The 32-bit name forms map to their types, and a dotted 64-bit name gives Unknown.
            Assert.Equal(LogDeviceType.TcpIpAuto, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X TCP/IP(Auto)"));
            Assert.Equal(LogDeviceType.Iso, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X CP-ISO"));
            Assert.Equal(LogDeviceType.Rfc1006, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X RFC1006"));
            Assert.Equal(LogDeviceType.TSadapterIE, CPUtilities.GetLogDeviceType(DeviceType.TSAdapterIE, "TS Adapter IE"));
            Assert.Equal(LogDeviceType.Unknown, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X.TCPIP.1"));

            Assert.Equal(2, CPUtilities.GetBlackListDevices().Count);
            Assert.Equal(new[] { "Intel(R) Ethernet Connection I219-LM" }, CPUtilities.GetWhiteListDevices());
            Assert.True(Cards.Ethernet.isCPBlackListed());
            Assert.Equal(Environment.GetEnvironmentVariable("Simatic_OAM"), CPUtilities.GetSimaticOAMPath());
        }

        [Fact]
        public void EthernetSettings_RegistryFlagsAndYesNoValues()
        {
            if (!X86) return;
            // LLDP and PNIO start true, are switched off and are switched on again at the end, so
            // the registry finishes as it began.
            CPIE cp = Cards.Cp1623;
            int error;
            Assert.True(cp.GetLLDPstate(out error));
            Assert.True(cp.GetPNIOstate(out error));
            cp.SetLLDPstate(false, out error);
            cp.SetPNIOstate(false, out error);
            string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\LLDP\" + Cp1623Unit;
            // The two flags have opposite senses: LLDP off writes Active "NO", while PNIO off
            // writes Disabled "YES".
            Assert.Equal("NO", Registry.GetValue(key, "Active", null));
            Assert.Equal("YES", Registry.GetValue(key, "Disabled", null));
            Assert.False(cp.GetLLDPstate(out error));
            Assert.False(cp.GetPNIOstate(out error));
            cp.SetLLDPstate(true, out error);
            cp.SetPNIOstate(true, out error);

            LogDeviceIE tcp = cp.TcpLogDevice;
            // On 32-bit the flag is stored as "NO", unlike the "true" read in the 64-bit test.
            tcp.SetIeAutoPgZug(false, out error);
            Assert.Equal("NO", EpaApiManager.GetLogDeviceValue(tcp.Name, "IeAutoPgZug", out error));
            Assert.False(tcp.GetIeAutoPgZug(out error));
            tcp.SetIeAutoPgZug(true, out error);
        }

        [Fact]
        public void EpaApiAndDirectAccess_32BitStore()
        {
            if (!X86) return;
            int error;
            string tcp = Cards.Cp1623.TcpLogDevice.Name;
            EpaApiManager.CreateLogDeviceWithDefaultValues(tcp, "TEST(TCPIP)", false, out error);
            Assert.Equal(0, error);
            // The copy's DefLogDevice is "TCP/IP", and Hidden reads "NO".
            Assert.Equal("TCP/IP", EpaApiManager.GetLogDeviceNdiValue("TEST(TCPIP)", "DefLogDevice", out error));
            Assert.True(CPUtilities.IsLogDeviceDeletable("TEST(TCPIP)"));
            Assert.Equal("NO", EpaApiManager.GetLogDeviceNdiValue("TEST(TCPIP)", "Hidden", out error));

            DirectDataAccess.DeleteLogDevice("TEST(TCPIP)", out error);
            Assert.Equal(0, error);
            // The name is compared without regard to case.
            Assert.DoesNotContain(EpaApiManager.GetLogDevices(), d => d.Equals("TEST(TCPIP)", StringComparison.OrdinalIgnoreCase));
            // A second delete of the same name fails with -1.
            DirectDataAccess.DeleteLogDevice("TEST(TCPIP)", out error);
            Assert.Equal(-1, error);

            // A unit with no key yet gets Disabled set to "NO".
            DirectDataAccess.InitializePnioData(new List<string> { "{NEWDEVICE}" });
            Assert.Equal("NO", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\LLDP\{NEWDEVICE}", "Disabled", null));
        }

        [Fact]
        public void ProfibusSettings_32BitEncodingsAndKeys()
        {
            if (!X86) return;
            LogDevicePB pb = Cards.Profibus;
            int error;
            // The upper-case names SetBusProfile writes on 32-bit are read back.
            foreach (BusProfile profile in new[] { BusProfile.Standard, BusProfile.Universal, BusProfile.UserDefined, BusProfile.DP })
            {
                // Each profile must read back as written; the loop ends on DP, which GetIsInDPMode
                // then confirms.
                pb.SetBusProfile(profile, out error);
                Assert.Equal(profile, pb.GetBusProfile(out error));
            }
            Assert.True(pb.GetIsInDPMode(out error));
            // UserDefined writes SUBNET_TYP "MPI"; DP is set again afterwards.
            pb.SetSubnetType(BusProfile.UserDefined, false, out error);
            Assert.Equal("MPI", EpaApiManager.GetLogDeviceValue(pb.Name, "SUBNET_TYP", out error));
            pb.SetSubnetType(BusProfile.DP, false, out error);

            // A card other than the CP 5611 asks NUMBER_OF_MASTERS first, then n_master.
            var adapter = (LogDevicePB)CPUtilities.AccessPointsCPList[0].LogDevices[0];
            Assert.Equal(1, adapter.GetNumberOfMasters(out error));
            Assert.Equal(0, error);
            // This card gives one master, while asking it for slaves throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => adapter.GetNumberOfSlaves(out error));

            BusParameters bus = pb.GetBusParameters(BusProfile.DP, BaudRateEnum.BAUD_12M, false, out error);
            Assert.Equal(0, error);
            Assert.Contains(bus.BPTSlot, new[] { 1000, 300 });   // temporary copy, or the live device
            // A count of 8 again shows that any temporary log device made for the bus parameters
            // is gone.
            Assert.Equal(8, EpaApiManager.GetLogDevices().Count);
        }
    }
}
