/*
 * Checks the getters and setters of the Ethernet and Profibus cards and of their log devices
 * against the data the card classes read. Most steps write a value, read it back, and then read
 * the raw stored string through EpaApiManager, so both the round trip and the stored encoding are
 * tested (inverted flags, 0/1 codes, profile numbers). Temporary changes are scoped with Cards.Set
 * inside using blocks, and several tests write the starting values back at their end because the
 * other tests read the same data. Being in the "CPUtils" collection, these tests do not run in
 * parallel with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using CommunicationSettings.CPUtils;
using CommunicationSettings.CPUtils.S7Interfaces;
using Microsoft.Win32;
using Xunit;

namespace Tests.CPUtils
{
    /// <summary>
    /// Issue 3's jobs: the settings and diagnostics of the cards of CPUtilities.CPList, through the
    /// device stand-in (stubs/data/opcdevice.txt) and the EPA stand-in, 64-bit.
    /// </summary>
    [Collection("CPUtils")]
    public class CardSettingsTests
    {
        /// <summary>
        /// The error the tests expect when a card or log device is asked for an item it does not
        /// hold. The unchecked cast is needed because 0xC0040007 exceeds int.MaxValue; the cast
        /// wraps it to a negative int.
        /// </summary>
        private const int UnknownItem = unchecked((int)0xC0040007);

        [Fact]
        public void EthernetCard_SettingsAndDiagnostics()
        {
            CPIE cp = Cards.Cp1623;
            int error;
            Assert.Equal("08-00-06-16-23-01", cp.GetMACAddr(out error));
            cp.SetMACAddr("08-00-06-16-23-99", out error);
            Assert.Equal(0, error);
            Assert.Equal("08-00-06-16-23-99", cp.GetMACAddr(out error));
            Assert.StartsWith("IP=10.0.0.23", cp.GetNetParams(out error));
            cp.SetIPAddr(0x1800000A, out error);
            Assert.Equal(0x1800000A, cp.GetIPAddr(out error));
            Assert.Equal(0x00FFFFFF, cp.GetSubnetMask(out error));
            Assert.Equal(0x0100000A, cp.GetDefaultGateway(out error));
            cp.SetAdjustClock(true, out error);
            Assert.True(cp.GetAdjustClock(out error));
            Assert.True(cp.GetKeepAliveOn(out error));
            cp.SetFWLoad(1, out error);
            Assert.Equal(0, error);

            Assert.Equal("V1.2.3", cp.GetFW_Version(out error));
            Assert.Equal("V8.2.1", cp.GetDrv_Version(out error));
            Assert.Equal("41", cp.GetTemperature(out error));
            cp.SetTraceLen(2048, out error);
            Assert.Equal(2048, cp.GetTraceLen(out error));
            cp.SetTraceFile("new.trc", out error);
            Assert.Equal("new.trc", cp.GetTraceFile(out error));
            cp.SetFW_ReadTrace(true, out error);
            Assert.Equal(0, error);

            // A CP 1623 holds no CP 1628 items: the device answers the error, the value is empty.
            Assert.Equal("", cp.GetFW_CP1628_Flash_MACAddr(out error));
            Assert.Equal(UnknownItem, error);
            // Cards.Ethernet is the Intel adapter named below, not a CP. Its IP address and net
            // parameters come back as 0 and "" with UnknownItem, like the CP 1628 item above.
            Assert.Equal(0, Cards.Ethernet.GetIPAddr(out error));
            Assert.Equal(UnknownItem, error);
            Assert.Equal("", Cards.Ethernet.GetNetParams(out error));
            Assert.Equal(UnknownItem, error);

            // GetDeviceDetails has no error out parameter; it returns the details object directly.
            EthernetDeviceDetails details = cp.GetDeviceDetails();
            Assert.Equal("CP 1623 Ethernet Adapter", details.Name);
            Assert.Equal("Intel(R) Ethernet Connection I219-LM", Cards.Ethernet.GetDeviceDetails().Name);
        }

        [Fact]
        public void EthernetCard_LldpAndPnioStatesAreInvertedWhereStored()
        {
            CPIE cp = Cards.Cp1623;
            int error;
            Assert.True(cp.GetLLDPstate(out error));
            Assert.True(cp.GetPNIOstate(out error));    // TCP_Adapter=false: links not rejected
            cp.SetLLDPstate(false, out error);
            cp.SetPNIOstate(false, out error);
            Assert.False(cp.GetLLDPstate(out error));
            Assert.False(cp.GetPNIOstate(out error));
            // The PNIO state is read through the unit's metadata item TCP_Adapter rather than a
            // log-device value. After setting false it holds "true", and after setting true it
            // holds "false".
            Assert.Equal("true", EpaApiManager.PgspGetMetaData(cp.Unit, "data", null, "TCP_Adapter", out error));
            cp.SetLLDPstate(true, out error);
            cp.SetPNIOstate(true, out error);
            Assert.Equal("false", EpaApiManager.PgspGetMetaData(cp.Unit, "data", null, "TCP_Adapter", out error));
        }

        [Fact]
        public void ProfibusCard_ActiveLogDeviceBaudratesAndTrace()
        {
            CPPB cp = Cards.Cp5611;
            Assert.Same(cp.ProfibusLogDevice, cp.ActiveLogDevice);
            // The PROFIBUS device's flag is cleared first, so only the MPI device, flagged with
            // "YES", counts as active.
            using (Cards.Set("CP5611.PROFIBUS.1", "LAST_ACTIVE_DEVICE", "false", true))
            {
                using (Cards.Set("CP5611.MPI.1", "LAST_ACTIVE_DEVICE", "YES", true))
                {
                    Assert.Equal("CP5611.MPI.1", cp.ActiveLogDevice.Name);
                }
                Assert.Same(cp.ProfibusLogDevice, cp.ActiveLogDevice);   // none active
            }

            // The device's list (a number it names but the enum lacks is dropped), MPI's own list,
            // and the fixed list where the device has none.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 7, 8, 10, 11 }, cp.GetBaudrates(BusProfile.DP).Cast<int>());
            Assert.Equal(new[] { BaudRateEnum.BAUD_19_2K, BaudRateEnum.BAUD_187_5K, BaudRateEnum.BAUD_1_5M },
                cp.GetBaudrates(BusProfile.DP, LogDeviceType.Mpi).ToArray());
            // The fixed list is compared in order, with 12 placed after 1. So the result is not
            // sorted by enum value.
            Assert.Equal(new[] { 0, 1, 12, 2, 3, 4, 7, 8, 10, 11 }, cp.GetBaudrates(BusProfile.Standard).Cast<int>());

            int error;
            cp.SetTraceToFile(true, out error);
            Assert.True(cp.GetTraceToFile(out error));
            cp.SetTraceToFile(false, out error);
            // Trace-to-file ends back at false.
            Assert.False(cp.GetTraceToFile(out error));
        }

        [Fact]
        public void EthernetLogDevice_SettingsDiagnosticsAndModem()
        {
            LogDeviceIE tcp = Cards.Cp1623.TcpLogDevice;
            int error;
            Assert.Equal(0, tcp.GetSRInitTest(out error));
            tcp.SetSRInitTest(1, out error);
            Assert.Equal(1, tcp.GetSRInitTest(out error));
            Assert.Equal("V8.2.0.1", tcp.GetSRDllVersion(out error));
            tcp.Test(true, out error);
            Assert.Equal(0, error);
            tcp.Reboot(true, out error);
            Assert.Equal(0, error);
            Assert.True(tcp.GetIsConnectionOpen(out error));
            tcp.SetCnRqTimeout(45, out error);
            Assert.Equal(45, tcp.GetCnRqTimeout(out error));
            tcp.SetKeepAliveTime(90, out error);
            Assert.Equal(90, tcp.GetKeepAliveTime(out error));
            // The default stays 30 after the time was set to 90, so the default is read apart from
            // the current value.
            Assert.Equal(30, tcp.GetKeepAliveDefault(out error));
            tcp.SetFastACK(0, out error);
            Assert.Equal(0, tcp.GetFastACK(out error));
            Assert.Equal("V2.1", tcp.GetS7OnTcpVersion(out error));

            Assert.True(tcp.GetIeAutoPgZug(out error));
            // SetIeAutoPgZug reports success through its return value as well as through error.
            Assert.True(tcp.SetIeAutoPgZug(false, out error));
            Assert.Equal("false", EpaApiManager.GetLogDeviceValue(tcp.Name, "IeAutoPgZug", out error));
            Assert.False(tcp.GetIeAutoPgZug(out error));

            LogDeviceIE sntie = Cards.Ethernet.TcpLogDevice;
            sntie.SetSNTIE_Test(true, out error);
            Assert.Equal(0, error);
            Assert.Equal("V1.0", sntie.GetFW_Version(out error));
            // A log device's GetMACAddr reads an SNTIE item. The Ethernet adapter's TCP log device
            // holds one; the CP 1623's does not.
            Assert.Equal("3C-52-82-00-00-E1", sntie.GetMACAddr(out error));
            Assert.Equal("", tcp.GetMACAddr(out error));             // not an SNTIE item of the CP 1623
            Assert.Equal(UnknownItem, error);

            // Puts IeAutoPgZug back to its starting value, true.
            tcp.SetIeAutoPgZug(true, out error);

            // The PG address table: deleting a row removes that row.
            Assert.Empty(Cards.Cp1623.IsoLogDevice.GetPgAddressList(out error));
            Assert.Equal(0, error);
            EpaApiManager.SetLogDeviceValue(tcp.Name, "IePgAddressTable", "10.0.0.5;10.0.0.6;10.0.0.7", out error);
            Assert.Equal(3, tcp.GetPgAddressList(out error).Count);
            tcp.DeletePGIPAddress(1, out error);
            Assert.Equal(0, error);
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.7" }, tcp.GetPgAddressList(out error).Select(a => a.IpAddress));

            // The ISO log device has no modem settings and gives null. The TCP log device's
            // settings are then written and read back field by field.
            Assert.Null(Cards.Cp1623.IsoLogDevice.GetModemInfo());
            var locations = new List<LocationInfo> { new LocationInfo { Name = "Office", AreaCode = "0911" } };
            // SetModemInfo reports success by returning 0, not through an out error.
            Assert.Equal(0, tcp.SetModemInfo("Modem 1", "Office", locations, true));
            ModemInfo modem = tcp.GetModemInfo();
            Assert.Equal("Modem 1", modem.LastModem);
            Assert.Equal("Office", modem.LastLocation);
            Assert.True(modem.UseCallback);
            Assert.Equal("0911", modem.Locations.Single().AreaCode);
            // The edit calls are checked only through the registry values they leave under
            // ModemDialogs. EditModem stores its second argument as the string "3";
            // EditModemLocations just leaves some value.
            tcp.EditModemLocations(IntPtr.Zero);
            tcp.EditModem(IntPtr.Zero, 3);
            Assert.Equal("3", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\ModemDialogs", "EditModem", null));
            Assert.NotNull(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\ModemDialogs", "EditModemLocations", null));
        }

        [Fact]
        public void ProfibusLogDevice_ConfigurationValues()
        {
            LogDevicePB pb = Cards.Profibus;
            int error;
            // CP 5611: DP_MODE holds the opposite sense.
            Assert.True(pb.GetIsInDPMode(out error));
            pb.SetIsInDPMode(false, out error);
            Assert.Equal("true", EpaApiManager.GetLogDeviceValue(pb.Name, "DP_MODE", out error));
            Assert.False(pb.GetIsInDPMode(out error));
            pb.SetIsInDPMode(true, out error);

            // The bool is stored as a code: true gives "0" in SUBNET_TYP and false gives "1".
            pb.SetSubnetType(BusProfile.Standard, true, out error);
            Assert.Equal("0", EpaApiManager.GetLogDeviceValue(pb.Name, "SUBNET_TYP", out error));
            pb.SetSubnetType(BusProfile.Standard, false, out error);
            Assert.Equal("1", EpaApiManager.GetLogDeviceValue(pb.Name, "SUBNET_TYP", out error));

            Assert.Equal(1, pb.GetNumberOfMasters(out error));
            pb.SetNumberOfMasters(2, out error);
            Assert.Equal(2, pb.GetNumberOfMasters(out error));
            Assert.Equal(3, pb.GetNumberOfSlaves(out error));
            // The two bad values fail differently. A non-numeric n_slaves throws
            // InvalidOperationException, while an empty n_master throws
            // UnexpectedEpaApiResponseException.
            using (Cards.Set(pb.Name, "n_slaves", "many"))
            {
                Assert.Throws<InvalidOperationException>(() => pb.GetNumberOfSlaves(out error));
            }
            using (Cards.Set(pb.Name, "n_master", ""))
            {
                Assert.Throws<UnexpectedEpaApiResponseException>(() => pb.GetNumberOfMasters(out error));
            }

            Assert.Equal("126", pb.GetHighestStatAddr(out error));
            // The choices for the highest station address come as strings, with the current value
            // "126" among them.
            Assert.Equal(new[] { "15", "31", "63", "126" }, pb.GetHighestStatAddrList(out error));
            Assert.True(pb.GetCheckAddress(out error));
            pb.SetCheckAddress(false, out error);
            Assert.False(pb.GetCheckAddress(out error));

            Assert.Equal(BusProfile.DP, pb.GetBusProfile(out error));
            // Universal is stored as "2" in Busparam. BusProfile.Current cannot be written and
            // throws ArgumentException; DP is then put back.
            pb.SetBusProfile(BusProfile.Universal, out error);
            Assert.Equal("2", EpaApiManager.GetLogDeviceValue(pb.Name, "Busparam", out error));
            Assert.Equal(BusProfile.Universal, pb.GetBusProfile(out error));
            Assert.Throws<ArgumentException>(() => pb.SetBusProfile(BusProfile.Current, out error));
            pb.SetBusProfile(BusProfile.DP, out error);

            Assert.False(pb.GetSoftEntry(out error));                // "1": soft entry off
            pb.SetSoftEntry(true, out error);
            Assert.True(pb.GetSoftEntry(out error));
            pb.SetStationAddr(5, out error);
            Assert.Equal(5, pb.GetStationAddr(out error));
            pb.SetTimeout("60", out error);
            Assert.Equal("60", pb.GetTimeout(out error));
            pb.SetDPRamPath("/dpram", out error);
            Assert.Equal("/dpram", pb.GetDPRamPath(out error));
            pb.SetDPRamMode("app", out error);
            Assert.Equal("app", pb.GetDPRamMode(out error));
            Assert.Equal("0", pb.GetActiveStation(out error));
            // isActiveDevice is a property, with no error out parameter.
            Assert.True(pb.isActiveDevice);

            // An unknown parameter name throws instead of giving an empty description.
            Assert.Equal("int", pb.GetParameterDescription("TS_ADR").Type);
            Assert.Throws<UnexpectedEpaApiResponseException>(() => pb.GetParameterDescription("NoSuchParameter"));

            // Writes back the values changed above, so the other tests read the starting data.
            pb.SetNumberOfMasters(1, out error);
            pb.SetCheckAddress(true, out error);
            pb.SetSoftEntry(false, out error);
            pb.SetStationAddr(0, out error);
            pb.SetTimeout("30", out error);
        }

        [Fact]
        public void ProfibusLogDevice_BaudrateThroughBusParametersElseRaw()
        {
            LogDevicePB pb = Cards.Profibus;
            int error;
            Assert.Equal(BaudRateEnum.BAUD_1_5M, pb.GetBaudrate(out error));
            pb.SetBaudrate(BaudRateEnum.BAUD_12M, out error);
            Assert.Equal(0, error);
            Assert.Equal(BaudRateEnum.BAUD_12M, pb.GetBaudrate(out error));
            // On the DP profile, setting 12M also writes the matching bus parameters, so tslot
            // becomes "1000".
            Assert.Equal("1000", EpaApiManager.GetLogDeviceValue(pb.Name, "tslot", out error));

            // No bus parameters for Universal at 12 Mbit/s: the baud rate alone is written.
            using (Cards.Set(pb.Name, "Busparam", "2"))
            {
                // The 187.5K write sets tslot. The 12M write that follows leaves tslot alone, so
                // the "1600" read afterwards is what the 187.5K write stored.
                pb.SetBaudrate(BaudRateEnum.BAUD_187_5K, out error);
                pb.SetBaudrate(BaudRateEnum.BAUD_12M, out error);
                Assert.Equal(0, error);
                Assert.Equal(BaudRateEnum.BAUD_12M, pb.GetBaudrate(out error));
                Assert.Equal("1600", EpaApiManager.GetLogDeviceValue(pb.Name, "tslot", out error));
            }
            // Back at 1.5M on DP, tslot returns to its starting "300".
            pb.SetBaudrate(BaudRateEnum.BAUD_1_5M, out error);
            Assert.Equal("300", EpaApiManager.GetLogDeviceValue(pb.Name, "tslot", out error));
        }

        [Fact]
        public void ProfibusLogDevice_BusParametersOnATemporaryCopyOrTheLiveDevice()
        {
            LogDevicePB pb = Cards.Profibus;
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            List<string> before = EpaApiManager.GetLogDevices();
            int error;

            // The parameters are computed on a temporary copy: the live device keeps 1.5M, and the
            // log-device list is the same afterwards. As administrator the expected values are
            // those for 12M (tslot 1000). Without admin rights the expected 300 is the tslot the
            // live device holds at 1.5M.
            BusParameters bus = pb.GetBusParameters(BusProfile.DP, BaudRateEnum.BAUD_12M, false, out error);
            Assert.Equal(0, error);
            Assert.Equal(admin ? 1000 : 300, bus.BPTSlot);
            Assert.Equal(admin ? 800 : 150, bus.BPTid2);
            Assert.Equal(BaudRateEnum.BAUD_1_5M, pb.GetBaudrate(out error));   // live device untouched
            Assert.Equal(before, EpaApiManager.GetLogDevices());               // copy gone, live one kept
            if (admin)
            {
                // With UserDefined, BAUD_INVALID still yields parameters; this is checked only as
                // administrator.
                Assert.Equal(78, pb.GetBusParameters(BusProfile.UserDefined, BaudRateEnum.BAUD_INVALID, false, out error).BPTtr);
            }

            // A non-numeric tgap makes the read fail with null and error 1. The list check after
            // the scope shows the copy is still removed.
            using (Cards.Set(pb.Name, "tgap", "x"))
            {
                Assert.Null(pb.GetBusParameters(BusProfile.UserDefined, BaudRateEnum.BAUD_1_5M, false, out error));
                Assert.Equal(1, error);
            }
            Assert.Equal(before, EpaApiManager.GetLogDevices());
            // Deleting a temporary log device under the live device's name returns 1, and the live
            // device stays in the list.
            Assert.Equal(1, S7EpaApiWrapper.Instance.DeleteTemporaryLogDevice(pb.Name));
            Assert.Contains(pb.Name, EpaApiManager.GetLogDevices());

            var values = new BusParameters(400, 11, 250, 4, 3, 10, 2, 11, 46, 250, 8095);
            // SetBusParameters writes the live device and returns 0. The last constructor value,
            // 8095, is the one stored in ttr.
            Assert.Equal(0, pb.SetBusParameters(values, out error));
            Assert.Equal("8095", EpaApiManager.GetLogDeviceValue(pb.Name, "ttr", out error));
            // Puts ttr back to 6095, the value the diagnostics test expects in
            // "tslot=300;ttr=6095".
            pb.SetTtrValue(6095, out error);
            Assert.Equal("6095", EpaApiManager.GetLogDeviceValue(pb.Name, "ttr", out error));
            pb.SetBaudrate(BaudRateEnum.BAUD_1_5M, out error);
        }

        [Fact]
        public void ProfibusLogDevice_DiagnosticsGoToTheCardsLibrary()
        {
            LogDevicePB pb = Cards.Profibus;
            int error;
            Assert.Equal("V8.2", pb.GetSWVersion(out error));           // CP 5613 library
            Assert.Equal("V2.0", pb.GetFWVersion(out error));
            Assert.Equal("5", pb.GetHWVersion(out error));
            Assert.Equal("VPH5611001", pb.GetSerial(out error));         // shared diagnosis library
            Assert.Equal("6GK1561-1AA01", pb.GetMLFB_Number(out error)); // CP 5612 library
            Assert.Equal("0;2;5", pb.DoNetworkDetection(out error));     // CP 5711 library
            Assert.StartsWith("IRQ", pb.GetHardware(out error));
            Assert.Equal("tslot=300;ttr=6095", pb.GetBusparams(out error));
            pb.StartBlink(out error);
            Assert.Equal(0, error);
            pb.StopBlink(out error);
            Assert.Equal(0, error);
            Assert.Equal("0;2;5", pb.GetLifeList(out error));
            pb.SetLSAPList("1;2", out error);
            Assert.Equal("1;2", pb.GetLSAPList(out error));
            Assert.StartsWith("Frames=", pb.GetBusStat(out error));
            Assert.Equal("db.txt", pb.GetDpDataBaseContent("db.txt", out error));
            // Each write runs with true and must leave error at 0. The lambdas capture error, so
            // each assertion sees what the last call set.
            foreach (Action<bool> write in new Action<bool>[] { v => pb.SetReset(v, out error), v => pb.SetRestart(v, out error),
                v => pb.SetSetActive(v, out error), v => pb.SetDPRamSave(v, out error), v => pb.SetLSAPResetErrCnt(v, out error),
                v => pb.SetBusStatReset(v, out error) })
            {
                write(true);
                Assert.Equal(0, error);
            }

            // What the code keeps to other card types throws for a CP 5611.
            Assert.ThrowsAny<Exception>(() => pb.GetFPGAVersion(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetBootloaderVersion(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetTemperature(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetPowerOnTime(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetUSBType(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetExtPower(out error));
            Assert.ThrowsAny<Exception>(() => pb.GetSwitchOutput(out error));
            Assert.ThrowsAny<Exception>(() => pb.SetTimeSynchMode("NO", out error));

            // The PC Adapter has no network detection.
            var adapter = (LogDevicePB)CPUtilities.AccessPointsCPList[0].LogDevices[0];
            // Here detection gives "" with error -1 instead of throwing.
            Assert.Equal("", adapter.DoNetworkDetection(out error));
            Assert.Equal(-1, error);
        }

        [Fact]
        public void Cp5613Family_SwitchOutputAndTimeSyncMapping()
        {
            int error;
            // A CP 5613 PROFIBUS log device is made by copying the CP 5611 one and giving it a CP
            // 5613 device id, unit and TimeSynchMode "1". The finally block deletes it again.
            EpaApiManager.LogDeviceCopy("CP5611.PROFIBUS.1", "CP5613.PROFIBUS.1", out error);
            EpaApiManager.SetLogDeviceValue("CP5613.PROFIBUS.1", "DeviceId", "*SIE9040", out error);
            EpaApiManager.SetLogDeviceValue("CP5613.PROFIBUS.1", "Unit", "{C5613000-0007-4C00-9000-000000005613}", out error);
            EpaApiManager.SetLogDeviceValue("CP5613.PROFIBUS.1", "TimeSynchMode", "1", out error);
            try
            {
                // The card list is unloaded so it is read again with the copied card in it. It is
                // unloaded again in the finally block, after the copy is deleted.
                CPUtilities.UnloadCPList();
                LogDevicePB pb = ((CPPB)Cards.Find("CP5613_5614<1>")).ProfibusLogDevice;
                // The stored "1" reads as "MASTER", and writing "SLAVE" stores "2".
                Assert.Equal("MASTER", pb.GetTimeSynchMode(out error));
                pb.SetTimeSynchMode("SLAVE", out error);
                Assert.Equal("2", EpaApiManager.GetLogDeviceValue(pb.Name, "TimeSynchMode", out error));
                // The switch output reads back here, although it throws for the CP 5611.
                pb.SetSwitchOutput("ON", out error);
                Assert.Equal("ON", pb.GetSwitchOutput(out error));
            }
            finally
            {
                EpaApiManager.LogDeviceDel("CP5613.PROFIBUS.1", out error);
                CPUtilities.UnloadCPList();
            }
        }
    }
}
