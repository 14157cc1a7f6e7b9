using System;
using System.Collections.Generic;
using Siemens.Common.Localization;
using Siemens.Common.Trace;

namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Holds one set of bus parameter values; the class only stores them and checks no range and no
    /// consistency between them.
    /// </summary>
    public class BusParameters
    {
        #region public properties
        public int BPTSlot { get; set; }
        public int BPMinTsdr { get; set; }
        public int BPMaxTsdr { get; set; }
        public int BPTset { get; set; }
        public int BPTqui { get; set; }
        public int BPGapFactor { get; set; }
        public int BPRetryLimit { get; set; }
        public int BPTrdy { get; set; }
        public int BPTid1 { get; set; }
        public int BPTid2 { get; set; }
        public int BPTtr { get; set; }
        #endregion

        #region constructors
        /// <summary>
        /// Arguments map one to one, in order, onto the properties of the same name.
        /// </summary>
        public BusParameters(int bPTSlot, int bPMinTsdr, int bPMaxTsdr, int bPTset, int bPTqui, int bPGapFactor, int bPRetryLimit, int bPTrdy, int bPTid1, int bPTid2, int bPTtr)
        {
            BPTSlot = bPTSlot;
            BPMinTsdr = bPMinTsdr;
            BPMaxTsdr = bPMaxTsdr;
            BPTset = bPTset;
            BPTqui = bPTqui;
            BPGapFactor = bPGapFactor;
            BPRetryLimit = bPRetryLimit;
            BPTrdy = bPTrdy;
            BPTid1 = bPTid1;
            BPTid2 = bPTid2;
            BPTtr = bPTtr;
        }

        /// <summary>
        /// Leaves every value at zero so the caller can fill the properties one by one.
        /// </summary>
        public BusParameters()
        {}
        #endregion
    }

    /// <summary>
    /// Encapsulates all information about the CP.
    /// </summary>
    public class CP
    {
        #region Fields
        /// <summary>
        /// Display names are capped at this length; GetDisplayName cuts longer names and adds "..."
        /// to mark the cut.
        /// </summary>
        private const int c_MaxDisplayName = 150;

        protected string m_Name;
        protected int m_Board;
        protected string m_DeviceId;
        protected string m_Device;
        protected string m_Adapter;
        protected List<LogDevice> m_LogDevices;

        private string m_Unit;
        private string hwId;

        private string m_deviceName;
        #endregion

        /// <summary>
        /// Worked out again from DeviceType on every read; nothing is cached.
        /// </summary>
        public bool IsRestartable
        {
            get
            {
                return CPUtilities.IsRestartable(DeviceType);
            }
        }

        /// <summary>
        /// True only for the listed programming adapter types. PCAdapterUsbA2 is listed here but
        /// has no case in GetDisplayName, so its display name falls back to Device.
        /// </summary>
        public bool IsAdapterCp
        {
            get
            {
                if (DeviceType.Equals(DeviceType.PCAdapter) ||
                    DeviceType.Equals(DeviceType.TSAdapter) ||
                    DeviceType.Equals(DeviceType.TSAdapterIE) ||
                    DeviceType.Equals(DeviceType.USB) ||
                    DeviceType.Equals(DeviceType.PCAdapterUsbA2))
                {
                    return true;
                }
                return false;
            }
        }

        public string Unit
        {
            get
            {
                // Looked up once and cached. A failed lookup leaves m_Unit at whatever came back,
                // and that value is cached too, so the lookup is not retried.
                if (m_Unit == null)
                {
                    // These types have no PST subdevice entry to read, so their unit is the
                    // adapter string.
                    if (!IsSoftNet && !IsProfibusCP && !IsAdapterCp)
                    {
                        int ret;

                        // Needs at least one log device, because ActiveLogDevice indexes element
                        // 0.
                        m_Unit = EpaApiManager.GetLogDeviceValue(ActiveLogDevice.Name + "\\Subdevices\\PST", "Unit", out ret);

                        Logger.Log("CP unit taken form subdevices : {0}", m_Unit);
                        // The error is only logged; callers get no signal and must handle a null
                        // or empty unit themselves.
                        if (ret != 0)
                        {
                            Logger.Log("Error getting unit {0}", Name);
                        }
                    }
                    else
                    {
                        m_Unit = Adapter;
                        Logger.Log("CP unit taken form Adapter : {0}", m_Unit);
                    }
                }

                return m_Unit;
            }
        }

        public string HWID
        {
            get
            {
                // Read once from the active log device and cached. The return code is ignored, so
                // a failed read is cached as well.
                if (hwId == null)
                {
                    int ret;
                    hwId = EpaApiManager.GetLogDeviceValue(ActiveLogDevice.Name, "HardwareID", out ret);
                }
                return hwId;
            }
        }

        /// <summary>
        /// The black and white list checks both go through HWID, so the first call triggers the
        /// hardware ID lookup.
        /// </summary>
        public bool isCPBlackListed()
        {
            return CPUtilities.isInBlackListedHWIds(HWID);
        }

        public bool isCPWhiteListed()
        {
            return CPUtilities.isInWhiteListedHWIds(HWID);
        }

        public bool IsProfibusCP
        {
            get
            {
                return CPUtilities.IsProfibus(DeviceType);
            }
        }

        #region public properties
        /// <summary>
        /// Always the first entry. It throws if LogDevices is empty, and every path that reads Unit
        /// or HWID depends on it.
        /// </summary>
        public virtual LogDevice ActiveLogDevice
        {
            get { return m_LogDevices[0]; }
        }

        /// <summary>
        /// The list itself is exposed. Replacing it or reordering it changes ActiveLogDevice but
        /// does not reset Unit or HWID once they are cached.
        /// </summary>
        public List<LogDevice> LogDevices
        {
            get { return m_LogDevices; }
            set { m_LogDevices = value; }
        }
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public int Board
        {
            get { return m_Board; }
        }
        /// <summary>
        /// Set once in the public constructor from DeviceId. The internal parameterless constructor
        /// leaves it at the enum default.
        /// </summary>
        public DeviceType DeviceType { get; internal set; }
        public string DeviceId
        {
            get { return m_DeviceId; }
        }
        public string Device
        {
            get { return m_Device; }
        }
        public string Adapter
        {
            get { return m_Adapter; }
        }
        public string DisplayName
        {
            get { return DeviceName; }
        }

        /// <summary>
        /// Built on first read and cached. Later changes to Name, Board or Device are not
        /// reflected.
        /// </summary>
        public string DeviceName
        {
            get
            {
                if(m_deviceName == null)
                {
                    string boardString = string.Empty;
                    m_deviceName = GetDisplayName();

                    // Names are only expanded for Ethernet cards on a non-AMD64 process
                    // environment, and only when GetDisplayName cut them.
                    if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") != "AMD64" && this is CPIE)
                    {
                        if (m_deviceName.EndsWith("...") || m_deviceName.Contains("...<Board"))
                        {
                            string name = "";
                            try
                            {
                                name = (this as CPIE).GetCompleteName();
                            }
                            catch (Exception ex)
                            {
                                // Rethrowing with "throw ex" resets the stack trace; callers see
                                // it start here.
                                throw ex;
                            }

                            if (name != string.Empty)
                            {
                                // Keeps only the text before the first '#'. For example, "CP
                                // 1623#2" becomes "CP 1623".
                                if (name.Contains("#"))
                                    name = name.Substring(0, name.IndexOf('#'));

                                // This test is on m_Device, not on m_deviceName; the board suffix
                                // is taken from the part of the cut name after its last '<'.
                                if (m_Device.Contains("...<Board"))
                                {
                                    var parts = m_deviceName.Split('<');
                                    boardString = "<" + parts[parts.Length - 1];
                                }

                                m_deviceName = name;
                            }
                        }
                    }

                    // Board numbers above 1 get a "(n)" suffix, for example Board 2 gives "CP
                    // 1623(2)". The suffix is skipped when a "<Board" suffix was already carried
                    // over.
                    if (Board > 1 && boardString == string.Empty)
                        boardString = "(" + Board + ")";

                    m_deviceName += boardString;
                }
                return m_deviceName;
            }
        }

        #endregion

        #region constructors

        internal CP()
        {
        }

        /// <summary>
        /// Creates an empty log device list. Callers must add at least one entry before using Unit,
        /// HWID or ActiveLogDevice.
        /// </summary>
        public CP(string name, int board, string deviceId, string device, string adapter)
        {
            m_Name = name;
            m_Board = board;
            m_DeviceId = deviceId;
            m_Device = device;
            m_Adapter = adapter;
            m_LogDevices = new List<LogDevice>();

            DeviceType = CPUtilities.GetDeviceType(m_DeviceId);
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Builds the configuration address with length-prefixed values. For example, Adapter "ab"
        /// and DeviceId "x1" give "...{Unit[2]={ab}DeviceID[2]={x1}}". Adapter and DeviceId must
        /// not be null.
        /// </summary>
        protected string GetOpcInterfaceParameter(string parameter)
        {
            return "CFG:[Units." + Name + "." + parameter
                                        + "]{Unit[" + Adapter.Length + "]={" + Adapter
                                        + "}DeviceID[" + DeviceId.Length + "]={" + DeviceId + "}}"; ;
        }

        /// <summary>
        /// Maps known types to a fixed name and falls back to Device. SNTIE maps to empty on
        /// purpose so it uses Device.
        /// </summary>
        private string GetDisplayName()
        {
            string retString = "";
            switch (DeviceType)
            {
                case DeviceType.CP1613:
                    retString = "CP 1613";
                    break;
                case DeviceType.CP1613A2:
                    retString = "CP 1613 A2";
                    break;
                case DeviceType.CP1623:
                    retString = "CP 1623";
                    break;
                case DeviceType.CP1628:
                    retString = "CP 1628";
                    break;
                case DeviceType.CP1612:
                    retString = "CP 1612";
                    break;
                case DeviceType.CP1616:
                    retString = "CP 1616";
                    break;
                case DeviceType.CP1512:
                    retString = "CP 1512";
                    break;
                case DeviceType.CP1515:
                    retString = "CP 1515";
                    break;
                case DeviceType.CP7515:
                    retString = "CP 7515";
                    break;
                case DeviceType.SNTIE:
                    retString = string.Empty;
                    break;
                //Profibus
                case DeviceType.CP5613:
                    retString = "CP 5613";
                    break;
                case DeviceType.CP5613A2:
                    retString = "CP 5613 A2";
                    break;
                case DeviceType.CP5614A2:
                    retString = "CP 5614 A2";
                    break;
                case DeviceType.CP5613A3:
                    retString = "CP 5613 A3";
                    break;
                case DeviceType.CP5614A3:
                    retString = "CP 5614 A3";
                    break;
                case DeviceType.CP5623:
                    retString = "CP 5623";
                    break;
                case DeviceType.CP5624:
                    retString = "CP 5624";
                    break;
                case DeviceType.CP5611_OR_5621:
                    retString = "CP 5611";
                    break;
                case DeviceType.CP5612:
                    retString = "CP 5612";
                    break;
                case DeviceType.CP5622:
                    retString = "CP 5622";
                    break;
                case DeviceType.CP5511:
                    retString = "CP 5511";
                    break;
                case DeviceType.CP5512:
                    retString = "CP 5512";
                    break;
                case DeviceType.CP5711:
                    retString = "CP 5711";
                    break;
                // Adapters
                case DeviceType.PCAdapter:
                    retString = "PC Adapter";
                    break;
                case DeviceType.TSAdapter:
                    retString = "TS Adapter";
                    break;
                case DeviceType.TSAdapterIE:
                    retString = "TS Adapter IE";
                    break;
                case DeviceType.USB:
                    retString = "USB";
                    break;
                case DeviceType.PcInternal:
                    retString = "PC Internal";
                    break;
                default:
                    retString = "";
                    break;
            }

            if (string.IsNullOrEmpty(retString))
            {
                retString = Device;
            }

            // Anything longer than 147 characters is cut to 144 and gets "...", so the result is
            // at most 147 characters long. This throws if Device is null.
            if (retString.Length >  c_MaxDisplayName - 3)
            {
                retString = retString.Substring(0, c_MaxDisplayName - 6) + "...";
            }

            return retString;
        }

        /// <summary>
        /// True for every type not in this list, including types unknown to the list. The list is
        /// built again on every read.
        /// </summary>
        public bool IsSoftNet
        {
            get
            {
                List<DeviceType> softNetDevices = new List<DeviceType>() { DeviceType.CP1613A2, DeviceType.CP1623, DeviceType.CP1628, DeviceType.CP1613,
                    DeviceType.CP5613, DeviceType.CP5613A2, DeviceType.CP5614A2, DeviceType.CP5613A3, DeviceType.CP5614A3, DeviceType.CP5623, DeviceType.CP5624,
                    DeviceType.PCAdapter, DeviceType.USB };

                if (softNetDevices.Contains(DeviceType))
                    return false;
                else
                    return true;
            }
        }
        #endregion protected methods
    }
}
