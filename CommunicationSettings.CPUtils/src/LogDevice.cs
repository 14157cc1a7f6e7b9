namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Base of the Ethernet and Profibus log devices: one log device of a CP, by its name in the
    /// configuration.
    /// </summary>
    public class LogDevice
    {
        protected string m_name;
        protected CP m_cp;
        private int m_index;
        private LogDeviceType m_type;

        /// <summary>
        /// The type is read from the configuration once, here.
        /// </summary>
        /// <param name="name">log device name</param>
        /// <param name="cp">CP the log device belongs to</param>
        /// <param name="index">1-based index among the CP's log devices of the same type</param>
        public LogDevice(string name, CP cp, int index)
        {
            m_name = name;
            m_cp = cp;
            m_index = index;
            m_type = CPUtilities.GetLogDeviceType(cp.DeviceType, name);
        }

        public string Name
        {
            get { return m_name; }
        }

        public CP CP
        {
            get { return m_cp; }
        }

        public LogDeviceType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// A copy made by the user (enable_delete set), not one the driver installed.
        /// </summary>
        public bool IsCopyLogDevice
        {
            get { return CPUtilities.IsLogDeviceDeletable(m_name); }
        }

        /// <summary>
        /// The type, with "(index)" for the second and later log device of that type.
        /// </summary>
        public virtual string DisplayName
        {
            get { return TypeName; }
        }

        private string TypeName
        {
            get { return m_type + (m_index > 1 ? "(" + m_index + ")" : string.Empty); }
        }

        /// <summary>
        /// Item path of a parameter of this log device for the device libraries: below the CP's
        /// unit by type and index, e.g. "CFG:[Units.CP1623&lt;1&gt;.TcpIp.FastACK]{Unit[n]={...}DeviceID[n]={...}}".
        /// </summary>
        protected string GetOPCInterfaceParameter(string parameter)
        {
            return "CFG:[Units." + m_cp.Name + "." + TypeName + "." + parameter + "]" +
                "{Unit[" + m_cp.Adapter.Length + "]={" + m_cp.Adapter + "}DeviceID[" +
                m_cp.DeviceId.Length + "]={" + m_cp.DeviceId + "}}";
        }
    }
}
