using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Siemens.Common.Localization;
using Siemens.Common.Trace;
using CommunicationSettings.CPUtils.SnapInWrapper;

namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Static helpers that classify communication devices, build the cached CP lists and query the
    /// registry and WMI for device data.
    /// </summary>
    public static class CPUtilities
    {
        /// <summary>
        /// Both lists are filled on the first lookup and then reused for the life of the process.
        /// </summary>
        private static List<string> m_BlackListedHWids;
        private static List<string> m_WhiteListedHWids;

        /// <summary>
        /// Maps a device ID string to its DeviceType. The match is exact and case-sensitive, and
        /// any ID not listed here gives DeviceType.UNKNOWN.
        /// </summary>
        public static DeviceType GetDeviceType(string deviceId)
        {
            switch (deviceId)
            {
                case "*SIE9030": return DeviceType.CP1613;
                case "*SIE9039": return DeviceType.CP1613A2;
                case "*SIE9070": return DeviceType.CP1623;
                case "*SIE9090": return DeviceType.CP1628;
                case "*SIE9035": return DeviceType.CP1612;
                case "*SIE903A": return DeviceType.CP1616;
                    
                case "*SIE9050": return DeviceType.CP1512;
                case "*SIE9060": return DeviceType.CP1515;
                case "*SIExxxx": return DeviceType.CP7515;
                case "MSTCP": return DeviceType.MSTCP;
                case "SNTIE": return DeviceType.SNTIE;
                    
                case "*SIE9040": return DeviceType.CP5613;
                case "*SIE9042": return DeviceType.CP5613A2;
                case "*SIE9043": return DeviceType.CP5614A2;
                case "*SIE9047": return DeviceType.CP5613A3;
                case "*SIE9048": return DeviceType.CP5614A3;
                case "*SIE9045": return DeviceType.CP5623;
                case "*SIE9046": return DeviceType.CP5624;
                case "*SIE9020": return DeviceType.CP5611_OR_5621;
                case "*SIE9022": return DeviceType.CP5612;
                case "*SIE9023": return DeviceType.CP5622;
                case "*SIEA020": return DeviceType.CP5511;
                case "*SIEA025": return DeviceType.CP5512;
                case "*SIEA028": return DeviceType.CP5711;
                    
                case "*SIEA010": return DeviceType.PCAdapter;
                case "*SIEA018": return DeviceType.PCAdapterUsbA2;
                case "*SIEA011": return DeviceType.TSAdapter;
                case "*SIEA013": return DeviceType.TSAdapterIE;
                case "*SIEA205": return DeviceType.USB;
                case "*SIEA080": return DeviceType.PcInternal;
                    
                default: return DeviceType.UNKNOWN;
            }
        }


        /// <summary>
        /// Only the types listed here are treated as Profibus. Every other type, including UNKNOWN,
        /// takes the Ethernet path in GetCPList and GetLogDeviceType.
        /// </summary>
        public static bool IsProfibus(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CP5613:
                case DeviceType.CP5613A2:
                case DeviceType.CP5614A2:
                case DeviceType.CP5613A3:
                case DeviceType.CP5614A3:
                case DeviceType.CP5623:
                case DeviceType.CP5624:
                case DeviceType.CP5611_OR_5621:
                case DeviceType.CP5612:
                case DeviceType.CP5622:
                case DeviceType.CP5511:
                case DeviceType.CP5512:
                case DeviceType.CP5711:
                case DeviceType.PCAdapter:
                case DeviceType.PCAdapterUsbA2:
                    return true;

                default:
                    return false;
            }
        }


        /// <summary>
        /// The registry flag is checked before the mode lists and overrides them. It only blocks
        /// support when the value reads exactly "YES". Any other value, or a missing one, leaves
        /// the decision to the mode lists.
        /// </summary>
        public static bool IsCPSupported(string deviceId, Mode mode)
        {
            DeviceType t = GetDeviceType(deviceId);
            object apcDeactivate = Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SINEC\DefDevices\DeviceID\" + deviceId,
                        "PT2ApcDeactivate", null);

            //configures a comm device that should not appear in PG/PC 
            if (apcDeactivate != null && apcDeactivate.ToString() == "YES")
            {
                return false;
            }

            // The two lists are not disjoint: PCAdapter is only in this one, while PCAdapterUsbA2
            // is only in the general list.
            List<DeviceType> accessPointSupportedDeviceTypes = new List<DeviceType>();
            accessPointSupportedDeviceTypes.Add(DeviceType.USB);
            accessPointSupportedDeviceTypes.Add(DeviceType.PcInternal);
            accessPointSupportedDeviceTypes.Add(DeviceType.PCAdapter);
            accessPointSupportedDeviceTypes.Add(DeviceType.TSAdapterIE);
            accessPointSupportedDeviceTypes.Add(DeviceType.TSAdapter);

            List<DeviceType> generalPurposeSupportedCPTypes = new List<DeviceType>();
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1623);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1628);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1613);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5613);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5613A2);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5614A2);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5613A3);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5614A3);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5623);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5624);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5611_OR_5621);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5612);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5622);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5511);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5512);
            generalPurposeSupportedCPTypes.Add(DeviceType.SNTIE);
            generalPurposeSupportedCPTypes.Add(DeviceType.MSTCP);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1612);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1616);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1512);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP1515);
            generalPurposeSupportedCPTypes.Add(DeviceType.CP5711);
            generalPurposeSupportedCPTypes.Add(DeviceType.PCAdapterUsbA2);

            // An unknown mode, or a type missing from the list for the requested mode, falls
            // through to false.
            switch (mode)
            {
                case Mode.GENERAL:
                    if (generalPurposeSupportedCPTypes.Contains(t))
                        return true;
                    break;

                case Mode.ACCESSPOINT:
                    if (accessPointSupportedDeviceTypes.Contains(t))
                        return true;
                    break;
                default:
                    break;

            }

            return false;
        }


        /// <summary>
        /// Built on the first read of CPList, then kept until UnloadCPList clears it.
        /// </summary>
        private static List<CP> m_cpList = null;

        public static List<CP> CPList
        {
            get
            {
                if (m_cpList == null)
                    m_cpList = GetCPList(Mode.GENERAL);
                return m_cpList;
            }
        }

        /// <summary>
        /// Built on the first read of AccessPointsCPList. UnloadCPList does not reset this field,
        /// so it keeps its first result.
        /// </summary>
        private static List<CP> m_accessPointsCpList = null;

        public static List<CP> AccessPointsCPList
        {
            get
            {
                if (m_accessPointsCpList == null)
                    m_accessPointsCpList = GetCPList(Mode.ACCESSPOINT);
                return m_accessPointsCpList;
            }
        }

        /// <summary>
        /// Only the general list is reset. The next read of CPList queries the log devices again.
        /// </summary>
        public static void UnloadCPList()
        {
            m_cpList = null;
        }


        /// <summary>
        /// The panel is reported as running when the named global mutex cannot be taken at once, or
        /// when the last Win32 error is 183 (ERROR_ALREADY_EXISTS), which means another process
        /// created it first.
        /// </summary>
        public static bool CheckPGPCPanelRunning()
        {
            Mutex mut = new Mutex(false, "Global\\S7EPATDX_MUTEX");
            if (!mut.WaitOne(0, false) || Marshal.GetLastWin32Error() == 183)
            {
                return true;
            }
            // The mutex was only taken to probe it, so it is released straight away.
            mut.ReleaseMutex();

            return false;
        }


        /// <summary>
        /// Both Ethernet types map to "Ethernet". GetCPList relies on this exact string to number
        /// Ethernet units. Any type not in the table gives "UNKNOWN".
        /// </summary>
        public static string GetUnitName(DeviceType deviceType)
        {
            Dictionary<DeviceType, string> deviceNames = new Dictionary<DeviceType, string>
            {
                { DeviceType.MSTCP, "Ethernet" },
                { DeviceType.SNTIE, "Ethernet" },
                { DeviceType.CP1612, "CP1612" },
                { DeviceType.CP1616, "CP1616" },
                { DeviceType.CP1613, "CP1613" },
                { DeviceType.CP1613A2, "CP1613A2" },
                { DeviceType.CP1623, "CP1623" },
                { DeviceType.CP1628, "CP1628" },
                { DeviceType.CP5611_OR_5621, "CP5611" },
                { DeviceType.CP5612, "CP5612" },
                { DeviceType.CP5622, "CP5622" },
                { DeviceType.CP5711, "CP5711" },
                { DeviceType.CP5613, "CP5613_5614" },
                { DeviceType.CP5613A2, "CP5613A2" },
                { DeviceType.CP5614A2, "CP5614A2" },
                { DeviceType.CP5613A3, "CP5613A3" },
                { DeviceType.CP5614A3, "CP5614A3" },
                { DeviceType.CP5623, "CP5623" },
                { DeviceType.CP5624, "CP5624" },
                { DeviceType.PcInternal, "Softbus" },
                { DeviceType.CP1512, "CP1512" },
                { DeviceType.CP1515, "CP1515" },
                { DeviceType.CP5511, "CP5511" },
                { DeviceType.CP5512, "CP5512" },
                { DeviceType.PCAdapter, "PCAdapter" },
                { DeviceType.TSAdapterIE, "TSAdapterIE" },
                { DeviceType.TSAdapter, "TSAdapter" },
                { DeviceType.USB, "USB" },
                { DeviceType.PCAdapterUsbA2, "PC Adapter USB A2" },
            };

            if (deviceNames.ContainsKey(deviceType) == true)
            {
                return deviceNames[deviceType];
            }

            return "UNKNOWN";
        }


        /// <summary>
        /// The Alias value is preferred over CP_TYPE. If the device key has neither value, an empty
        /// string is returned.
        /// </summary>
        public static string ReadDevice(string deviceId)
        {
            object ret = null;

            ret = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\SINEC\DefDevices\DeviceID\" + deviceId,
                "Alias", null);

            if (ret == null)
            {
                ret = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\SIEMENS\SINEC\DefDevices\DeviceID\" + deviceId,
                                        "CP_TYPE", null);
            }

            if (ret != null)
            {
                return ret.ToString();
            }

            return "";
        }


        /// <summary>
        /// Groups logical devices into one CP per driver unit. The first logical device seen for a
        /// unit creates the CP, and later ones are attached to that CP.
        /// </summary>
        private static List<CP> GetCPList(Mode mode= Mode.GENERAL)
        {
            List<CP> cpList = new List<CP>();
            List<string> logDeviceList = new List<string>();
            List<string> adapterList = new List<string>();

            // If the log devices cannot be read, the exception is dropped and an empty CP list is
            // returned.
            try
            {
                logDeviceList = EpaApiManager.GetLogDevices();
            }
            catch (Exception)
            { }

            // Ethernet units get consecutive numbers in the order they are met, starting at 1,
            // rather than taking the board number from the name.
            int currentEthernetDeviceIndex = 1;

            List<string> logDeviceTCPList = new List<string>();
            List<string> logDeviceRestList = new List<string>();
            // Non-deletable logical devices are placed first, so they create the CP and set its
            // display name before any deletable ones. Order is kept within each group.
            foreach (string logDevice in logDeviceList)
            {
                if (IsLogDeviceDeletable(logDevice))
                {
                    logDeviceRestList.Add(logDevice);
                }
                else
                {
                    logDeviceTCPList.Add(logDevice);
                }
            }
            logDeviceTCPList.AddRange(logDeviceRestList);

            foreach (string logDevice in logDeviceTCPList)
            {
                int status;
                string deviceType = EpaApiManager.GetLogDeviceValue(logDevice, "DeviceId", out status);
                DeviceType devicetype = GetDeviceType(deviceType);


                if (IsCPSupported(deviceType, mode))
                {
                    string driverUnit = EpaApiManager.GetLogDeviceValue(logDevice, "Unit", out status);

                    // The unit already has a CP, so this logical device is attached to it instead
                    // of creating a new one.
                    if (adapterList.Contains(driverUnit))
                    {
                        //check multiple log.devices to be sure there can be CP with _2 logical unit
                        foreach (CP cp in cpList)
                        {
                            if (cp.Adapter == driverUnit)
                            {
                                // The index is one more than the number of logical devices of the
                                // same type already on the CP. For example, if a CP already holds
                                // two TcpIp devices, a third one gets index 3.
                                int index = 1;
                                LogDeviceType logDeviceType = GetLogDeviceType(devicetype, logDevice);
                                foreach (LogDevice ld in cp.LogDevices)
                                {
                                    if (ld.Type == logDeviceType)
                                        index += 1;
                                }

                                if (IsProfibus(devicetype))
                                {
                                    LogDevicePB diagLD = new LogDevicePB(logDevice, cp, index);
                                    cp.LogDevices.Add(diagLD);
                                    // Copy log devices are attached to the CP but never become its
                                    // main Profibus device.
                                    if (diagLD.Type == LogDeviceType.Profibus && !diagLD.IsCopyLogDevice)
                                        ((CPPB)cp).ProfibusLogDevice = diagLD;
                                }
                                else
                                {
                                    LogDeviceIE theLogDevice = new LogDeviceIE(logDevice, cp, index);
                                    cp.LogDevices.Add(theLogDevice);
                                    // RFC1006 and TCP/IP both fill the TcpLogDevice slot. If a
                                    // unit has both, the one seen last wins.
                                    if (theLogDevice.Type == LogDeviceType.TcpIp ||
                                        theLogDevice.Type == LogDeviceType.Rfc1006)
                                        ((CPIE)cp).TcpLogDevice = theLogDevice;

                                    if (theLogDevice.Type == LogDeviceType.Iso)
                                        ((CPIE)cp).IsoLogDevice = theLogDevice;
                                }
                                break; // there should only be one CP per adaperID
                            }
                        }
                    }
                    else
                    {
                        adapterList.Add(driverUnit);
                        string displayName = GetUnitName(devicetype);
                        // For Ethernet the display name is taken from the logical device name. The
                        // "->" form is tried first, then ".ISO.", then ".TCPIP." (compared
                        // case-insensitively).
                        if (deviceType == "MSTCP" || deviceType == "SNTIE")
                        {
                            if (logDevice.Contains("->"))
                            {
                                // The +3 skips the "->" and the single character after it. For
                                // example, "X-> Siemens CP1616" becomes "Siemens CP1616" and then
                                // "CP1616".
                                displayName = logDevice.Substring(logDevice.IndexOf("->") + 3);
                                displayName = displayName.Replace("Siemens ", "");
                            }
                            else if (logDevice.Contains(".ISO."))
                            {
                                displayName = logDevice.Substring(0, logDevice.IndexOf(".ISO."));
                            }
                            else if (logDevice.ToUpperInvariant().Contains(".TCPIP."))
                            {
                                displayName = logDevice.Substring(0, logDevice.ToUpperInvariant().IndexOf(".TCPIP."));
                            }

                            // a manually registered MSTCP device needs its device ID and type derived from the display name

                            if (displayName.Contains("CP1612"))
                            {
                                deviceType = "*SIE9035";
                            }
                            else if (displayName.Contains("CP1512"))
                            {
                                deviceType = "*SIE9050";
                            }
                            else if (displayName.Contains("CP1515"))
                            {
                                deviceType = "*SIE9060";
                            }
                            else if (displayName.Contains("CP1616"))
                            {
                                deviceType = "*SIE903A";
                            }
                            else
                            {
                                deviceType = "SNTIE";
                            }

                            // The type is worked out again, so the unit name and the Profibus
                            // decision below use the derived ID.
                            devicetype = GetDeviceType(deviceType);
                        }


                        // Always derived from the final devicetype, so an Ethernet display name
                        // that matched a CP gets that CP's unit name.
                        string driverDefaultUnitName = GetUnitName(devicetype);

                        if (IsProfibus(devicetype))
                        {
                            int boardNumber = GetBoardNumberFromLogDeviceName(logDevice);
                            // For example, board number 2 on a CP5622 gives "CP5622<2>".
                            driverDefaultUnitName = driverDefaultUnitName + "<" + boardNumber + ">";

                            CPPB cp = new CPPB(driverDefaultUnitName, boardNumber, deviceType, displayName, driverUnit);
                            cpList.Add(cp);

                            LogDevicePB diagLD = new LogDevicePB(logDevice, cpList[cpList.Count - 1], 1);
                            cpList[cpList.Count - 1].LogDevices.Add(diagLD);

                            if (diagLD.Type == LogDeviceType.Profibus && !diagLD.IsCopyLogDevice)
                                cp.ProfibusLogDevice = diagLD;
                        }
                        else
                        {
                            int boardNumber = GetBoardNumberFromLogDeviceName(logDevice);

                            // Only types whose unit name is "Ethernet" (MSTCP and SNTIE) use the
                            // running counter. For example, the second such unit becomes
                            // "Ethernet<2>".
                            if (driverDefaultUnitName == "Ethernet")
                            {
                                driverDefaultUnitName = driverDefaultUnitName + "<" + currentEthernetDeviceIndex + ">";
                                currentEthernetDeviceIndex++;
                            }
                            else
                            {
                                driverDefaultUnitName = driverDefaultUnitName + "<" + boardNumber + ">";
                            }

                            CPIE cp = new CPIE(driverDefaultUnitName, boardNumber, deviceType, displayName, driverUnit);
                            cpList.Add(cp);

                            LogDeviceIE theLogDevice = new LogDeviceIE(logDevice, cpList[cpList.Count - 1], 1);
                            cpList[cpList.Count - 1].LogDevices.Add(theLogDevice);

                            if (theLogDevice.Type == LogDeviceType.TcpIp || theLogDevice.Type == LogDeviceType.Rfc1006)
                                cp.TcpLogDevice = theLogDevice;

                            if (theLogDevice.Type == LogDeviceType.Iso)
                                cp.IsoLogDevice = theLogDevice;
                        }
                    }
                }
            }

            return cpList;
        }

        /// <summary>
        /// Takes the version from the first s732.dll found while walking PATH in order. Sets error
        /// to -1 and returns null if no entry contains the file.
        /// </summary>
        public static string GetS7DllVersion(out int error)
        {
            error = 0;

            string env = Environment.GetEnvironmentVariable("PATH");
            foreach (string location in env.Split(';'))
            {
                string ret = Path.Combine(location, "s732.dll");
                if (File.Exists(ret))
                {
                    System.Diagnostics.FileVersionInfo dInf = FileVersionInfo.GetVersionInfo(ret);
                    string version = dInf.FileVersion;

                    return version;
                }
            }

            error = -1;
            return null;
        }

        /// <summary>
        /// Returns false when the lookup fails (non-zero status). "YES" and "TRUE" are accepted in
        /// any case.
        /// </summary>
        public static bool IsLogDeviceDeletable(string logdeviceName)
        {
            bool deletable = false;

            int status;
            string enableDelete = EpaApiManager.GetLogDeviceNdiValue(logdeviceName, "enable_delete", out status);
            if (status == 0)
            {
                if (enableDelete.ToUpperInvariant() == "YES"
                    || enableDelete.ToUpperInvariant() == "TRUE")
                {
                    deletable = true;
                }
            }

            return deletable;
        }

        private static void CollectLogDevicesAndCPs(List<string> logDeviceList, List<CP> cpList, List<string> adapterList, List<string> skippedLogDevicesList, ref int ethernetDeviceIndex, Mode mode)
        {
            skippedLogDevicesList.Clear();
        }

        /// <summary>
        /// Defaults to 1. From "&lt;Board " only one character is read, so "&lt;Board 12&gt;" gives
        /// 1. A name ending in ".1" keeps the default, and a name like "x.3" gives 3. A last
        /// segment that is not a number keeps the default.
        /// </summary>
        public static int GetBoardNumberFromLogDeviceName(string logDevice)
        {
            int boardNo = 1;

            if (logDevice.Contains("<Board "))
            {
                // If the character after "<Board " is not a digit, TryParse sets boardNo to 0, not
                // 1.
                int.TryParse(logDevice.Split(new string[] { "<Board " }, StringSplitOptions.None)[1].Substring(0, 1), out boardNo);
            }
            else if (!logDevice.EndsWith(".1"))
            {
                string[] parts = logDevice.Split(new char[] { '.' });
                int result;
                if (int.TryParse(parts[parts.Count() - 1], out result))
                    boardNo = result;
            }

            return boardNo;
        }

        /// <summary>
        /// Only the types listed here count as restartable. Any other type, including Profibus ones
        /// such as CP5611_OR_5621, returns false.
        /// </summary>
        public static bool IsRestartable(DeviceType deviceType)
        {
            List<DeviceType> restartable = new List<DeviceType>();
            restartable.Add(DeviceType.CP1613);
            restartable.Add(DeviceType.CP1613A2);
            restartable.Add(DeviceType.CP1623);
            restartable.Add(DeviceType.CP1628);
            restartable.Add(DeviceType.CP5613);
            restartable.Add(DeviceType.CP5613A2);
            restartable.Add(DeviceType.CP5614A2);
            restartable.Add(DeviceType.CP5623);
            restartable.Add(DeviceType.CP5624);
            // 2nd generation CP5613s
            restartable.Add(DeviceType.CP5613A3);
            restartable.Add(DeviceType.CP5614A3);

            return restartable.Contains(deviceType);
        }



        /// <summary>
        /// Falls back to the logical device name itself when the DefLogDevice value cannot be read.
        /// </summary>
        public static LogDeviceType GetLogDeviceType(DeviceType deviceType, string logDeviceName)
        {
            int status;
            string logDevice = EpaApiManager.GetLogDeviceNdiValue(logDeviceName, "DefLogDevice", out status);
            if (status != 0)
                logDevice = logDeviceName;

            if (IsProfibus(deviceType))
            {
                // Brackets are turned into dots so that "(PROFIBUS)" and ".PROFIBUS" match the
                // same way. Order matters: FWL_FAST_LOAD must be tested before FWL, because any
                // name containing the first also contains the second.
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".PROFIBUS"))
                {
                    return LogDeviceType.Profibus;
                }
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".FWL_FAST_LOAD"))
                {
                    return LogDeviceType.FwlFastLoad;
                }
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".FWL"))
                {
                    return LogDeviceType.Fwl;
                }
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".AUTO"))
                {
                    return LogDeviceType.Auto;
                }
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".MPI"))
                {
                    return LogDeviceType.Mpi;
                }
                if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".PPI"))
                {
                    return LogDeviceType.Ppi;
                }

                return LogDeviceType.Unknown;
            }
            else
            {
                // The two branches match different name forms: on non-AMD64 systems they use the
                // spaced "TCP/IP" style, and on AMD64 the dotted "TCPIP" style.
                if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") != "AMD64")
                {
                    // TCP/IP(AUTO) is tested before TCP/IP, and TS ADAPTER IE before TS ADAPTER.
                    // Each longer pattern contains the shorter one, so reversing the order would
                    // hide it.
                    if (logDevice.ToUpperInvariant().Contains("TCP/IP(AUTO)"))
                    {
                        return LogDeviceType.TcpIpAuto;
                    }
                    if (logDevice.ToUpperInvariant().Contains("TCP/IP"))
                    {
                        return LogDeviceType.TcpIp;
                    }
                    if (logDevice.ToUpperInvariant().Contains("ISO IND. ETHERNET"))
                    {
                        return LogDeviceType.Iso;
                    }
                    if (logDevice.ToUpperInvariant().Contains("CP-ISO"))
                    {
                        return LogDeviceType.Iso;
                    }
                    if (logDevice.ToUpperInvariant().Contains("RFC1006"))
                    {
                        return LogDeviceType.Rfc1006;
                    }

                    // This plain "ISO" check comes after RFC1006 and the specific ISO forms, so
                    // only names that match none of those end up here.
                    if (logDevice.ToUpperInvariant().Contains("ISO"))
                    {
                        return LogDeviceType.Iso;
                    }
                    if (logDevice.ToUpperInvariant().Contains("TS ADAPTER IE"))
                    {
                        return LogDeviceType.TSadapterIE;
                    }
                    if (logDevice.ToUpperInvariant().Contains("TS ADAPTER"))
                    {
                        return LogDeviceType.TSadapter;
                    }
                    return LogDeviceType.Unknown;
                }
                else
                {
                    // ".TCPIP.AUTO" relies on the bracket-to-dot replacement, so "TCPIP(AUTO)"
                    // also matches. It must stay ahead of ".TCPIP".
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".TCPIP.AUTO"))
                    {
                        return LogDeviceType.TcpIpAuto;
                    }
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".TCPIP"))
                    {
                        return LogDeviceType.TcpIp;
                    }
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".ISO"))
                    {
                        return LogDeviceType.Iso;
                    }
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".RFC1006"))
                    {
                        return LogDeviceType.Rfc1006;
                    }
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains("TS ADAPTER IE"))
                    {
                        return LogDeviceType.TSadapterIE;
                    }
                    if (logDevice.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains("TS ADAPTER"))
                    {
                        return LogDeviceType.TSadapter;
                    }
                    return LogDeviceType.Unknown;
                }
            }
        }



        /// <summary>
        /// The check is case-insensitive, and a stored ID matches when it begins with HwId. This
        /// means a shorter HwId matches every listed ID that starts with it.
        /// </summary>
        public static bool isInBlackListedHWIds(string HwId)
        {
            if (m_BlackListedHWids == null)
            {
                List<string> descriptions = GetBlackListDevices();
                m_BlackListedHWids = GetDeviceHardwareIDfromDescriptions(descriptions);
            }

            foreach (string id in m_BlackListedHWids)
            {
                if (id.ToLowerInvariant().StartsWith(HwId.ToLowerInvariant()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same lazy caching and prefix rule as the blacklist check, but with the
        /// white-list descriptions.
        /// </summary>
        public static bool isInWhiteListedHWIds(string HwId)
        {
            if (m_WhiteListedHWids == null)
            {
                List<string> descriptions = GetWhiteListDevices();
                m_WhiteListedHWids = GetDeviceHardwareIDfromDescriptions(descriptions);
            }

            foreach (string id in m_WhiteListedHWids)
            {
                if (id.ToLowerInvariant().StartsWith(HwId.ToLowerInvariant()))
                    return true;
            }

            return false;
        }

        #region copied from epacpjt


        /// <summary>
        /// Only the first HardwareID entry of each matching WMI device is collected. Descriptions
        /// must match exactly, including case.
        /// </summary>
        public static List<string> GetDeviceHardwareIDfromDescriptions(List<string> descriptions)
        {

            //Get Adapter List
            ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("select * from Win32_PnPEntity");

            List<string> foundHardwareIDs = new List<string>();
            foreach (ManagementObject queryObj in searcher.Get())
            {
                string description = queryObj.Properties["Description"].Value as string;

                if ((description != null) && (descriptions.IndexOf(description.ToString()) != -1))
                {
                    foundHardwareIDs.Add((queryObj.Properties["HardwareID"].Value as string[])[0]);
                }

            }

            return foundHardwareIDs;
        }

        /// <summary>
        /// Returns the Caption of the first PnP entity whose first HardwareID starts with
        /// hardwareID, ignoring case. Returns an empty string if none matches.
        /// </summary>
        public static string GetDeviceDescriptionsFromHardwareID(string hardwareID)
        {



            //Get Adapter List
            ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("select * from Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                string[] array = (queryObj.Properties["HardwareID"].Value as string[]);

                string value = string.Empty;
                if (array != null)
                {
                    value = array[0];
                }

                if ((value != null) && (value.ToString().ToLowerInvariant().StartsWith(hardwareID.ToLowerInvariant())))
                {
                    return queryObj.Properties["Caption"].Value as string;
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Finds the network-class registry entry whose NetCfgInstanceId equals unitID, then
        /// returns the Caption of the WMI PnP entity whose PNPDeviceID equals that entry's
        /// DeviceInstanceID.
        /// </summary>
        public static string GetDeviceDescriptionFromUnit(string unitID, string hardwareID)
        {
            Logger.Log("GetDeviceDescriptionFromUnit: args unit: {0}, hwid: {1}", unitID, hardwareID);

            string regKeyLocation = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\";
            Logger.Log("GetDeviceDescriptionFromUnit: trying to open reg Location {0}", regKeyLocation);
            RegistryKey keyRoot = Registry.LocalMachine.OpenSubKey(regKeyLocation, false);
            Logger.Log("GetDeviceDescriptionFromUnit: key opened.");

            string[] subKeys = keyRoot.GetSubKeyNames();

            //Get Adapter List
            Logger.Log("GetDeviceDescriptionFromUnit: Will search Wmi");
            ManagementObjectSearcher searcherWMI =
                    new ManagementObjectSearcher("select * from Win32_PnPEntity");

            Logger.Log("GetDeviceDescriptionFromUnit: wmi object created");
            foreach (string subKey in subKeys)
            {
                // A subkey that cannot be opened or read is logged and skipped, so one bad entry
                // does not stop the search.
                try
                {
                    Logger.Log("GetDeviceDescriptionFromUnit: trying to access Reg subkey: {0}", subKey);
                    RegistryKey key = keyRoot.OpenSubKey(subKey, false);
                    Logger.Log("GetDeviceDescriptionFromUnit: succeed acess");
                    string netCfgInstanceId = key.GetValue("NetCfgInstanceId") as string;
                    if (unitID == netCfgInstanceId)
                    {
                        Logger.Log("GetDeviceDescriptionFromUnit: unit is matched with netcfg");
                        string deviceInstanceID = key.GetValue("DeviceInstanceID") as string;
                        Logger.Log("GetDeviceDescriptionFromUnit: device inst id from system registry :{0}", deviceInstanceID);

                        foreach (ManagementObject queryObjWMI in searcherWMI.Get())
                        {
                            if ((queryObjWMI.Properties["PNPDeviceID"] != null) && (queryObjWMI.Properties["PNPDeviceID"].Value != null))
                            {
                                Logger.Log("GetDeviceDescriptionFromUnit: pnpdevice ID: {0}", queryObjWMI.Properties["PNPDeviceID"].Value as string);
                                if (deviceInstanceID == queryObjWMI.Properties["PNPDeviceID"].Value as string)
                                {
                                    Logger.Log("GetDeviceDescriptionFromUnit-> wmi matched -> return : {0}", queryObjWMI.Properties["Caption"].Value as string);
                                    return queryObjWMI.Properties["Caption"].Value as string;
                                }
                                else
                                {
                                    Logger.Log("GetDeviceDescriptionFromUnit-> wmi not matched in this iteration");
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Logger.Log("GetDeviceDescriptionFromUnit-> Not accessable: Skipping subkey: {0})", subKey);
                    continue;
                }
            }

            Logger.Log("GetDeviceDescriptionFromUnit: not matched. return emtpy string");
            return string.Empty;

        }

        // Facility to provide black/white-listing from golden registry value.
        public static List<string> GetBlackListDevices()
        {
            Logger.Log(">GetBlackListDevices");

            List<string> devNames = new List<string>();

            // On AMD64 the names come through the EPA API; otherwise they are read as the value
            // names of the NotSupported key. A failed API call returns the list as the call left
            // it.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                uint res = EpaApiManager.PGSP_BoardGetValueCollection("NotSupported", "MSTCP", out devNames);
                if (res == 0)
                {
                    Logger.Log("<GetBlackListDevices ok, found: {0}", devNames.Count);
                }
                else
                {
                    Logger.Log("<GetBlackListDevices failed");
                }
            }
            else
            {
                devNames = new List<string>(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\SINEC\DefDevices\DeviceID\MSTCP\NotSupported").GetValueNames());
                Logger.Log("<GetBlackListDevices ok, found: {0}", devNames.Count);
            }

            return devNames;
        }

        // Facility to provide black/white-listing from golden registry value.
        public static List<string> GetWhiteListDevices()
        {
            Logger.Log(">GetWhiteListDevices");

            //Adapter names collection that is of "basesupported" type
            List<string> devNames = new List<string>();

            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                uint res = EpaApiManager.PGSP_BoardGetValueCollection("BaseSupported", "MSTCP", out devNames);
                if (res == 0)
                {
                    Logger.Log("<GetWhiteListDevices ok, found: {0}", devNames.Count);
                }
                else
                {
                    Logger.Log("<GetWhiteListDevices failed");
                }
            }
            else
            {
                // On non-AMD64 systems the white list is the subset of NotSupported values whose
                // data is exactly "BaseServices".
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\SINEC\DefDevices\DeviceID\MSTCP\NotSupported");
                string[] fwValues = rk.GetValueNames();

                foreach (string fwValue in fwValues)
                {
                    if (rk.GetValue(fwValue).ToString() == "BaseServices")
                    {
                        devNames.Add(fwValue);
                    }
                }
                Logger.Log("<GetWhiteListDevices ok, found: {0}", devNames.Count);
            }


            return devNames;
        }
        #endregion

        /// <summary>
        /// Returns the PNPDeviceID of the network adapter whose GUID equals guid, or null if none
        /// matches.
        /// </summary>
        public static string GetPnpDeviceId(string guid)
        {
            //Get Adapter List
            ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                object pnpDeviceId = queryObj.Properties["GUID"].Value;

                if (pnpDeviceId != null && (pnpDeviceId.ToString() == guid && queryObj.Properties["PNPDeviceID"].Value != null))
                {
                    return queryObj.Properties["PNPDeviceID"].Value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Two steps: the GUID is resolved to a PNPDeviceID through Win32_NetworkAdapter, then all
        /// hardware IDs of the matching Win32_PnPEntity are returned. Returns null if either step
        /// finds nothing.
        /// </summary>
        public static List<string> GetDeviceHardwareIDs(string guid)
        {
            //Get Adapter List
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            string pnpDeviceID = null; ;
            foreach (ManagementObject queryObj in searcher.Get())
            {
                object pnpDeviceId = queryObj.Properties["GUID"].Value;

                if (pnpDeviceId != null && (pnpDeviceId.ToString() == guid && queryObj.Properties["PNPDeviceID"].Value != null))
                {
                    pnpDeviceID = queryObj.Properties["PNPDeviceID"].Value.ToString();
                    break;
                }
            }

            if (null == pnpDeviceID)
            {
                Logger.LogError("GetDeviceHardwareIDs: Device with guid " + guid + " not found");
                return null;
            }

            //Get adapter using pnpDeviceId =>
            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("select * from Win32_PnPEntity");
            foreach (ManagementObject queryObj in searcher2.Get())
            {
                if (queryObj.Properties["PNPDeviceID"].Value.ToString() == pnpDeviceID)
                {
                    object hardwareIdsRet = queryObj["HardwareID"];
                    // A matching entity without hardware IDs ends the search, and the method
                    // returns null.
                    if (null == hardwareIdsRet)
                    {
                        break;
                    }
                    List<string> hardwareIds = new List<string>();
                    foreach (string hardwareId in (hardwareIdsRet as System.Array))
                    {
                        hardwareIds.Add(hardwareId);
                    }
                    return hardwareIds;

                }
            }

            Logger.LogError("GetDeviceHardwareIDs: Device with guid " + guid + " and pnpDeviceId " + pnpDeviceID + " did not yield a PNP device");
            return null;
        }


        /// <summary>
        /// On AMD64 the path comes from the S7DOS64 registry value; otherwise it comes from the
        /// Simatic_OAM environment variable.
        /// </summary>
        public static string GetSimaticOAMPath()
        {
            Logger.Log(">path of Simatic_OAM");

            string oamPath;

            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                RegistryKey simKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Shared Tools\S7DOS64");
                oamPath = (string)simKey.GetValue("Simatic_Oam");
            }
            else
            {
                oamPath = Environment.GetEnvironmentVariable("Simatic_OAM");
            }

            Logger.Log("path of Simatic_OAM {0}", oamPath);

            return oamPath;

        }


        /// <summary>
        /// Uses the same source rule as GetSimaticOAMPath, but reads the data-path value and
        /// variable instead.
        /// </summary>
        public static string GetSimaticOAMDataPath()
        {
            Logger.Log(">path of Simatic_OAM_Data");

            string oamDataPath;

            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                RegistryKey simKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Shared Tools\S7DOS64");
                oamDataPath = (string)simKey.GetValue("Simatic_Oam_Data");
            }
            else
            {
                oamDataPath = Environment.GetEnvironmentVariable("Simatic_OAM_DATA");
            }

            Logger.Log("path of Simatic_OAM_DATA {0}", oamDataPath);

            return oamDataPath;

        }
    }
}
