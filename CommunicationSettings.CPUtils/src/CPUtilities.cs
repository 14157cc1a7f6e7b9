/*
 * Finds communication processor boards and their logical devices, maps device-id strings to device
 * types and unit names, and answers support, Profibus and restart questions about those types.
 * GetCPList is the main path: it gets the logical device names from EpaApiManager, filters them
 * through IsCPSupported, groups them by adapter into CP objects and classifies each one with
 * GetLogDeviceType. CPList and AccessPointsCPList cache the results in static lists on first read,
 * and the black and white hardware-id lists are likewise cached on first lookup. Other helpers
 * read registry values, PATH and environment variables, and query WMI to translate between adapter
 * GUIDs, PnP device ids, hardware ids and descriptions. Several of them branch on
 * PROCESSOR_ARCHITECTURE, choosing a different data source or set of name patterns for AMD64.
 */
using Microsoft.Win32;
using Siemens.Common;
using Siemens.Common.Trace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;

namespace CommunicationSettings.CPUtils
{
    public static class CPUtilities
    {
        #region members

        /// <summary>
        /// Cache of the first hardware ids of PnP devices whose description is on the black list.
        /// It is built by the first isInBlackListedHWIds call and never rebuilt after that.
        /// </summary>
        static List<string> m_BlackListedHWids;
        /// <summary>
        /// Cache of the first hardware ids of PnP devices whose description is on the white list.
        /// It is filled lazily by isInWhiteListedHWIds and kept for the life of the process.
        /// </summary>
        static List<string> m_WhiteListedHWids;
        /// <summary>
        /// Boards built with Mode.GENERAL. It is null until CPList is first read and becomes null
        /// again after UnloadCPList.
        /// </summary>
        static List<CP> m_cpList;
        /// <summary>
        /// Boards built with Mode.ACCESSPOINT. It is filled on the first read of AccessPointsCPList
        /// and nothing here resets it.
        /// </summary>
        static List<CP> m_accessPointsCpList;

        #endregion members

        #region methods

        /// <summary>
        /// Determine the DeviceType of a given string in Hex format.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns>the enum</returns>
        public static DeviceType GetDeviceType(string deviceId)
        {
            // The match is exact and case-sensitive, so "*sie9030" or an id without the leading
            // asterisk falls through to UNKNOWN. A null deviceId also reaches the default branch.
            switch (deviceId)
            {
                case "*SIE9030":
                    return DeviceType.CP1613;
                case "*SIE9039":
                    return DeviceType.CP1613A2;
                case "*SIE9070":
                    return DeviceType.CP1623;
                case "*SIE9090":
                    return DeviceType.CP1628;
                case "*SIE9035":
                    return DeviceType.CP1612;
                case "*SIE903A":
                    return DeviceType.CP1616;
                case "*SIE9050":            
                    return DeviceType.CP1512;
                case "*SIE9060":
                    return DeviceType.CP1515;
                case "*SIExxxx":
                    return DeviceType.CP7515;
                case "MSTCP":
                    return DeviceType.MSTCP;
                case "SNTIE":
                    return DeviceType.SNTIE;
                case "*SIE9040":
                    return DeviceType.CP5613;
                case "*SIE9042":
                    return DeviceType.CP5613A2;
                case "*SIE9043":
                    return DeviceType.CP5614A2;
                case "*SIE9047":
                    return DeviceType.CP5613A3;
                case "*SIE9048":
                    return DeviceType.CP5614A3;
                case "*SIE9045":
                    return DeviceType.CP5623;
                case "*SIE9046":
                    return DeviceType.CP5624;
                case "*SIE9020":
                    return DeviceType.CP5611_OR_5621;
                case "*SIE9022":
                    return DeviceType.CP5612;
                case "*SIE9023":
                    return DeviceType.CP5622;
                case "*SIEA020":
                    return DeviceType.CP5511;
                case "*SIEA025":
                    return DeviceType.CP5512;
                case "*SIEA028":
                    return DeviceType.CP5711;
                case "*SIEA010":
                    return DeviceType.PCAdapter;
                case "*SIEA018":
                    return DeviceType.PCAdapterUsbA2;
                case "*SIEA011":
                    return DeviceType.TSAdapter;
                case "*SIEA013":
                    return DeviceType.TSAdapterIE;
                case "*SIEA205":
                    return DeviceType.USB;
                case "*SIEA080":
                    return DeviceType.PcInternal;
                default:
                    return DeviceType.UNKNOWN;
            }
        }

        /// <summary>
        /// Check, whether a given DeviceType is a Profibus device or not.
        /// </summary>
        /// <param name="deviceType">The DeviceType.</param>
        /// <returns>Profibus or Ethernet?</returns>
        public static bool IsProfibus(DeviceType deviceType)
        {
            // Only the cases listed before the first return give true. TSAdapter, USB, UNKNOWN and
            // every other type, including all Ethernet boards, fall to false.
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
                case DeviceType.TSAdapter:
                case DeviceType.USB:
                case DeviceType.UNKNOWN:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Despite the list names, the method returns true only when the device type is in the list
        /// for the given mode, and GetCPList keeps just those devices. Example: CP1623 in GENERAL
        /// mode is true, while the same board in ACCESSPOINT mode is false.
        /// </summary>
        public static bool IsCPSupported(string deviceId, Mode mode)
        {
            DeviceType deviceType = GetDeviceType(deviceId);
            // A per-device registry value can switch a device off for every mode.
            // Registry.GetValue yields null when the key or value is absent, so in that case the
            // check is skipped.
            object PT2ApcDeactivate = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Siemens\\SINEC\\DefDevices\\DeviceID\\" + deviceId, "PT2ApcDeactivate", null);
            // The comparison is case-sensitive, so only the exact text "YES" disables the device.
            // "yes" or "Yes" leave it enabled.
            if (PT2ApcDeactivate != null && PT2ApcDeactivate.ToString() == "YES")
            {
                return false;
            }
            List<DeviceType> UnsupportedIfAccessPoint =
            new List<DeviceType> { DeviceType.USB, DeviceType.PcInternal, DeviceType.PCAdapter, DeviceType.TSAdapterIE, DeviceType.TSAdapter };
            List<DeviceType> UnsupportedInApcCommon = new List<DeviceType> { DeviceType.CP1623, DeviceType.CP1628, DeviceType.CP1613, DeviceType.CP5613, DeviceType.CP5613A2, DeviceType.CP5614A2, DeviceType.CP5613A3, DeviceType.CP5614A3, DeviceType.CP5623, DeviceType.CP5624, DeviceType.CP5611_OR_5621, DeviceType.CP5612, DeviceType.CP5622, DeviceType.CP5511, DeviceType.CP5512, DeviceType.SNTIE, DeviceType.MSTCP, DeviceType.CP1612, DeviceType.CP1616, DeviceType.CP1512, DeviceType.CP1515, DeviceType.CP5711, DeviceType.PCAdapterUsbA2 };

            // Any mode other than GENERAL or ACCESSPOINT matches no case and ends at the final
            // false.
            switch (mode)
            {
                case Mode.GENERAL:
                    if (UnsupportedInApcCommon.Contains(deviceType))
                    {
                        return true;
                    }
                    break;
                case Mode.ACCESSPOINT:
                    if (UnsupportedIfAccessPoint.Contains(deviceType))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Built on first read from GetCPList(Mode.GENERAL), which calls the EPA API and the
        /// registry for every logical device. Later reads return the same list object until
        /// UnloadCPList clears it.
        /// </summary>
        public static List<CP> CPList
        {
            get
            {
                if (m_cpList == null)
                {
                    m_cpList = GetCPList(Mode.GENERAL);
                }
                return m_cpList;
            }
        }

        /// <summary>
        /// Same lazy pattern as CPList but with Mode.ACCESSPOINT, so it keeps a different set of
        /// device types.
        /// </summary>
        public static List<CP> AccessPointsCPList
        {
            get
            {
                if (m_accessPointsCpList == null)
                {
                    m_accessPointsCpList = GetCPList(Mode.ACCESSPOINT);
                }
                return m_accessPointsCpList;
            }
        }

        /// <summary>
        /// Only the general list is dropped, so the next CPList read rebuilds it. The access-point
        /// cache stays as it is.
        /// </summary>
        public static void UnloadCPList()
        {
            m_cpList = null;
        }

        /// <summary>
        /// Checks whether the PG/PC control panel is runnning.
        /// </summary>
        /// <returns>
        /// Returns true if PCPanel is running.
        /// </returns>
        public static bool CheckPGPCPanelRunning()
        {
            // The named mutex is created without asking for ownership. If another process already
            // holds it, the zero-timeout WaitOne below returns false at once instead of blocking.
            Mutex m = new Mutex(false, "Global\\S7EPATDX_MUTEX");

            // The method reports "running" when the mutex can't be taken right now, or when the
            // last Win32 error recorded after creating the mutex equals a fixed code.
            if (!m.WaitOne(0, false) ||
                Marshal.GetLastWin32Error() == 183)
            {
                // Mutex does exist - PCPanel App does exist.
                return true;
            }
            // Reaching this point means this call took ownership, so it gives the mutex back at
            // once. Otherwise this process would keep holding it and would look like the running
            // panel itself.
            m.ReleaseMutex();
            return false;
        }

        /// <summary>
        /// Returns the UnitName of a given DeviceType.
        /// </summary>
        /// <param name="deviceType"></param>
        /// <returns>Returns UnitName. </returns>
        public static string GetUnitName(DeviceType deviceType)
        {
            // The table is rebuilt on every call. Both Ethernet types map to the same text,
            // "Ethernet", and GetCPList tests for exactly that string to number Ethernet boards
            // with a running index.
            Dictionary<DeviceType, string> unitNames = new Dictionary<DeviceType, string>
        {
                {DeviceType.MSTCP, "Ethernet"},   
                {DeviceType.SNTIE , "Ethernet"},    

                {DeviceType.CP1612 , "CP1612"},      //SIE9035
                {DeviceType.CP1616 , "CP1616"},      //SIE903A                 
                {DeviceType.CP1613, "CP1613"},      //"SIE9030";
                {DeviceType.CP1613A2, "CP1613A2"},     //"SIE9039";
                {DeviceType.CP1623, "CP1623"},      //"SIE9070";
                {DeviceType.CP1628, "CP1628"},      //"SIE9090";

                {DeviceType.CP5611_OR_5621, "CP5611"},   // *SIE9020 
                {DeviceType.CP5612 , "CP5612"},      // SIE9022 
                {DeviceType.CP5622 , "CP5622"},      // *SIE9023 
                {DeviceType.CP5711 , "CP5711"},      // *SIEA028 
                
                {DeviceType.CP5613 , "CP5613_5614"}, // *SIE9040
                {DeviceType.CP5613A2 , "CP5613A2"},    // *SIE9042
                {DeviceType.CP5614A2 , "CP5614A2"},    // *SIE9043
                {DeviceType.CP5613A3 , "CP5613A3"},    // *SIE9047
                {DeviceType.CP5614A3 , "CP5614A3"},    // *SIE9048

                {DeviceType.CP5623 , "CP5623"},      //*SIE9045
                {DeviceType.CP5624 , "CP5624"},      //*SIE9046
                {DeviceType.PcInternal , "Softbus"}, //*SIEA080

                {DeviceType.CP1512 , "CP1512"},      //*SIE9050 
                {DeviceType.CP1515 , "CP1515"},      //*SIE9060 

                {DeviceType.CP5511 , "CP5511"},      //*SIEA020 
                {DeviceType.CP5512 , "CP5512"},      //*SIEA025 
                {DeviceType.PCAdapter , "PCAdapter"}, //*SIEA010 
                {DeviceType.TSAdapterIE, "TSAdapterIE"}, //*SIEA013 
                {DeviceType.TSAdapter, "TSAdapter"},   //*SIEA011 
                {DeviceType.USB, "USB"},          //*SIEA205 
                {DeviceType.PCAdapterUsbA2, "PC Adapter USB A2"}  // *SIEA018 

        };

            // Types missing from the table, such as CP7515 and UNKNOWN, fall back to the literal
            // "UNKNOWN".
            if (unitNames.ContainsKey(deviceType))
            {
                return unitNames[deviceType];
            }
            return "UNKNOWN";
        }

        public static string ReadDevice(string deviceId)
        {
            // The "Alias" value is read first, and the "CP_TYPE" value is used only when Alias is
            // absent. Example: a key with only CP_TYPE gives that value, and a key with neither,
            // or a missing key, gives "".
            object Alias = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\SIEMENS\\SINEC\\DefDevices\\DeviceID\\" + deviceId, "Alias", null);
            if (Alias == null)
            {
                Alias = Registry.GetValue(
                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\SIEMENS\\SINEC\\DefDevices\\DeviceID\\" + deviceId, "CP_TYPE", null);
            }
            if (Alias != null)
            {
                return Alias.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Builds one CP per distinct "Unit" adapter string and attaches every logical device of
        /// that adapter to it. The first logical device seen for an adapter decides the board's
        /// name, network label and Profibus-versus-Ethernet class.
        /// </summary>
        private static List<CP> GetCPList(Mode mode = Mode.GENERAL)
        {
            List<CP> cpList = new List<CP>();
            List<string> logDeviceList = new List<string>();
            List<string> adapterList = new List<string>();

            try
            {
                // Any failure of the enumeration is swallowed. The list then stays empty and the
                // method returns an empty CP list instead of throwing.
                logDeviceList = EpaApiManager.GetLogDevices();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
            }

            int ethernetDeviceIndex = 1;    // running index of the ethernet devices
            List<string> sortedLogDeviceList = new List<string>();
            List<string> deletableLogDeviceList = new List<string>();
            // Partitions the names so that devices with enable_delete set come after all others
            // while each group keeps its own order. Because a board is created from the first
            // device of its adapter, this makes a non-deletable device define the board whenever
            // one exists.
            foreach (string logDevice in logDeviceList)
            {
                if (IsLogDeviceDeletable(logDevice))
                {
                    deletableLogDeviceList.Add(logDevice);
                }
                else
                {
                    sortedLogDeviceList.Add(logDevice);
                }
            }
            // log devices with enable_delete set are moved to the end of the list
            sortedLogDeviceList.AddRange(deletableLogDeviceList);
            foreach (string logDevice in sortedLogDeviceList)
            {
                int error;
                // The error output of this call and of the "Unit" lookup is not checked. Whatever
                // string comes back is used as the id and adapter key.
                string deviceId = EpaApiManager.GetLogDeviceValue(logDevice, "DeviceId", out error);
                // get device type
                DeviceType deviceType = GetDeviceType(deviceId);

                // The support check runs on the id as read. The Ethernet id remapping further down
                // happens only after a device has passed this filter.
                if (!IsCPSupported(deviceId, mode))
                {
                    continue;
                }
                string adapter = EpaApiManager.GetLogDeviceValue(logDevice, "Unit", out error);   // mstcp{...}
                // An adapter seen before means a CP already exists for it. The loop finds that CP
                // by its Adapter and appends the new logical device there instead of creating
                // another board.
                if (adapterList.Contains(adapter))
                {
                    foreach (CP cp in cpList)
                    {
                        if (cp.Adapter != adapter)
                        {
                            continue;
                        }
                        // The index is 1 plus the number of devices on the board with the same
                        // LogDeviceType. Example: if the board already holds two TcpIp devices, a
                        // third TcpIp device gets index 3.
                        int index = 1;  // index of the log device among those of the same type
                        LogDeviceType type = GetLogDeviceType(deviceType, logDevice);
                        foreach (LogDevice logDev in cp.LogDevices)
                        {
                            if (logDev.Type == type)
                            {
                                index++;
                            }
                        }
                        // Profibus devices are stored as LogDevicePB and Ethernet devices as
                        // LogDeviceIE. The casts to CPPB or CPIE rely on the board having been
                        // created from the same kind of device type.
                        if (IsProfibus(deviceType))
                        {
                            LogDevicePB logDev = new LogDevicePB(logDevice, cp, index);
                            cp.LogDevices.Add(logDev);
                            // A Profibus-type device that is not a copy becomes the board's main
                            // Profibus device. A later match replaces an earlier one.
                            if ((logDev.Type == LogDeviceType.Profibus) && (!logDev.IsCopyLogDevice))
                            {
                                ((CPPB)cp).ProfibusLogDevice = logDev;
                            }
                        }
                        else
                        {
                            LogDeviceIE logDev = new LogDeviceIE(logDevice, cp, index);
                            cp.LogDevices.Add(logDev);
                            // TcpIp and Rfc1006 devices share the TcpLogDevice slot, so the last
                            // such device added wins. Iso devices go to a separate slot.
                            if ((logDev.Type == LogDeviceType.TcpIp) || (logDev.Type == LogDeviceType.Rfc1006))
                            {
                                ((CPIE)cp).TcpLogDevice = logDev;
                            }
                            if (logDev.Type == LogDeviceType.Iso)
                            {
                                ((CPIE)cp).IsoLogDevice = logDev;
                            }
                        }
                        // At most one CP has this adapter, so the search stops after the first
                        // match, and the outer continue skips the board-creation code.
                        break;
                    }
                    continue;
                }
                adapterList.Add(adapter);

                // For Ethernet ids this default "Ethernet" name is replaced below with a name
                // taken from the logical device string.
                string name = GetUnitName(deviceType);
                if ((deviceId == "MSTCP") || (deviceId == "SNTIE"))
                {
                    // if ethernet adapter
                    if (logDevice.Contains("->"))
                    {
                        // Skips the "->" marker and the one character after it. Example:
                        // "A.TCPIP.1 -> Vendor NIC" gives "Vendor NIC"; the next line then removes
                        // a fixed prefix word if present.
                        name = logDevice.Substring(logDevice.IndexOf("->") + 3);
                        name = name.Replace("Siemens ", "");
                    }
                    else if (logDevice.Contains(".ISO."))
                    {
                        // For names without an arrow, the text before ".ISO." or ".TCPIP." is
                        // used. Example: "Board7.TCPIP.1" gives "Board7"; the TCPIP match is
                        // case-insensitive, the ISO match is not.
                        name = logDevice.Substring(0, logDevice.IndexOf(".ISO."));
                    }
                    else if (logDevice.ToUpperInvariant().Contains(".TCPIP."))
                    {
                        name = logDevice.Substring(0, logDevice.ToUpperInvariant().IndexOf(".TCPIP."));
                    }

                    // The derived name decides the real board: names containing one of four board
                    // numbers get that board's id, and everything else becomes SNTIE. The device
                    // type is then recomputed from the new id.
                    if (name.Contains("CP1612"))
                    {
                        deviceId = "*SIE9035";
                    }
                    else if (name.Contains("CP1512"))
                    {
                        deviceId = "*SIE9050";
                    }
                    else if (name.Contains("CP1515"))
                    {
                        deviceId = "*SIE9060";
                    }
                    else if (name.Contains("CP1616"))
                    {
                        deviceId = "*SIE903A";
                    }
                    else
                    {
                        deviceId = "SNTIE";
                    }
                    deviceType = GetDeviceType(deviceId);
                }

                // This is the network label, which gets a suffix below to keep it unique. It may
                // differ from the display name computed above.
                string network = GetUnitName(deviceType);

                if (IsProfibus(deviceType))
                {
                    // The board number comes from the logical device name, so two Profibus boards
                    // of one type get labels such as "CP5611<1>" and "CP5611<2>".
                    int boardNumber = GetBoardNumberFromLogDeviceName(logDevice);
                    network += "<" + boardNumber + ">";

                    CPPB cp = new CPPB(network, boardNumber, deviceId, name, adapter);
                    cpList.Add(cp);
                    // The first device of a new board always gets index 1. Devices on the same
                    // adapter that come later get their index in the branch above.
                    LogDevicePB logDev = new LogDevicePB(logDevice, cpList[cpList.Count - 1], 1);
                    cpList[cpList.Count - 1].LogDevices.Add(logDev);
                    if ((logDev.Type == LogDeviceType.Profibus) && (!logDev.IsCopyLogDevice))
                    {
                        cp.ProfibusLogDevice = logDev;
                    }
                }
                else
                {
                    int boardNumber = GetBoardNumberFromLogDeviceName(logDevice);
                    // Ethernet boards are numbered in the order they are found, not by board
                    // number. Example: two plain Ethernet adapters become "Ethernet<1>" and
                    // "Ethernet<2>".
                    if (network == "Ethernet")
                    {
                        network += "<" + ethernetDeviceIndex + ">";
                        ethernetDeviceIndex++;
                    }
                    else
                    {
                        // To Make sure the Names are unique when more than one network access points are assigned to the same S7 Board
                        network += "<" + boardNumber + ">";
                    }
                    CPIE cp = new CPIE(network, boardNumber, deviceId, name, adapter);
                    cpList.Add(cp);

                    LogDeviceIE logDev = new LogDeviceIE(logDevice, cpList[cpList.Count - 1], 1);
                    cpList[cpList.Count - 1].LogDevices.Add(logDev);
                    if ((logDev.Type == LogDeviceType.TcpIp) || (logDev.Type == LogDeviceType.Rfc1006))
                    {
                        cp.TcpLogDevice = logDev;
                    }
                    if (logDev.Type == LogDeviceType.Iso)
                    {
                        cp.IsoLogDevice = logDev;
                    }
                }
            }

            return cpList;
        }

        /// <summary>
        /// Walks the PATH directories in order and returns the file version of the first s732.dll
        /// found, with error 0. If none is found, error is -1 and the result is null.
        /// </summary>
        public static string GetS7DllVersion(out int error)
        {
            error = 0;
            string path = Environment.GetEnvironmentVariable("PATH");
            foreach (string dir in path.Split(';'))
            {
                string path_tosee732 = Path.Combine(dir, "s732.dll");
                if (File.Exists(path_tosee732))
                {
                    FileVersionInfo s7api = FileVersionInfo.GetVersionInfo(path_tosee732);
                    return s7api.FileVersion;
                }
            }
            error = -1;
            return null;
        }


        /// <summary>
        /// Checks whether the logdevice can be deleted. e.g. sign_log_dev
        /// </summary>
        /// <returns>True if enable_delete is set</returns>
        public static bool IsLogDeviceDeletable(string logdeviceName)
        {
            // Any error from the lookup leaves the result false, so a device without the
            // enable_delete value counts as not deletable.
            bool result = false;
            //retrieve enable_delete
            int error;
            string deletabletmp = EpaApiManager.GetLogDeviceNdiValue(logdeviceName,
                                     "enable_delete",
                                     out error);

            if (error == 0)
            {
                // "YES" and "TRUE" are accepted in any letter case. Any other text, such as "1",
                // counts as not deletable.
                if (deletabletmp.ToUpperInvariant() == "YES" ||
                    deletabletmp.ToUpperInvariant() == "TRUE")
                {
                    result = true;
                }

            }
            return result;
        }

        
        private static void CollectLogDevicesAndCPs(List<string> logDeviceList,
                                                    List<CP> cpList,
                                                    List<string> adapterList,
                                                    List<string> skippedLogDevicesList,
                                                    ref int ethernetDeviceIndex,
                                                    Mode mode)
        {
            skippedLogDevicesList.Clear();
        }

        /// <summary>
        /// The number after "&lt;Board " wins; otherwise the number after the last dot is used, and
        /// the default is 1. Example: "X&lt;Board 2&gt;" gives 2, "CP.TCPIP.3" gives 3, and
        /// "CP.TCPIP.1" or "ABC" give 1.
        /// </summary>
        public static int GetBoardNumberFromLogDeviceName(string logDevice)
        {
            int toReturn = 1;
            if (logDevice.Contains("<Board "))
            {
                // Only the single character after "<Board " is parsed. If it is not a digit,
                // TryParse sets the result to 0, not 1.
                int.TryParse(logDevice.Split(new string[] { "<Board " }, StringSplitOptions.None)[1].Substring(0, 1), out toReturn);
            }
            else if (!logDevice.EndsWith(".1"))
            {
                string[] values = logDevice.Split('.');
                int value;
                // A name ending in ".1" skips this branch and keeps the default 1. Any non-numeric
                // last segment also leaves 1.
                if (int.TryParse(values[values.Count() - 1], out value))
                {
                    toReturn = value;
                }
            }
            return toReturn;
        }

        public static bool IsRestartable(DeviceType deviceType)
        {
            // Only the board types in this list count as restartable. Every other type, including
            // all Ethernet ids and UNKNOWN, returns false.
            List<DeviceType> restartableDevices = new List<DeviceType>
                                                  {
                                                          DeviceType.CP1613,
                                                          DeviceType.CP1613A2,
                                                          DeviceType.CP1623,
                                                          DeviceType.CP1628,
                                                          DeviceType.CP5613,
                                                          DeviceType.CP5613A2,
                                                          DeviceType.CP5614A2,
                                                          DeviceType.CP5623,
                                                          DeviceType.CP5624,
                                                          DeviceType.CP5613A3,
                                                          DeviceType.CP5614A3
                                                  };
            return restartableDevices.Contains(deviceType);
        }

        /// <summary>
        /// Reads the logdevice variable 'DefLogDevice' if it exists to check the 
        /// general type of the logdevice. This varialbe is used in PC Settings UI
        /// because with this variable you can clearly identify the iso-protocol
        /// logdevices on all chipcards (independent of ethernet or profibus)
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="logDeviceName"></param>
        /// <returns></returns>
        public static LogDeviceType GetLogDeviceType(DeviceType deviceType, string logDeviceName)
        {
            int error = 0;
            string typeVariable = EpaApiManager.GetLogDeviceNdiValue(logDeviceName, "DefLogDevice", out error);

            // When DefLogDevice can't be read, the whole logical device name is matched against
            // the same patterns below.
            if (error != 0)
            {
                //if there is no variable, you have to use the whole name, even if this
                //result might not be correct (eg PC Adapter)
                typeVariable = logDeviceName;
            }

            if (IsProfibus(deviceType))
            {
                // Parentheses become dots so that "CP5611(PROFIBUS)" turns into "CP5611.PROFIBUS."
                // and matches ".PROFIBUS". Order matters here: ".FWL_FAST_LOAD" is tested before
                // ".FWL", because ".FWL" alone would also match the longer name.
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".PROFIBUS"))
                {
                    return LogDeviceType.Profibus;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".FWL_FAST_LOAD"))
                {
                    return LogDeviceType.FwlFastLoad;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".FWL"))
                {
                    return LogDeviceType.Fwl;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".AUTO"))
                {
                    return LogDeviceType.Auto;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".MPI"))
                {
                    return LogDeviceType.Mpi;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".PPI"))
                {
                    return LogDeviceType.Ppi;
                }
                return LogDeviceType.Unknown;
            }

            // PROCESSOR_ARCHITECTURE describes the running process, so a 32-bit process uses this
            // branch even on 64-bit Windows. This branch matches free text without the
            // parenthesis-to-dot rewrite.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") != "AMD64")
            {

                // Longer patterns come before shorter ones that they contain. Example:
                // "TCP/IP(AUTO)" gives TcpIpAuto before "TCP/IP" can give TcpIp, and "TS ADAPTER
                // IE" is tested before "TS ADAPTER".
                if (typeVariable.ToUpperInvariant().Contains("TCP/IP(AUTO)"))
                {
                    return LogDeviceType.TcpIpAuto;
                }
                if (typeVariable.ToUpperInvariant().Contains("TCP/IP"))
                {
                    return LogDeviceType.TcpIp;
                }
                if (typeVariable.ToUpperInvariant().Contains("ISO IND. ETHERNET"))
                {
                    return LogDeviceType.Iso;
                }
                if (typeVariable.ToUpperInvariant().Contains("CP-ISO"))
                {
                    return LogDeviceType.Iso;
                }
                // RFC1006 is tested before the bare "ISO" check, and the two specific ISO forms
                // are tested before RFC1006.
                if (typeVariable.ToUpperInvariant().Contains("RFC1006"))
                {
                    return LogDeviceType.Rfc1006;
                }
                if (typeVariable.ToUpperInvariant().Contains("ISO"))
                {
                    return LogDeviceType.Iso;
                }
                if (typeVariable.ToUpperInvariant().Contains("TS ADAPTER IE"))
                {
                    return LogDeviceType.TSadapterIE;
                }
                if (typeVariable.ToUpperInvariant().Contains("TS ADAPTER"))
                {
                    return LogDeviceType.TSadapter;
                }
                return LogDeviceType.Unknown;
            }
            else
            {
                // Here names use dot-separated segments. Example: "X.TCPIP(AUTO)" becomes
                // "X.TCPIP.AUTO." and matches TcpIpAuto first; ".ISO" is tested before ".RFC1006".
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".TCPIP.AUTO"))
                {
                    return LogDeviceType.TcpIpAuto;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".TCPIP"))
                {
                    return LogDeviceType.TcpIp;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".ISO"))
                {
                    return LogDeviceType.Iso;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains(".RFC1006"))
                {
                    return LogDeviceType.Rfc1006;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains("TS ADAPTER IE"))
                {
                    return LogDeviceType.TSadapterIE;
                }
                if (typeVariable.ToUpperInvariant().Replace("(", ".").Replace(")", ".").Contains("TS ADAPTER"))
                {
                    return LogDeviceType.TSadapter;
                }
                return LogDeviceType.Unknown;
            }
        }

        //BlackList Handling
        /// <summary>
        /// Checks whether the hardware id belongs to the blacklisted HW id's
        /// </summary>
        /// <param name="HwId"></param>
        /// <returns></returns>
        public static bool isInBlackListedHWIds(string HwId)
        {
            // The first call fills the cache from the black-list descriptions through a full WMI
            // scan, and later calls reuse it.
            if (m_BlackListedHWids == null)
            {
                //retrieve the device description of the blacklisted devices
                List<string> tmp = GetBlackListDevices();
                //filter to the hardware ids of the blacklisted devices
                m_BlackListedHWids = GetDeviceHardwareIDfromDescriptions(tmp);
            }
            foreach (string item in m_BlackListedHWids)
            {
                // A stored id matches when it starts with the given id, ignoring case. Example:
                // stored "PCI\VEN_1&DEV_2&SUBSYS_3" matches the query "pci\ven_1&dev_2". An empty
                // HwId matches any entry, and a null HwId throws.
                if (item.ToLowerInvariant().StartsWith(HwId.ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;


        }
        /// <summary>
        /// Checks whether the hardware id belongs to the whitelisted HW id's
        /// </summary>
        /// <param name="HwId"></param>
        /// <returns></returns>
        public static bool isInWhiteListedHWIds(string HwId)
        {
            // Loaded once from the white-list descriptions; later changes to the underlying source
            // are not seen in this process.
            if (m_WhiteListedHWids == null)
            {
                //retrieve the device description of the whitelisted devices
                List<string> tmp = GetWhiteListDevices();
                //filter to the hardware ids of the whitelisted devices
                m_WhiteListedHWids = GetDeviceHardwareIDfromDescriptions(tmp);
            }
            foreach (string item in m_WhiteListedHWids)
            {
                // Uses the same case-insensitive prefix rule as the black-list check.
                if (item.ToLowerInvariant().StartsWith(HwId.ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;


        }
        /// <summary>
        /// Scans every Win32_PnPEntity and keeps the first HardwareID of each device whose
        /// Description equals one of the given strings. The match is exact and case-sensitive, and
        /// each matching device adds its own entry, so two devices with one description give two
        /// entries.
        /// </summary>
        public static List<string> GetDeviceHardwareIDfromDescriptions(List<string> descriptions)
        {
            ManagementObjectSearcher searcher =
            new ManagementObjectSearcher("select * from Win32_PnPEntity");
            List<string> result = new List<string>();

            foreach (ManagementObject obj in searcher.Get())
            {
                string caption = obj.Properties["Description"].Value as string;
                if (caption != null && descriptions.IndexOf(caption.ToString()) != -1)
                {
                    string[] hardwareIds = obj.Properties["HardwareID"].Value as string[];
                    if (hardwareIds != null && hardwareIds.Length > 0)
                    {
                        result.Add(hardwareIds[0]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the Caption of the first PnP device whose first hardware id starts with the
        /// given id, ignoring case, or string.Empty if none does.
        /// </summary>
        public static string GetDeviceDescriptionsFromHardwareID(string hardwareID)
        {
            ManagementObjectSearcher searcher =
           new ManagementObjectSearcher("select * from Win32_PnPEntity");

            string hwid;
            foreach (ManagementObject obj in searcher.Get())
            {
                string[] _hwids = obj.Properties["HardwareID"].Value as string[];
                // Reset for each device so that a device without hardware ids, which gives an
                // empty string, is not compared with the previous device's id.
                hwid = string.Empty;
                //for some devices hardware id is returned as null
                //Eg. Microsoft ISATAP Adapter
                if (_hwids != null)
                {
                    hwid = _hwids[0];
                }
                if (hwid != null && hwid.ToString().ToLowerInvariant().StartsWith(hardwareID.ToLowerInvariant()))
                {
                    return obj.Properties["Caption"].Value as string;
                }
            }
            return string.Empty;
        }
       
        /// <summary>
        /// Finds the registry subkey whose NetCfgInstanceId equals unitID, takes its
        /// DeviceInstanceID, and returns the Caption of the WMI PnP device whose PNPDeviceID equals
        /// it exactly. The hardwareID argument is only logged.
        /// </summary>
        public static string GetDeviceDescriptionFromUnit(string unitID, string hardwareID)
        {
            Logger.Log("GetDeviceDescriptionFromUnit: args unit: {0}, hwid: {1}", unitID, hardwareID);

            string RegLocation = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\";
            Logger.Log("GetDeviceDescriptionFromUnit: trying to open reg Location {0}", RegLocation);
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(RegLocation, false);
            Logger.Log("GetDeviceDescriptionFromUnit: key opened.");
            // Opening the class key and reading its subkey names are outside the try, so a failure
            // here reaches the caller. Failures inside one subkey only skip that subkey.
            string[] subkeyNames = parentKey.GetSubKeyNames();
          
            Logger.Log("GetDeviceDescriptionFromUnit: Will search Wmi");
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("select * from Win32_PnPEntity");
            Logger.Log("GetDeviceDescriptionFromUnit: wmi object created");
            foreach (string _subkey in subkeyNames)
            {
                try
                {
                    Logger.Log("GetDeviceDescriptionFromUnit: trying to access Reg subkey: {0}", _subkey);
                    RegistryKey tempKey = parentKey.OpenSubKey(_subkey, false);
                    Logger.Log("GetDeviceDescriptionFromUnit: succeed acess");
                    string netCfgInstanceId = tempKey.GetValue("NetCfgInstanceId") as string;

                    if (unitID == netCfgInstanceId)
                    {
                        Logger.Log("GetDeviceDescriptionFromUnit: unit is matched with netcfg");
                        string deviceInstID = tempKey.GetValue("DeviceInstanceID") as string;
                        Logger.Log("GetDeviceDescriptionFromUnit: device inst id from system registry :{0}", deviceInstID);
                      
                        // The query runs again for each subkey whose unit matches. The string
                        // comparison is case-sensitive, so ids that differ only in letter case
                        // don't match.
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            if (obj.Properties["PNPDeviceID"] != null && obj.Properties["PNPDeviceID"].Value != null)
                            {
                                Logger.Log("GetDeviceDescriptionFromUnit: pnpdevice ID: {0}", obj.Properties["PNPDeviceID"].Value as string);
                                if (deviceInstID == obj.Properties["PNPDeviceID"].Value as string)
                                {
                                    Logger.Log("GetDeviceDescriptionFromUnit-> wmi matched -> return : {0}", obj.Properties["Caption"].Value as string);

                                    return obj.Properties["Caption"].Value as string;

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
                    // Subkeys that can't be opened or read are logged and skipped, and the scan
                    // goes on with the next one.
                    Logger.Log("GetDeviceDescriptionFromUnit-> Not accessable: Skipping subkey: {0})", _subkey);
                }
            }
            Logger.Log("GetDeviceDescriptionFromUnit: not matched. return emtpy string");
            return string.Empty;
        
        }
        public static List<string> GetBlackListDevices()
        {
            LoggerImpl.LOG2Fb(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetBlackListDevices");
            List<string> blacklistDevices = new List<string>();

            // On AMD64 the list comes from the NotSupported collection of the MSTCP board through
            // EpaApiManager. A nonzero return is only logged, and the list is whatever the out
            // parameter holds.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                if (EpaApiManager.PGSP_BoardGetValueCollection(
                    "NotSupported",
                    "MSTCP",
                    out blacklistDevices) == 0)
                    LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetBlackListDevices (64 Bit) ok, found: {0}", blacklistDevices.Count);
                else
                    LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "**GetBlackListDevices failed");
            }
            else
            {

                // Otherwise the value names of the NotSupported key under the MSTCP device entry
                // are the device descriptions. If that key is missing, OpenSubKey returns null and
                // the call throws.
                blacklistDevices = new List<string>(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\SINEC\\" + "DefDevices\\DeviceID\\" + "MSTCP\\NotSupported").GetValueNames());
                LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetBlackListDevices (32 Bit) ok, found: {0}", blacklistDevices.Count);
            }
            return blacklistDevices;
        }

        public static List<string> GetWhiteListDevices()
        {
            LoggerImpl.LOG2Fb(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetWhiteListDevices");
            List<string> whitelistDevices = new List<string>();

            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // On AMD64 the BaseSupported collection of the MSTCP board is used. A failure is
                // logged but still returns the out list.
                if (EpaApiManager.PGSP_BoardGetValueCollection(
                    "BaseSupported",
                    "MSTCP",
                    out whitelistDevices) == 0)
                    LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetWhiteListDevices (64 Bit) ok, found: {0}", whitelistDevices.Count);
                else
                    LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "**GetWhiteListDevices failed");
            }
            else
            {
                // On other architectures the same NotSupported key as the black list is read, but
                // only value names whose data is "BaseServices" are kept. So here every
                // white-listed name is also black-listed.
                RegistryKey whiteListKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\SINEC\\" + "DefDevices\\DeviceID\\" + "MSTCP\\NotSupported");
                string[] whiteListKeyValueNames = whiteListKey.GetValueNames();
                foreach (string data in whiteListKeyValueNames)
                {
                    if (whiteListKey.GetValue(data).ToString() == "BaseServices")
                    {
                        whitelistDevices.Add(data);
                    }
                }
                LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetWhiteListDevices (32 Bit) ok, found: {0}", whitelistDevices.Count);
            }
            return whitelistDevices;
        }

        /// <summary>
        /// Returns the PNPDeviceID of the first network adapter whose GUID string equals the
        /// argument exactly, including braces and letter case. It returns null if none matches or
        /// the matching adapters have no PNPDeviceID.
        /// </summary>
        public static string GetPnpDeviceId(string guid)
        {
            LoggerImpl.LOG2Fb(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetPnpDeviceId: guid={0}", guid);

            ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            foreach (ManagementObject obj in searcher.Get())
            {
                object id = obj.Properties["GUID"].Value;
                if ((id != null) && (id.ToString() == guid))
                {
                    if (obj.Properties["PNPDeviceID"].Value != null)
                    {
                        string pnpDeviceId = obj.Properties["PNPDeviceID"].Value.ToString();
                        LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetPnpDeviceId found: {0}", pnpDeviceId);
                        return pnpDeviceId;
                    }
                }
            }
            LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetPnpDeviceId nothing found");
            return (null);
        }

        /// <summary>
        /// Works in two steps: the adapter GUID leads to a PNPDeviceID through
        /// Win32_NetworkAdapter, then that id leads to the PnP entity whose full HardwareID array
        /// is returned.
        /// </summary>
        public static List<string> GetDeviceHardwareIDs(string guid)
        {
            LoggerImpl.LOG2Fb(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetDeviceHardwareIDs: guid={0}", guid);

            ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            string pnpDeviceID = null;
            foreach (ManagementObject obj in searcher.Get())
            {
                object id = obj.Properties["GUID"].Value;
                if ((id != null) && (id.ToString() == guid))
                {
                    if (obj.Properties["PNPDeviceID"].Value != null)
                    {
                        pnpDeviceID = obj.Properties["PNPDeviceID"].Value.ToString();
                        break;
                    }
                }
            }
            // Null tells the caller that no network adapter with this GUID, or none with a
            // PNPDeviceID, was found.
            if (pnpDeviceID == null)
            {
                LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.WARNING, "*GetDeviceHardwareIDs not found: guid={0}", guid);
                return (null);
            }

            searcher =
                   new ManagementObjectSearcher("select * from Win32_PnPEntity");
           
            foreach (ManagementObject obj in searcher.Get())
            {
                if (obj.Properties["PNPDeviceID"].Value.ToString() == pnpDeviceID)
                {
                    // A device without hardware ids breaks out of the loop and ends with the same
                    // warning and null as when no device matches.
                    object hardwareIDs = obj["HardwareID"];
                    if (hardwareIDs == null)
                    {
                        break;
                    }
                    List<string> hwids = new List<string>();
                    // Each hardware id is logged and copied in the order WMI reports them.
                    foreach (string hwid in (hardwareIDs as System.Array))
                    {
                        LoggerImpl.LOG2(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "found: {0}", hwid);
                        hwids.Add(hwid);
                    }
                    LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "GetDeviceHardwareIDs");
                    return (hwids);
                }
            }
            LoggerImpl.LOG2Fe(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.WARNING, "*GetDeviceHardwareIDs: Device with guid " + guid + " and pnpDeviceId " + pnpDeviceID + " did not yield a PNP device");
            return (null);
        }

        /// <summary>
        /// On AMD64 the path comes from a registry value. The null-conditional calls make a missing
        /// key give null instead of throwing. Other architectures read an environment variable,
        /// which may also be null.
        /// </summary>
        public static string GetSimaticOAMPath()
        {
            string Simatic_OAM = null;
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\Shared Tools\\S7DOS64");
                Simatic_OAM = (string)key?.GetValue("Simatic_Oam");
                key?.Close();
            }
            else
            {
                Simatic_OAM = Environment.GetEnvironmentVariable("Simatic_OAM");
            }
            LoggerImpl.LOG2Fx(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "path of Simatic_OAM {0}", Simatic_OAM);
            return (Simatic_OAM);
        }

        /// <summary>
        /// Follows the same rule as GetSimaticOAMPath but reads the data path value and variable. A
        /// missing key or variable gives null.
        /// </summary>
        public static string GetSimaticOAMDataPath()
        {
            string Simatic_OAM_DATA = null;
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\Shared Tools\\S7DOS64");
                Simatic_OAM_DATA = (string)key?.GetValue("Simatic_Oam_Data");
                key?.Close();
            }
            else
            {
                Simatic_OAM_DATA = Environment.GetEnvironmentVariable("Simatic_OAM_DATA");
            }
            LoggerImpl.LOG2Fx(default(LoggerImpl.I), default(LoggerImpl.C), LoggerImpl.L.LEVEL3, "path of Simatic_OAM_DATA {0}", Simatic_OAM_DATA);
            return (Simatic_OAM_DATA);

        }
        #endregion methods 
    }
}
