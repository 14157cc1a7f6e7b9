/*
 * Extends CP for Ethernet cards with getters and setters that go through OpcInterfaceManager or
 * EpaApiManager; each getter and setter reports its status through an out error code.
 * Configuration items use the EP1613 interface and diagnosis items use DIAG1613 with a
 * "Diagnosis." item prefix. Every OPC item path comes from the base GetOpcInterfaceParameter, so
 * Name, Adapter and DeviceId must be set. The LLDP and PNIO flags bypass OPC and use either
 * metadata or a registry key, chosen by PROCESSOR_ARCHITECTURE and keyed by the cached Unit.
 * GetDeviceDetails matches the adapter's PnP instance among up to ten candidates, and
 * GetCompleteName feeds that name back into CP.DeviceName.
 */
using System;
using System.Collections.Generic;
using CommunicationSettings.CPUtils.S7Interfaces;

namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Ethernet type CP control 
    /// </summary>
    public class CPIE : CP
    {
        /// <summary>
        /// Assigned only through the internal setter by code in this assembly; the constructor does
        /// not assign it, so it is null until then.
        /// </summary>
        private LogDeviceIE m_TcpLogDevice;
        public LogDeviceIE TcpLogDevice
        {
            get { return m_TcpLogDevice; }
            internal set { m_TcpLogDevice = value; }
        }

        /// <summary>
        /// Like the TCP device, assigned only through the internal setter and null until then.
        /// </summary>
        private LogDeviceIE m_IsoLogDevice;
        public LogDeviceIE IsoLogDevice
        {
            get { return m_IsoLogDevice; }
            internal set { m_IsoLogDevice = value; }
        }

        /// <summary>
        /// Adds no state of its own; the TCP and ISO log devices are attached later.
        /// </summary>
        public CPIE(string name, int board, string deviceId, string device, string adapter)
            : base(name, board, deviceId, device, adapter)
        {
        }

        /// <summary>
        /// Retrieve the MAC address
        /// In the old: "SubDevices\\IE Ethernet TCP.LLDP_MAC_Address"
        /// In V12: getting it from Opc I neither find any other way to do it for now
        /// </summary>
        /// <returns></returns>
        public string GetMACAddr(out int error)
        {
            // Reads the MAC address as a string through EP1613. Every read in this class passes
            // true as the final argument.
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.EP1613,
                "OPC_CP1613_MACAddr",
                GetOpcInterfaceParameter("MACAddr"),
                out error,
                true));
        }

        /// <summary>
        /// Set MAC address
        /// </summary>
        /// <param name="value">MAC address to be set</param>
        /// <param name="error"></param>
        public void SetMACAddr(string value, out int error)
        {
            // Uses the same function name and item as GetMACAddr, with the value to write in place
            // of the trailing flag.
            OpcInterfaceManager.WriteToDll(
                OpcInterfaceDlls.EP1613,
                "OPC_CP1613_MACAddr",
                GetOpcInterfaceParameter("MACAddr"),
                value,
                out error);
        }

        /// <summary>
        /// This take care of IP address, SubmetMask, DefaultGateWay parameters
        /// Returns a string.
        /// </summary>
        public string GetNetParams(out int error)
        {

            // Returns the network parameters as one combined string. The int getters below read
            // their own separate items.
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_NetParams",
                GetOpcInterfaceParameter("NetParams"),
                out error,
                true));
        }

        /// <summary>
        /// This set IP address, SubmetMask, DefaultGateWay parameters
        /// 
        /// </summary>
        public void SetNetParams(string value, out int error)
        {
            // Takes the combined string in the same form the getter returns it.
            OpcInterfaceManager.WriteToDll(
                OpcInterfaceDlls.EP1613,
                "OPC_CP1613_NetParams",
                GetOpcInterfaceParameter("NetParams"),
                value,
                out error);
        }


        /// <summary>
        /// This get AdjustClock
        /// </summary>
        public bool GetAdjustClock(out int error)
        {

            // If the returned object is a string, Convert.ToBoolean accepts only "True" or "False"
            // (any case) and throws FormatException otherwise.
            return Convert.ToBoolean(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                                                           "OPC_CP1613_AdjustClock",
                                                           GetOpcInterfaceParameter("AdjustClock"),
                                                           out error,
                                                           true));
        }

        /// <summary>
        /// This set AdjustClock
        /// </summary>
        public void SetAdjustClock(bool value, out int error)
        {
            // Passes the bool as is; no conversion is done before the write.
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_AdjustClock",
                GetOpcInterfaceParameter("AdjustClock"),
                value,
                out error);
        }
        /// <summary>
        /// This get KeepAliveOn
        /// </summary>
        public bool GetKeepAliveOn(out int error)
        {

            // Same read-and-convert pattern as GetAdjustClock, on the KeepAliveOn item.
            return Convert.ToBoolean(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                                                           "OPC_CP1613_KeepAliveOn",
                                                           GetOpcInterfaceParameter("KeepAliveOn"),
                                                           out error,
                                                           true));
        }

        /// <summary>
        /// This set KeepAliveOn
        /// </summary>
        public void SetKeepAliveOn(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_KeepAliveOn",
                GetOpcInterfaceParameter("KeepAliveOn"),
                value,
                out error);
        }

        /// <summary>
        /// Get IP address
        /// </summary>
        public int GetIPAddr(out int error)
        {
            // The address comes back as a single int. Convert.ToInt32 throws for a non-numeric
            // string or a value outside the int range.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_IPAddr",
                GetOpcInterfaceParameter("IPAddr"),
                out error,
                true));
        }

        /// <summary>
        /// Are LLDP packages sent?
        /// </summary>
        public bool GetLLDPstate(out int error)
        {
            bool active;
            // With PROCESSOR_ARCHITECTURE set to AMD64, the flag is "LLDP" metadata under the
            // unit, compared case-insensitively with "true". Otherwise the unit's "Active" value
            // under the LLDP registry key must be exactly "YES".
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // Unit resolves through CP.Unit, so LogDevices, or Adapter for adapter-type cards,
                // must already be available.
                active = ("true" == EpaApiManager.PgspGetMetaData(Unit, "data", null, "LLDP", out error).ToLower());
            }
            else
            {
                active = ("YES" == EpaApiManager.PgspGetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Active", out error));
            }

            return active;

        }

        public void SetLLDPstate(bool value, out int error)
        {
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // Writes lowercase "true" or "false" typed as bool, which is what GetLLDPstate
                // compares against. The registry branch writes "YES" or "NO".
                string lldpValue = (value) ? "true" : "false";
                EpaApiManager.PgspSetMetaData(Unit, null, "LLDP", lldpValue, "bool", out error);
            }
            else
            {
                string active = (value) ? "YES" : "NO";
                EpaApiManager.PgspSetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Active", active, out error);
            }
        }

        /// <summary>
        /// Are PNIO-links rejected?
        /// </summary>
        public bool GetPNIOstate(out int error)
        {
            // Returns the negation of the stored flag: true whenever "TCP_Adapter" is not "true",
            // or whenever the registry "Disabled" value is not exactly "YES". Any other value also
            // gives true.
            bool value;
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                value = !("true" == EpaApiManager.PgspGetMetaData(Unit, "data", null, "TCP_Adapter", out error).ToLower());
            }
            else
            {
                // Shares the LLDP registry key with GetLLDPstate but uses the value name
                // "Disabled".
                value = !("YES" == EpaApiManager.PgspGetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Disabled", out error));
            }

            return value;
        }
        
        public void SetPNIOstate(bool value, out int error)
        {
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // Stores the inverse of value, so true writes "false" (or "NO"), which
                // GetPNIOstate reads back as true.
                var active = (value) ? "false" : "true";
                EpaApiManager.PgspSetMetaData(Unit, null, "TCP_Adapter", active, "bool", out error);
            }
            else
            {
                var active = (value) ? "NO" : "YES";
                EpaApiManager.PgspSetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Disabled", active, out error);
            }
        }
        /// <summary>
        /// Set IP Address
        /// </summary>
        public void SetIPAddr(int value, out int error)
        {
            // Takes the address as an int, in the same form GetIPAddr returns.
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_IPAddr",
                GetOpcInterfaceParameter("IPAddr"),
                value,
                out error);
        }

        /// <summary>
        ///  Get SubnetMask
        /// </summary>
        public int GetSubnetMask(out int error)
        {
            // Int read with the same conversion rules as GetIPAddr.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_SubnetMask",
                GetOpcInterfaceParameter("SubnetMask"),
                out error,
                true));
        }

        /// <summary>
        /// Set SubnetMask
        /// </summary>
        public void SetSubnetMask(int value, out int error)
        {
            // Writes the mask as an int on the same item the getter reads.
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_SubnetMask",
                GetOpcInterfaceParameter("SubnetMask"),
                value,
                out error);
        }

        /// <summary>
        /// Get Default Gateway
        /// </summary>
        public int GetDefaultGateway(out int error)
        {

            // Int read with the same conversion rules as GetIPAddr.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613,
                    "OPC_CP1613_DefaultGateway",
                    GetOpcInterfaceParameter("DefaultGateway"),
                    out error,
                    true));
        }

        /// <summary>
        /// Set Default Gateway
        /// </summary>
        public void SetDefaultGateway(int value, out int error)
        {
            // Writes the gateway as an int on the same item the getter reads.
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_DefaultGateway",
                GetOpcInterfaceParameter("DefaultGateway"),
                value,
                out error);
        }

        /// <summary>
        /// Write-only EP1613 item; this class has no matching getter.
        /// </summary>
        public void SetFWLoad(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_FW_Load",
                GetOpcInterfaceParameter("FW_Load"),
                value,
                out error);
        }

        public string GetFW_MACAddr(out int error)
        {
            // Diagnosis reads use DIAG1613 and item names prefixed with "Diagnosis.". Their
            // results are returned as strings without parsing.
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_FW_MACAddr",
               GetOpcInterfaceParameter("Diagnosis.FW_MACAddr"),
               out error,
               true));

        }

        public string GetFW_NetParams(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_FW_NetParams",
               GetOpcInterfaceParameter("Diagnosis.FW_NetParams"),
               out error,
               true));

        }

        public string GetFW_TimeDate(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_FW_TimeDate",
               GetOpcInterfaceParameter("Diagnosis.FW_TimeDate"),
               out error,
               true));

        }
        public string GetHW_Version(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_HW_Version",
               GetOpcInterfaceParameter("Diagnosis.HW_Version"),
               out error,
               true));

        }

        public string GetFW_Version(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_FW_Version",
               GetOpcInterfaceParameter("Diagnosis.FW_Version"),
               out error,
               true));

        }

        public string GetFile_Version(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_File_Version",
               GetOpcInterfaceParameter("Diagnosis.File_Version"),
               out error,
               true));

        }

        /// <summary>
        /// Write-only item; the trace file, flags and length that follow are get/set pairs on
        /// shared DIAG1613 items.
        /// </summary>
        public void SetFW_ReadTrace(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_FW_ReadTrace",
                GetOpcInterfaceParameter("Diagnosis.FW_ReadTrace"),
                value,
                out error);
        }

        public string GetTraceFile(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_TraceFile",
               GetOpcInterfaceParameter("Diagnosis.TraceFile"),
               out error,
               true));

        }

        /// <summary>
        /// Writes to the same item that GetTraceFile reads.
        /// </summary>
        public void SetTraceFile(string value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_TraceFile",
                GetOpcInterfaceParameter("Diagnosis.TraceFile"),
                value,
                out error);
        }

        public int GetTraceFlags(out int error)
        {
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_TraceFlags",
                GetOpcInterfaceParameter("Diagnosis.TraceFlags"),
                out error,
                true));
        }

        /// <summary>
        /// Writes to the same item that GetTraceFlags reads.
        /// </summary>
        public void SetTraceFlags(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_TraceFlags",
                GetOpcInterfaceParameter("Diagnosis.TraceFlags"),
                value,
                out error);
        }

        public int GetTraceLen(out int error)
        {
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_TraceLen",
                GetOpcInterfaceParameter("Diagnosis.TraceLen"),
                out error,
                true));

        }

        /// <summary>
        /// Writes to the same item that GetTraceLen reads.
        /// </summary>
        public void SetTraceLen(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_TraceLen",
                GetOpcInterfaceParameter("Diagnosis.TraceLen"),
                value,
                out error);
        }

        public string GetDrv_Version(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_Drv_Version",
               GetOpcInterfaceParameter("Diagnosis.Drv_Version"),
               out error,
               true));

        }

        public string GetTemperature(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_Temperature",
               GetOpcInterfaceParameter("Diagnosis.Temperature"),
               out error,
               true));

        }

        public string GetPowerOnTime(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1613_PowerOnTime",
               GetOpcInterfaceParameter("Diagnosis.PowerOnTime"),
               out error,
               true));

        }

        public string GetFW_CP1628_Flash_MACAddr(out int error)
        {
            // The function name and the item name differ here; both are passed as they stand.
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613,
               "OPC_CP1628_Flashed_MACAddresses",
               GetOpcInterfaceParameter("Diagnosis.FW_CP1628_Flash_MACAddr"),
               out error,
               true));

        }

        /// <summary>
        /// Retrieve network adapter information
        /// </summary>
        /// <returns></returns>
        public EthernetDeviceDetails GetDeviceDetails()
        {
            // Only the first hardware ID is used. A null or empty list aborts with
            // DEVICE_DETAILS_ERROR, which GetCompleteName and DeviceName pass on.
            List<string> deviceIdList = CPUtilities.GetDeviceHardwareIDs(this.Adapter);

            if (deviceIdList == null || deviceIdList.Count == 0)  { throw new Exception("DEVICE_DETAILS_ERROR"); }

            // The PnP device ID is the key that picks the right candidate in the loop below.
            string pnpDeviceId = CPUtilities.GetPnpDeviceId(this.Adapter);

            // Probes instance indexes 0 to 9 and returns the first whose InstanceId equals
            // pnpDeviceId exactly, with a case-sensitive invariant-culture comparison. A null
            // result for an index is skipped; an adapter at index 3 is found on the fourth call.
            // If none of the ten match, null is returned.
            for (int instanceId = 0; instanceId < 10; instanceId++)
            { 
                EthernetDeviceDetails details = S7EpaApiWrapper.Instance.GetDeviceDetails(deviceIdList[0], Adapter, instanceId);
                if (details != null && (details.InstanceId.Equals(pnpDeviceId, StringComparison.InvariantCulture)))
                {
                    return details;
                }
            }
            return null;
        }

        internal string GetCompleteName()
        {
            EthernetDeviceDetails details = null;
            try
            {
                // Any exception from the lookup is rethrown to DeviceName.
                details = this.GetDeviceDetails();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // A null result becomes an empty string, which DeviceName takes as a signal to keep
            // the shortened name.
            if (details != null)
            {
                // Returns the name as reported; DeviceName strips any part from '#' on.
                return details.Name;
            }
            return string.Empty;
        }
    } 
}
