/*
 * Exercises CPUtilities, EpaApiManager and DirectDataAccess as a 64-bit run against one shared
 * configuration, reading cards through the Cards helpers and asserting the values that
 * configuration yields. The class belongs to the CPUtils collection, whose parallelization is off,
 * so tests that create and delete log names, log devices, files and registry keys never overlap
 * with each other or with the x86 tests. Several tests snapshot state first and compare it
 * afterwards, so a test that leaves a log device behind also breaks the later comparisons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommunicationSettings.CPUtils;
using Microsoft.Win32;
using Xunit;

namespace Tests.CPUtils
{
    /// <summary>
    /// Issue 2's jobs on the stand-in configuration, 64-bit (PROCESSOR_ARCHITECTURE=AMD64).
    /// </summary>
    [Collection("CPUtils")]
    public class LibraryTests
    {
        /// <summary>
        /// Unit identifiers serve as keys for the registry, metadata and PNIO calls below;
        /// Cp1623Unit is what Cards.Cp1623.Unit returns and IntelUnit what the Ethernet card's Unit
        /// returns.
        /// </summary>
        private const string Cp1623Unit = "{6B2E1623-0001-4C00-9000-000000001623}";
        private const string IntelUnit = "{A3C1F219-0002-4C00-9000-0000000000E1}";
        /// <summary>
        /// Expected answer of GetPnpDeviceId for IntelUnit; its first part is also the prefix
        /// expected of the first hardware id.
        /// </summary>
        private const string IntelPnp = @"PCI\VEN_8086&DEV_15B7&SUBSYS_07A11028&REV_31\3&11583659&0&FE";

        [Fact]
        public void CPList_ListsTheCardsWithTheirLogDevices()
        {
            // CPList is cached: the second read must return this same instance, as Assert.Same
            // checks.
            List<CP> list = CPUtilities.CPList;
            // Names are compared element by element, so a change in list order fails here as well
            // as a missing card.
            Assert.Equal(new[] { "CP1623<1>", "CP5611<1>", "Ethernet<1>" }, list.Select(c => c.Name));
            Assert.Same(list, CPUtilities.CPList);

            CPIE cp1623 = Cards.Cp1623;
            Assert.Equal(DeviceType.CP1623, cp1623.DeviceType);
            Assert.Equal(1, cp1623.Board);
            // On this run, log device names take the dotted form card.TYPE.board, which is the
            // form GetLogDeviceType falls back on when DefLogDevice is absent.
            Assert.Equal("CP1623.TCPIP.1", cp1623.TcpLogDevice.Name);
            Assert.Equal(LogDeviceType.TcpIp, cp1623.TcpLogDevice.Type);
            Assert.Equal("CP1623.ISO.1", cp1623.IsoLogDevice.Name);

            // The Ethernet adapter (MSTCP) is taken as SNTIE, named after its log device.
            Assert.Equal(DeviceType.SNTIE, Cards.Ethernet.DeviceType);
            // DeviceId holds the type name here, not an id string of the kind GetDeviceType takes.
            Assert.Equal("SNTIE", Cards.Ethernet.DeviceId);
            Assert.Equal("Intel(R) Ethernet Connection I219-LM", Cards.Ethernet.Device);

            // The copy (enable_delete) comes last and never becomes the Profibus log device.
            CPPB cp5611 = Cards.Cp5611;
            // Three log devices: ProfibusLogDevice must resolve to the second one even though the
            // third also has type Profibus.
            Assert.Equal(new[] { "CP5611.MPI.1", "CP5611.PROFIBUS.1", "CP5611.Copy.PROFIBUS.2" }, cp5611.LogDevices.Select(l => l.Name));
            Assert.Equal(new[] { LogDeviceType.Mpi, LogDeviceType.Profibus, LogDeviceType.Profibus }, cp5611.LogDevices.Select(l => l.Type).ToArray());
            Assert.Equal("CP5611.PROFIBUS.1", cp5611.ProfibusLogDevice.Name);
            Assert.True(cp5611.LogDevices[2].IsCopyLogDevice);
            Assert.False(cp5611.ProfibusLogDevice.IsCopyLogDevice);

            // Access points: only the PC Adapter; the CP 5612 is switched off by PT2ApcDeactivate.
            Assert.Equal(new[] { "PCAdapter<1>" }, CPUtilities.AccessPointsCPList.Select(c => c.Name));
            // Access point entries are built as CPPB.
            Assert.IsType<CPPB>(CPUtilities.AccessPointsCPList[0]);

            // After UnloadCPList the next read builds a new list; the count stays 3 because the
            // configuration has not changed.
            CPUtilities.UnloadCPList();
            Assert.NotSame(list, CPUtilities.CPList);
            Assert.Equal(3, CPUtilities.CPList.Count);
        }

        [Fact]
        public void Classify_DeviceIdsTypesAndLogDeviceNames()
        {
            // An unrecognised id maps to UNKNOWN rather than throwing.
            Assert.Equal(DeviceType.CP5611_OR_5621, CPUtilities.GetDeviceType("*SIE9020"));
            Assert.Equal(DeviceType.UNKNOWN, CPUtilities.GetDeviceType("*SIE0000"));
            Assert.True(CPUtilities.IsProfibus(DeviceType.PCAdapter));
            Assert.False(CPUtilities.IsProfibus(DeviceType.TSAdapter));
            Assert.Equal("Ethernet", CPUtilities.GetUnitName(DeviceType.MSTCP));
            Assert.Equal("UNKNOWN", CPUtilities.GetUnitName(DeviceType.CP7515));
            Assert.True(CPUtilities.IsRestartable(DeviceType.CP1623));
            Assert.False(CPUtilities.IsRestartable(DeviceType.CP5611_OR_5621));

            // Support depends on the mode: the same id passes in GENERAL and fails in ACCESSPOINT.
            Assert.True(CPUtilities.IsCPSupported("*SIE9070", Mode.GENERAL));
            Assert.False(CPUtilities.IsCPSupported("*SIE9070", Mode.ACCESSPOINT));
            Assert.True(CPUtilities.IsCPSupported("*SIEA010", Mode.ACCESSPOINT));
            Assert.False(CPUtilities.IsCPSupported("*SIE9022", Mode.GENERAL)); // PT2ApcDeactivate=YES
            Assert.False(CPUtilities.IsCPSupported("*SIE0000", Mode.GENERAL));

            Assert.Equal("CP 1623", CPUtilities.ReadDevice("*SIE9070"));   // Alias
            Assert.Equal("CP 5611", CPUtilities.ReadDevice("*SIE9020"));   // CP_TYPE
            // An unknown id gives an empty string, not null.
            Assert.Equal("", CPUtilities.ReadDevice("*SIE0000"));

            // The board number is read from a <Board n> suffix or a trailing .n; a name with
            // neither gives 1.
            Assert.Equal(2, CPUtilities.GetBoardNumberFromLogDeviceName("CP5611(Copy)<Board 2>"));
            Assert.Equal(3, CPUtilities.GetBoardNumberFromLogDeviceName("X.TCPIP.3"));
            Assert.Equal(1, CPUtilities.GetBoardNumberFromLogDeviceName("CP5611(PROFIBUS)"));

            // Only the copy log device is deletable; a name that does not exist gives false rather
            // than an error.
            Assert.True(CPUtilities.IsLogDeviceDeletable("CP5611.Copy.PROFIBUS.2"));
            Assert.False(CPUtilities.IsLogDeviceDeletable("CP5611.PROFIBUS.1"));
            Assert.False(CPUtilities.IsLogDeviceDeletable("NoSuchLogDevice"));

            // DefLogDevice decides; without it the name does (64-bit name forms).
            Assert.Equal(LogDeviceType.Iso, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "CP1623.ISO.1"));
            Assert.Equal(LogDeviceType.TcpIpAuto, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X.TCPIP.AUTO.1"));
            Assert.Equal(LogDeviceType.Rfc1006, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X.RFC1006.1"));
            Assert.Equal(LogDeviceType.FwlFastLoad, CPUtilities.GetLogDeviceType(DeviceType.CP5611_OR_5621, "X(FWL_FAST_LOAD)"));
            // The parenthesised 32-bit form is not recognised on this run; X86Tests asserts the
            // reverse for a dotted name.
            Assert.Equal(LogDeviceType.Unknown, CPUtilities.GetLogDeviceType(DeviceType.CP1623, "X(TCP/IP)"));
        }

        [Fact]
        public void Identity_NamesUnitsHardwareIdsAndLists()
        {
            // DisplayName gives the card's display text, while DeviceName for the Ethernet card
            // gives the full adapter description.
            Assert.Equal("CP 1623", Cards.Cp1623.DisplayName);
            Assert.Equal("Intel(R) Ethernet Connection I219-LM", Cards.Ethernet.DeviceName);
            Assert.Equal(Cp1623Unit, Cards.Cp1623.Unit);            // Subdevices\PST
            Assert.Equal(IntelUnit, Cards.Ethernet.Unit);           // SoftNet: the adapter
            Assert.Equal(@"PCI\VEN_110A&DEV_4084", Cards.Cp1623.HWID);
            Assert.False(Cards.Cp1623.IsSoftNet);
            Assert.True(Cards.Ethernet.IsSoftNet);
            Assert.True(CPUtilities.AccessPointsCPList[0].IsAdapterCp);
            Assert.False(Cards.Cp5611.IsAdapterCp);

            // The Ethernet card appears on both the black list and the white list at once.
            Assert.True(Cards.Ethernet.isCPBlackListed());
            Assert.True(Cards.Ethernet.isCPWhiteListed());
            Assert.False(Cards.Cp1623.isCPBlackListed());
            Assert.Equal(new[] { "Intel(R) Ethernet Connection I219-LM" }, CPUtilities.GetWhiteListDevices());
            Assert.Equal(2, CPUtilities.GetBlackListDevices().Count);
        }

        [Fact]
        public void EpaApi_ValuesLogNamesAndLogDevices()
        {
            int error;
            // The first call reads a log device value and the second the NDI value DefLogDevice;
            // each reports its status through error.
            Assert.Equal("*SIE9070", EpaApiManager.GetLogDeviceValue("CP1623.TCPIP.1", "DeviceId", out error));
            Assert.Equal("CP1623.TCPIP", EpaApiManager.GetLogDeviceNdiValue("CP1623.TCPIP.1", "DefLogDevice", out error));
            // Only the error code is checked: a missing value must set it nonzero.
            EpaApiManager.GetLogDeviceValue("CP1623.TCPIP.1", "NoSuchValue", out error);
            Assert.NotEqual(0, error);

            // Log names: create, values, log device, enumerate, delete.
            EpaApiManager.CreateLogName("TEST_LN:", out error);
            // Each step reports through error, but only creation and deletion are checked here;
            // the reads afterwards confirm the writes.
            Assert.Equal(0, error);
            EpaApiManager.SetLogNameValue("TEST_LN:", "Description", "test", out error);
            EpaApiManager.SetLogNameLogDevice("TEST_LN:", "CP1623.ISO.1", out error);
            Assert.Equal("test", EpaApiManager.GetLogNameValue("TEST_LN:", "Description", out error));
            Assert.Equal("CP1623.ISO.1", EpaApiManager.GetLogNameLogDevice("TEST_LN:", out error));
            Assert.Contains("TEST_LN:", EpaApiManager.GetLogNames());
            EpaApiManager.DeleteLogName("TEST_LN:", out error);
            Assert.Equal(0, error);
            Assert.DoesNotContain("TEST_LN:", EpaApiManager.GetLogNames());
            // Deleting the test log name leaves the other entries in place.
            Assert.Contains("S7ONLINE", EpaApiManager.GetLogNames());

            // Log devices: the list holds log devices only (no entry of the final failing call).
            List<string> devices = EpaApiManager.GetLogDevices();
            // Snapshot of the log device list; the comparison at the end of the test needs the
            // three TEST devices gone again.
            Assert.Equal(8, devices.Count);
            Assert.All(devices, d => Assert.NotEqual("", d));

            // The new device takes its values from the definition named first, so IeAutoPgZug
            // reads "true" without being set.
            EpaApiManager.CreateLogDeviceFromDef64("CP1623.TCPIP", "TEST.TCPIP.1", out error);
            Assert.Equal(0, error);
            Assert.Equal("true", EpaApiManager.GetLogDeviceValue("TEST.TCPIP.1", "IeAutoPgZug", out error));
            // With the flag true, the new device keeps the source's DefLogDevice, counts as
            // deletable and reads Hidden as "true".
            EpaApiManager.CreateLogDeviceWithDefaultValues("CP1623.TCPIP.1", "TEST.TCPIP.2", true, out error);
            Assert.Equal("CP1623.TCPIP", EpaApiManager.GetLogDeviceNdiValue("TEST.TCPIP.2", "DefLogDevice", out error));
            Assert.True(CPUtilities.IsLogDeviceDeletable("TEST.TCPIP.2"));
            Assert.Equal("true", EpaApiManager.GetLogDeviceNdiValue("TEST.TCPIP.2", "Hidden", out error));
            EpaApiManager.LogDeviceCopy("TEST.TCPIP.2", "TEST.TCPIP.3", out error);
            Assert.Equal(0, error);
            // All three are deleted, each checked for error 0, so the list can be compared with
            // the snapshot.
            foreach (string name in new[] { "TEST.TCPIP.1", "TEST.TCPIP.2", "TEST.TCPIP.3" })
            {
                EpaApiManager.LogDeviceDel(name, out error);
                Assert.Equal(0, error);
            }
            // Assert.Equal compares the lists in order, so the devices must come back in the same
            // sequence.
            Assert.Equal(devices, EpaApiManager.GetLogDevices());
        }

        [Fact]
        public void EpaApi_MetadataRegistryAndAdapters()
        {
            int error;
            // Metadata is read by unit and value name; a unit that is not a card ("{TEST}") can be
            // written and read back the same way.
            Assert.Equal("true", EpaApiManager.PgspGetMetaData(Cp1623Unit, "data", null, "LLDP", out error));
            EpaApiManager.PgspSetMetaData("{TEST}", null, "LLDP", "false", "bool", out error);
            Assert.Equal(0, error);
            Assert.Equal("false", EpaApiManager.PgspGetMetaData("{TEST}", "data", null, "LLDP", out error));

            // PgspGetRegKey reads the value from the unit's subkey under the given key path.
            Assert.Equal("YES", EpaApiManager.PgspGetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Cp1623Unit, "Active", out error));
            EpaApiManager.PgspSetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", "{TEST}", "Active", "NO", out error);
            // Reading through Registry.GetValue confirms that PgspSetRegKey wrote under
            // HKEY_LOCAL_MACHINE at path plus unit.
            Assert.Equal("NO", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\LLDP\{TEST}", "Active", null));

            // Each adapter with the answer whether it is supported (black list unless BaseServices).
            var adapters = new Dictionary<string, bool>();
            string name, id;
            bool supported;
            // Enumeration starts at index 0 and stops at the first nonzero return; a repeated
            // adapter name keeps its last answer.
            for (uint i = 0; EpaApiManager.PGSP_EnumAdapters(i, out name, out id, out supported) == 0; i++)
            {
                adapters[name] = supported;
            }
            Assert.True(adapters["Intel(R) Ethernet Connection I219-LM"]);
            Assert.True(adapters["CP 1623 Ethernet Adapter"]);
            // The USB adapter is the one reported as not supported.
            Assert.False(adapters["Realtek USB GbE Family Controller"]);

            List<string> collection;
            // A return of 0 means success; the collection then holds the single adapter listed for
            // MSTCP.
            Assert.Equal(0u, EpaApiManager.PGSP_BoardGetValueCollection("BaseSupported", "MSTCP", out collection));
            Assert.Equal(new[] { "Intel(R) Ethernet Connection I219-LM" }, collection);
        }

        [Fact]
        public void DirectDataAccess_PnioDataDeleteAndCopy()
        {
            // The target file is deleted first so that File.Exists proves InitializePnioData wrote
            // it; File.Delete does not throw when the file is missing.
            string dest = Path.Combine(CPUtilities.GetSimaticOAMDataPath(), "data", "TCP_Adapter.xml");
            File.Delete(dest);
            DirectDataAccess.InitializePnioData(new List<string> { Cp1623Unit });
            Assert.True(File.Exists(dest));

            int error;
            // Copied through the EPA API, then removed through DirectDataAccess, and both steps
            // are confirmed through GetLogDevices.
            EpaApiManager.LogDeviceCopy("CP1623.TCPIP.1", "DDA.TCPIP.1", out error);
            Assert.Contains("DDA.TCPIP.1", EpaApiManager.GetLogDevices());
            DirectDataAccess.DeleteLogDevice("DDA.TCPIP.1", out error);
            Assert.Equal(0, error);
            Assert.DoesNotContain("DDA.TCPIP.1", EpaApiManager.GetLogDevices());

            // The copy carries the Active value "YES" over to the new subkey.
            Assert.True(DirectDataAccess.CopyRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Cp1623Unit, @"SOFTWARE\Siemens\SINEC\LLDP", "{COPY}"));
            Assert.Equal("YES", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\LLDP\{COPY}", "Active", null));
        }

        [Fact]
        public void Environment_DllVersionPanelPathsAndWmi()
        {
            int error;
            // PATH is saved so the finally block can restore it even if an assertion fails.
            string path = Environment.GetEnvironmentVariable("PATH");
            string dir = Path.Combine(Path.GetTempPath(), "s7dll" + Guid.NewGuid().ToString("N"));
            try
            {
                // With no s732.dll reachable the method returns null and error -1.
                Assert.Null(CPUtilities.GetS7DllVersion(out error));
                Assert.Equal(-1, error);
                Directory.CreateDirectory(dir);
                // An empty file is enough for error 0; the returned version is not checked.
                File.WriteAllBytes(Path.Combine(dir, "s732.dll"), new byte[0]);
                // The first PATH entry points to a nonexistent directory, so the lookup must go on
                // to the next entry to find the file.
                Environment.SetEnvironmentVariable("PATH", "C:\\none;" + dir);
                CPUtilities.GetS7DllVersion(out error);
                Assert.Equal(0, error);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }

            // Without the named global mutex held, the panel counts as not running.
            Assert.False(CPUtilities.CheckPGPCPanelRunning());
            using (var held = new ManualResetEvent(false))
            using (var done = new ManualResetEvent(false))
            {
                // The mutex is held on its own thread: held guarantees it is owned before the
                // assertion, and done keeps the thread holding it until the assertion has run,
                // because only the owning thread may release it.
                var panel = new Thread(() =>
                {
                    var m = new Mutex(false, "Global\\S7EPATDX_MUTEX");
                    m.WaitOne();
                    held.Set();
                    done.WaitOne();
                    m.ReleaseMutex();
                });
                panel.Start();
                held.WaitOne();
                Assert.True(CPUtilities.CheckPGPCPanelRunning());
                done.Set();
                panel.Join();
            }

            // Both paths come straight from the Simatic_OAM and Simatic_OAM_DATA environment
            // variables.
            Assert.Equal(Environment.GetEnvironmentVariable("Simatic_OAM"), CPUtilities.GetSimaticOAMPath());
            Assert.Equal(Environment.GetEnvironmentVariable("Simatic_OAM_DATA"), CPUtilities.GetSimaticOAMDataPath());

            Assert.Equal(IntelPnp, CPUtilities.GetPnpDeviceId(IntelUnit));
            // An unknown unit gives null here, while the description lookups below give an empty
            // string instead.
            Assert.Null(CPUtilities.GetPnpDeviceId("{NONE}"));
            Assert.StartsWith(@"PCI\VEN_8086&DEV_15B7", CPUtilities.GetDeviceHardwareIDs(IntelUnit)[0]);
            Assert.Null(CPUtilities.GetDeviceHardwareIDs("{NONE}"));
            // The lower-case hardware id still finds the adapter, so the match ignores case.
            string caption = CPUtilities.GetDeviceDescriptionsFromHardwareID(@"pci\ven_8086&dev_15b7");
            Assert.Contains("I219-LM", caption);
            Assert.Equal("", CPUtilities.GetDeviceDescriptionsFromHardwareID(@"PCI\VEN_FFFF"));
            // The description looked up by unit matches the one looked up by hardware id.
            Assert.Equal(caption, CPUtilities.GetDeviceDescriptionFromUnit(IntelUnit, ""));
            Assert.Equal("", CPUtilities.GetDeviceDescriptionFromUnit("{NONE}", ""));
        }
    }
}
