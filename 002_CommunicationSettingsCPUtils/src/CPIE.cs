using System;
using CommunicationSettings.CPUtils.S7Interfaces;

namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Ethernet card. Every setting goes through the EP1613 or DIAG1613 configuration interface,
    /// addressed by Name, Adapter and DeviceId.
    /// </summary>
    public class CPIE : CP
    {
        private LogDeviceIE m_TcpLogDevice;
        private LogDeviceIE m_IsoLogDevice;

        public LogDeviceIE TcpLogDevice
        {
            get
            {
                return m_TcpLogDevice;
            }
            internal set
            {
                m_TcpLogDevice = value;
            }
        }

        public LogDeviceIE IsoLogDevice
        {
            get
            {
                return m_IsoLogDevice;
            }
            internal set
            {
                m_IsoLogDevice = value;
            }
        }

        public CPIE(string name, int board, string deviceId, string device, string adapter)
            : base(name, board, deviceId, device, adapter)
        {
        }

        /// <summary>
        /// Every getter and setter reports failure only through error. The getters still convert
        /// whatever came back, so check error before trusting the value.
        /// </summary>
        public string GetMACAddr(out int error)
        {
            string value = Convert.ToString(
                OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_MACAddr", GetOpcInterfaceParameter("MACAddr"), out error));
            return value;
        }

        public void SetMACAddr(string value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_MACAddr", GetOpcInterfaceParameter("MACAddr"), value, out error);
        }

        public string GetNetParams(out int error)
        {
            // Unlike the other getters this calls ToString directly, so a null result throws
            // instead of becoming an empty string.
            string value = OpcInterfaceManager
                .ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_NetParams", GetOpcInterfaceParameter("NetParams"), out error).ToString();
            return value;
        }

        public void SetNetParams(string value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_NetParams", GetOpcInterfaceParameter("NetParams"), value, out error);
        }

        public bool GetAdjustClock(out int error)
        {
            bool value = Convert.ToBoolean(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_AdjustClock", GetOpcInterfaceParameter("AdjustClock"), out error));
            return value;
        }

        public void SetAdjustClock(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_AdjustClock", GetOpcInterfaceParameter("AdjustClock"), value, out error);
        }

        public bool GetKeepAliveOn(out int error)
        {
            bool value = Convert.ToBoolean(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_KeepAliveOn", GetOpcInterfaceParameter("KeepAliveOn"), out error));
            return value;
        }

        public void SetKeepAliveOn(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_KeepAliveOn", GetOpcInterfaceParameter("KeepAliveOn"), value, out error);
        }

        /// <summary>
        /// The address is carried as a single Int32; the byte order is set by the configuration
        /// interface.
        /// </summary>
        public int GetIPAddr(out int error)
        {
            int value = Convert.ToInt32(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_IPAddr", GetOpcInterfaceParameter("IPAddr"), out error));
            return value;
        }

        /// <summary>
        /// Where the value lives depends on the process architecture: AMD64 keeps it in metadata as
        /// "true"/"false", and other architectures keep it in a registry value as "YES"/"NO".
        /// </summary>
        public bool GetLLDPstate(out int error)
        {
            bool isEnabled;
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                var result = EpaApiManager.PgspGetMetaData(Unit, "data", null, "LLDP", out error);
                // Null is not checked, so a failed lookup that returns null throws here.
                isEnabled = ("true" == result.ToLower());
            }
            else
            {
                var result = EpaApiManager.PgspGetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Active", out error);
                isEnabled = ("YES" == result);
            }

            return isEnabled;
        }

        public void SetLLDPstate(bool value, out int error)
        {
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                var strv = value ? "true" : "false";
                EpaApiManager.PgspSetMetaData(Unit, null, "LLDP", strv, "bool", out error);
            }
            else
            {
                var strv = value ? "YES" : "NO";
                EpaApiManager.PgspSetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Active", strv, out error);
            }
        }

        /// <summary>
        /// The stored flag marks the fieldbus as disabled, so the state is inverted: a stored
        /// "true" or "YES" means off.
        /// </summary>
        public bool GetPNIOstate(out int error)
        {
            bool isEnabled;
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                var result = EpaApiManager.PgspGetMetaData(Unit, "data", null, "TCP_Adapter", out error);
                // This is inverted, so anything other than "true", including a missing value,
                // reads as enabled.
                isEnabled = !("true" == result.ToLower());
            }
            else
            {
                var result = EpaApiManager.PgspGetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Disabled", out error);
                isEnabled = !("YES" == result);
            }

            return isEnabled;
        }

        public void SetPNIOstate(bool value, out int error)
        {
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // The value is written inverted to match the disabled flag that GetPNIOstate reads
                // back.
                var strv = value ? "false" : "true";
                EpaApiManager.PgspSetMetaData(Unit, null, "TCP_Adapter", strv, "bool", out error);
            }
            else
            {
                var strv = value ? "NO" : "YES";
                // This uses the LLDP registry key path, the same path as the LLDP state, with a
                // different value name.
                EpaApiManager.PgspSetRegKey(@"SOFTWARE\Siemens\SINEC\LLDP", Unit, "Disabled", strv, out error);
            }
        }

        public void SetIPAddr(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_IPAddr", GetOpcInterfaceParameter("IPAddr"), value, out error);
        }

        public int GetSubnetMask(out int error)
        {
            int value = Convert.ToInt32(
                OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_SubnetMask", GetOpcInterfaceParameter("SubnetMask"), out error));
            return value;
        }

        public void SetSubnetMask(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_SubnetMask", GetOpcInterfaceParameter("SubnetMask"), value, out error);
        }

        public int GetDefaultGateway(out int error)
        {
            int value = Convert.ToInt32(
                OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_DefaultGateway", GetOpcInterfaceParameter("DefaultGateway"), out error));
            return value;
        }

        public void SetDefaultGateway(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_DefaultGateway", GetOpcInterfaceParameter("DefaultGateway"), value, out error);
        }
        #region Firmware Related

        /// <summary>
        /// Writes to EP1613, while the firmware reads below go to DIAG1613.
        /// </summary>
        public void SetFWLoad(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613, "OPC_CP1613_FW_Load", GetOpcInterfaceParameter("FW_Load"), value, out error);
        }

        public string GetFW_MACAddr(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_FW_MACAddr", GetOpcInterfaceParameter("Diagnosis.FW_MACAddr"), out error));
            return value;
        }
        public string GetFW_NetParams(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_FW_NetParams", GetOpcInterfaceParameter("Diagnosis.FW_NetParams"), out error));
            return value;
        }

        public string GetFW_TimeDate(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_FW_TimeDate", GetOpcInterfaceParameter("Diagnosis.FW_TimeDate"), out error));
            return value;
        }

        public string GetHW_Version(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_HW_Version", GetOpcInterfaceParameter("Diagnosis.HW_Version"), out error));
            return value;
        }

        public string GetFW_Version(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_FW_Version", GetOpcInterfaceParameter("Diagnosis.FW_Version"), out error));
            return value;
        }

        public string GetFile_Version(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_File_Version", GetOpcInterfaceParameter("Diagnosis.File_Version"), out error));
            return value;
        }

        public void SetFW_ReadTrace(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_FW_ReadTrace", GetOpcInterfaceParameter("Diagnosis.FW_ReadTrace"), value, out error);
        }

        public string GetTraceFile(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceFile", GetOpcInterfaceParameter("Diagnosis.TraceFile"), out error));
            return value;
        }

        public void SetTraceFile(string value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceFile", GetOpcInterfaceParameter("Diagnosis.TraceFile"), value, out error);
        }

        public int GetTraceFlags(out int error)
        {
            int value = Convert.ToInt32(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceFlags", GetOpcInterfaceParameter("Diagnosis.TraceFlags"), out error));
            return value;
        }

        public void SetTraceFlags(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceFlags", GetOpcInterfaceParameter("Diagnosis.TraceFlags"), value, out error);
        }

        public int GetTraceLen(out int error)
        {
            int value = Convert.ToInt32(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceLen", GetOpcInterfaceParameter("Diagnosis.TraceLen"), out error));
            return value;
        }

        public void SetTraceLen(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_TraceLen", GetOpcInterfaceParameter("Diagnosis.TraceLen"), value, out error);
        }

        public string GetDrv_Version(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_Drv_Version", GetOpcInterfaceParameter("Diagnosis.Drv_Version"), out error));
            return value;
        }

        public string GetTemperature(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_Temperature", GetOpcInterfaceParameter("Diagnosis.Temperature"), out error));
            return value;
        }

        public string GetPowerOnTime(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1613_PowerOnTime", GetOpcInterfaceParameter("Diagnosis.PowerOnTime"), out error));
            return value;
        }

        #endregion

        #region Flash Related

        public string GetFW_CP1628_Flash_MACAddr(out int error)
        {
            string value = Convert.ToString(
               OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAG1613, "OPC_CP1628_Flashed_MACAddresses", GetOpcInterfaceParameter("Diagnosis.FW_CP1628_Flash_MACAddr"), out error));
            return value;
        }
        #endregion // Flash Related

        /// <summary>
        /// Throws if the adapter has no hardware IDs. Only the first ID is queried.
        /// </summary>
        public EthernetDeviceDetails GetDeviceDetails()
        {
            var hardwareIds = CPUtilities.GetDeviceHardwareIDs(Adapter);
            if (hardwareIds == null || hardwareIds.Count == 0)
                throw new Exception("DEVICE_DETAILS_ERROR");

            string pnpDeviceId = CPUtilities.GetPnpDeviceId(Adapter);

            // Checks instance indexes 0 to 9 and returns the first whose instance ID matches the
            // PnP device ID exactly. If none of the ten match, it returns null.
            for (int i = 0; i < 10; i++)
            {
                var currentDeviceDetails = S7EpaApiWrapper.Instance.GetDeviceDetails(hardwareIds[0], Adapter, i);

                if (currentDeviceDetails != null && currentDeviceDetails.InstanceId.Equals(pnpDeviceId, StringComparison.InvariantCulture))
                    return currentDeviceDetails;
            }

            return null;
        }

        // Default name from CP#
        internal string GetCompleteName()
        {
            EthernetDeviceDetails deviceDetails;
            try
            {
                deviceDetails = this.GetDeviceDetails();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (deviceDetails != null)
                return deviceDetails.Name;

            return string.Empty;
        }
    }
}
