/*
 * Reads and writes the configuration and diagnosis settings of one Ethernet logical device, mostly
 * as getter and setter pairs. Most members call OpcInterfaceManager with a DLL, an exported
 * function name and a parameter that GetOPCInterfaceParameter builds from a key, then convert the
 * returned value with Convert. The IeAutoPgZug pair goes through EpaApiManager keyed by m_name.
 * The PG address and modem members go through the S7EpaApiWrapper singleton keyed by Name. Most
 * calls hand back the underlying status code through an out parameter or a return value.
 */
using System;
using System.Collections.Generic;
using CommunicationSettings.CPUtils.S7Interfaces;

namespace CommunicationSettings.CPUtils
{
    public class LogDeviceIE : LogDevice
    {
        public LogDeviceIE(string name, CP cp, int index)
            : base(name, cp, index)
        {
        }

        public void Test(bool value, out int error)
        {
            // Uses the key "Diagnosis.Test", which SetSNTIE_Test also uses, but against the
            // DIAG1613 DLL and its own function, so the two calls reach different targets.
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAG1613,
                "OPC_CP1613_Test",
                GetOPCInterfaceParameter("Diagnosis.Test"),
                value, out error);
        }

        public int GetSRInitTest(out int error)
        {
            // Read and write use the same DLL, function and key, so a value written by
            // SetSRInitTest is read back here; a null result converts to 0.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.S7_SR,
                "SR_CfgDiag",
                GetOPCInterfaceParameter("Diagnosis.SRInitTest"), out error));
        }
        public void SetSRInitTest(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.S7_SR,
                "SR_CfgDiag",
                GetOPCInterfaceParameter("Diagnosis.SRInitTest"),
                value, out error);
        }

        public string GetSRDllVersion(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.S7_SR,
                "SR_CfgDiag",
                GetOPCInterfaceParameter("Diagnosis.SRDllVers"), out error));
        }

        public void Reboot(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP1613,
                "OPC_CP1613_Reboot",
                GetOPCInterfaceParameter("Reboot"),
                value, out error);
        }

        public bool GetIsConnectionOpen(out int error)
        {
            // Convert.ToBoolean turns a null result into false, so a failed read can look like a
            // closed connection; check error to tell them apart.
            return Convert.ToBoolean(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.EP1613,
                "OPC_CP1613_IsConnOpen",
                GetOPCInterfaceParameter("Diagnosis.ConnectionOpen"), out error));
        }


        public int GetCnRqTimeout(out int error)
        {
            // The SNNETCFG settings below share the function "SNIETcpCfg" and differ only in the
            // parameter key.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("CnRqTimeout"), out error));
        }

        public void SetCnRqTimeout(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("CnRqTimeout"), value, out error);
        }

        public bool GetIeAutoPgZug(out int error)
        {
            var value = EpaApiManager.GetLogDeviceValue(m_name, "IeAutoPgZug", out error);
            // The test ignores case only for "no" and "false", while "0" must match exactly; for
            // example "NO" and "false" give false, "YES" and "1" give true, and any other text
            // counts as true.
            if (value.ToLower() == "no" || value.ToLower() == "false" || value == "0")
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool SetIeAutoPgZug(bool value, out int error)
        {
            string enableValue = string.Empty;

            // The stored spelling depends on the process architecture: under AMD64 true is written
            // as "true", otherwise as "YES"; GetIeAutoPgZug accepts both spellings.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                enableValue = value ? "true" : "false";
            }
            else
            {
                enableValue = value ? "YES" : "NO";
            }
            EpaApiManager.SetLogDeviceValue(m_name, "IeAutoPgZug", enableValue, out error);
            // Always returns true, so the outcome of the write is only visible in error.
            return true;
        }

        public int GetKeepAliveTime(out int error)
        {
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("KeepAliveTime"), out error));
        }

        public void SetKeepAliveTime(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("KeepAliveTime"), value, out error);
        }

        public int GetKeepAliveDefault(out int error)
        {
            // This default has no setter here; it is read-only through this class.
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("KeepAliveDefault"), out error));
        }

        public int GetFastACK(out int error)
        {
            return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("FastACK"), out error));
        }

        public void SetFastACK(int value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.SNNETCFG,
                "SNIETcpCfg",
                GetOPCInterfaceParameter("FastACK"), value, out error);
        }

        public void SetSNTIE_Test(bool value, out int error)
        {
            // Same key as Test, but sent to DIAGDISP through "OPC_SNTIE_Test".
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAGDISP,
                "OPC_SNTIE_Test",
                GetOPCInterfaceParameter("Diagnosis.Test"),
                value, out error);
        }

        /// <summary>
        /// Get S7OnTcp version from diagnosis sheet
        /// </summary>
        public string GetS7OnTcpVersion(out int error)
        {
            // Uses the function "SNIETcpCfgDiag" rather than "SNIETcpCfg", which the settings
            // above use.
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(
                    OpcInterfaceDlls.SNNETCFG,
                    "SNIETcpCfgDiag",
                    GetOPCInterfaceParameter("Diagnosis.S7OnTcpVersion"), out error));
        }

        public string GetFW_Version(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.DIAGDISP,
                "OPC_SNTIE_FW_Version",
                GetOPCInterfaceParameter("Diagnosis.FW_Version"), out error));
        }

        public string GetMACAddr(out int error)
        {
            return Convert.ToString(OpcInterfaceManager.ReadFromDll(
                OpcInterfaceDlls.DIAGDISP,
                "OPC_SNTIE_MACAddr",
                GetOPCInterfaceParameter("Diagnosis.MACAddr"), out error));
        }

        public List<IePgAddress> GetPgAddressList(out int error)
        {
            List<IePgAddress> PGIPAddressList;
            // The wrapper's return value becomes error, and the table comes back through its out
            // parameter, so check error before using the list.
            error = S7EpaApiWrapper.Instance.GetIePgAddressTable(Name, out PGIPAddressList);
            return PGIPAddressList;
        }

        public void DeletePGIPAddress(int pgIndex, out int error)
        {
            // pgIndex selects the entry to delete; the status from the wrapper is passed through
            // as error.
            error = S7EpaApiWrapper.Instance.DeletePGIPAddress(Name,
                pgIndex);
        }

        //Modem Settings
        public ModemInfo GetModemInfo()
        {
            // Gives no error code, so the caller only gets whatever the wrapper returns.
            return S7EpaApiWrapper.Instance.GetModemInfo(this.Name);
        }

        public int SetModemInfo(string lastModem, string lastLocation, List<LocationInfo> locations, bool useCallback)
        {
            // The wrapper's return value is passed to the caller unchanged as the status of the
            // write.
            return S7EpaApiWrapper.Instance.SetModemInfo(this.Name, lastModem, lastLocation, locations, useCallback);
        }

        public void EditModemLocations(IntPtr hwnd)
        {
            // Unlike the other members, this call and EditModem pass no device name, only the
            // window handle (and the modem id for EditModem).
            S7EpaApiWrapper.Instance.EditModemLocations(hwnd);
        }

        public void EditModem(IntPtr hwnd, int modemId)
        {
            S7EpaApiWrapper.Instance.EditModem(hwnd, modemId);
        }
    }
}
