namespace CommunicationSettings.CPUtils
{
    #region Using
    
    using System;
    using System.Collections.Generic;
    using Siemens.Common.Trace;
    using CommunicationSettings.CPUtils.S7Interfaces;    
    
    #endregion

    #region CP

    /// <summary>
    /// Profibus CP
    /// </summary>
    public class CPPB : CP
    {
        private LogDevicePB m_ProfibusLogDevice;
        private List<string> m_Profiles = new List<string>() { "DP", "Uni", "Std", "User" };

        /// <summary>
        /// standard profiles for profibus
        /// </summary>
        public List<string> Profiles
        {
            get
            {
                return m_Profiles;
            }
        }

        /// <summary>
        /// profibus log device of the CP
        /// </summary>
        public LogDevicePB ProfibusLogDevice
        {
            get
            {
                return m_ProfibusLogDevice;
            }
            internal set
            {
                m_ProfibusLogDevice = value;
            }
        }

        /// <summary>
        /// activated Profibus LogDevicePB
        /// </summary>
        public override LogDevice ActiveLogDevice
        {
            get
            {
                // Adapter Advanced Log Device handling
                if (IsAdapterCp && DeviceType != DeviceType.PCAdapterUsbA2)
                {
                    // Adapter CPs other than the PCAdapterUsbA2 type always report their first log
                    // device; this throws if m_LogDevices is empty.
                    return m_LogDevices[0];
                }
                else
                {
                    // A device counts as active only when GetIsActive succeeds and reports 0; any
                    // other value means inactive here.
                    int error;

                    // The Profibus log device is tried first, so it wins over other active devices
                    // in the list.
                    if (ProfibusLogDevice != null)
                    {
                        // Exceptions from the activity query are swallowed so that one failing
                        // device does not stop the search.
                        try
                        {
                            if (ProfibusLogDevice.GetIsActive(out error) && error == 0)
                            {
                                return ProfibusLogDevice;
                            }
                        }
                        catch
                        {
                        }
                    }

                    foreach (var logDev in m_LogDevices)
                    {
                        try
                        {
                            // The cast assumes every entry in m_LogDevices is a LogDevicePB; any
                            // other type throws and is skipped by the empty catch.
                            if (((LogDevicePB)logDev).GetIsActive(out error) && error == 0)
                            {
                                return logDev;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // When nothing reports active, the Profibus log device is returned, which may
                    // be null if it was never set.
                    Siemens.Common.Trace.Logger.LogError("Active device could not be found.(Maybe DVD is fresh installed) Returns Profibus by default. device:{0}", this.DisplayName);
                    return ProfibusLogDevice;
                }
            }
        }

        /// <summary>
        /// Create a PBCP with needed parameters
        /// </summary>
        /// <param name="name">DeviceNames CP (Name in Unit Hive)</param>
        /// <param name="board">Number of Port on SpsPc (give 0 for Standard)</param>
        /// <param name="deviceId">deviceID of the Device (not used for Standard or Adapter)(should have length:0, 1 or 3)</param>
        /// <param name="device">CardName (give "" for Standard or Adapter)</param>
        /// <param name="adapter">MACAdress of a Adapter (not for a Standard)</param>        
        public CPPB(string name, int board, string deviceId, string device, string adapter)
            : base(name, board, deviceId, device, adapter)
        {
        }

        /// <summary>
        /// Get the supported Baudrates of the CP and profile
        /// </summary>
        /// <param name="profile">profile to check Baudrates for</param>
        /// <param name="type">LogDevice</param>
        /// <returns>List of Baudrates</returns>        
        public List<BaudRateEnum> GetBaudrates(BusProfile profile, LogDeviceType type = LogDeviceType.Unknown)
        {
            List<BaudRateEnum> baudrates = new List<BaudRateEnum>();
            int error;
            string pn;

            // MPI log devices query the "MPI" profile name instead of the bus profile.
            if (type == LogDeviceType.Mpi)
            {
                pn = "MPI";
            }
            else
            {
                pn = profile.ToString();
            }

            // get baudrates of pn-profile
            string request = string.Format("CFG:[Units.{0}.Profiles.{1}.Baudrates]{{Unit[{2}]={{{3}}}DeviceID[{4}]={{{5}}}}}", Name, pn, Adapter.Length, Adapter, DeviceId.Length, DeviceId);
            string strBaudrates = OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_GetProfileBaudrateList", request, out error, true) as string;

            // A null reply or any nonzero error falls back to a fixed list instead of returning an
            // empty one.
            if (strBaudrates == null || error != 0)
            {
                // supported settings are all (except unknown).
                foreach (int baudrate in new List<int> { 0, 1, 12, 2, 3, 4, 7, 8, 10, 11 })
                {
                    baudrates.Add((BaudRateEnum)baudrate);
                }
            }
            else
            {
                // Supported baudrates were found
                // converting the semicolon separated Baudrates to a list of Baudrates 
                foreach (string baudrate in strBaudrates.Split(';'))
                {
                    int result;

                    if (!string.IsNullOrEmpty(baudrate) && int.TryParse(baudrate, out result) && Enum.IsDefined(typeof(BaudRateEnum), result))
                    {
                        baudrates.Add((BaudRateEnum)result);
                    }
                }
            }

            return baudrates;
        }

        /// <summary>
        /// get value of tracetofile for this CP (info in dataspace)
        /// </summary>
        /// <param name="error">out_ errorvalue</param>
        /// <returns>value of CFG:[UNit.X....]</returns>
        public bool GetTraceToFile(out int error)
        {
            // The key is the same fixed DP trace key for every CP, so the setting is shared across
            // instances.
            return Convert.ToBoolean(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPDIAGEX, "OPC_TrcWrite2File", "CFG:[DP.Protocol.Softnet.Trace.TraceToFile]", out error, true));
        }

        /// <summary>
        /// set value of tracetofile for this CP (info in dataspace)
        /// </summary>
        /// <param name="value">set_true_or_false</param>
        /// <param name="error">out_ errorvalue</param>
        public void SetTraceToFile(bool value, out int error)
        {
            OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EPDIAGEX, "OPC_TrcWrite2File", "CFG:[DP.Protocol.Softnet.Trace.TraceToFile]", value, out error);
        }
    }
    #endregion
}
