namespace CommunicationSettings.CPUtils.S7Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Siemens.Common;
    using Siemens.Common.Trace;

    /// <summary>
    /// Name and PnP instance id of a network adapter.
    /// </summary>
    public class EthernetDeviceDetails
    {
        public string Name { get; set; }
        public string InstanceId { get; set; }
    }

    /// <summary>
    /// One row of the PG address table of an Ethernet log device.
    /// </summary>
    public class IePgAddress
    {
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// A dialing location of the modem settings.
    /// </summary>
    public class LocationInfo
    {
        public string Name { get; set; }
        public string AreaCode { get; set; }
    }

    /// <summary>
    /// Modem settings of a log device.
    /// </summary>
    public class ModemInfo
    {
        public string LastModem { get; set; }
        public string LastLocation { get; set; }
        public List<LocationInfo> Locations { get; set; }
        public bool UseCallback { get; set; }
    }

    /// <summary>
    /// What the configuration says about one log device parameter.
    /// </summary>
    public class ParameterDescription
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string DefaultValue { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
    }

    /// <summary>
    /// The EPA API answered with an error code or a value the caller cannot use.
    /// </summary>
    public class UnexpectedEpaApiResponseException : Exception
    {
        public int ErrorCode { get; private set; }

        public UnexpectedEpaApiResponseException(int errorCode)
            : base("Unexpected EPA API response: " + errorCode)
        {
            ErrorCode = errorCode;
        }

        public UnexpectedEpaApiResponseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Calls of the EPA API (the same library as EpaApiManager loads) that EpaApiManager does not
    /// hold. Temporary log devices are copies made through EpaApiManager; only those are deleted.
    /// </summary>
    public sealed class S7EpaApiWrapper
    {
        private const int MAXPATHSIZE = 260;
        private const int MAXLISTSIZE = 4096;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int DeviceGetDetailsFn(string hardwareId, string adapter, int instance, StringBuilder name, int nameSize, StringBuilder instanceId, int instanceIdSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ListGetFn(string logDevice, StringBuilder list, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ParameterListGetFn(string logDevice, string parameter, StringBuilder list, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int RowDeleteFn(string logDevice, int row);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ModemInfoSetFn(string logDevice, string lastModem, string lastLocation, string locations, int useCallback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ModemDialogFn(IntPtr hwnd, int modemId);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int SetBusparamsFn(string logDevice, string baudrate);

        private static readonly S7EpaApiWrapper m_instance = new S7EpaApiWrapper();

        private readonly IntPtr m_module;
        private readonly HashSet<string> m_temporaryLogDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int m_temporaryCount;

        public static S7EpaApiWrapper Instance
        {
            get { return m_instance; }
        }

        private S7EpaApiWrapper()
        {
            string path = "s7epaapi.dll";
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                path = Path.Combine(CPUtilities.GetSimaticOAMPath() ?? string.Empty, @"bin\s7epaapi64x.dll");
            }
            m_module = Kernel32.LoadLibrary(path);
            if (m_module == IntPtr.Zero)
            {
                LoggerImpl.LOG3(LoggerImpl.I.EpaApi, LoggerImpl.C.General, LoggerImpl.L.ERROR, "**S7EpaApiWrapper: could not load {0}", path);
            }
        }

        private T Fn<T>(string name) where T : class
        {
            IntPtr proc = m_module == IntPtr.Zero ? IntPtr.Zero : Kernel32.GetProcAddress(m_module, name);
            if (proc == IntPtr.Zero)
            {
                throw new UnexpectedEpaApiResponseException("EPA API function missing: " + name);
            }
            return Marshal.GetDelegateForFunctionPointer(proc, typeof(T)) as T;
        }

        /// <summary>
        /// The instance-th adapter with this hardware id; null when there is none.
        /// </summary>
        public EthernetDeviceDetails GetDeviceDetails(string hardwareId, string adapter, int instanceId)
        {
            StringBuilder name = new StringBuilder(MAXPATHSIZE);
            StringBuilder id = new StringBuilder(MAXPATHSIZE);
            int error = Fn<DeviceGetDetailsFn>("DeviceGetDetails")(hardwareId, adapter, instanceId, name, MAXPATHSIZE, id, MAXPATHSIZE);
            if (error != 0)
            {
                return null;
            }
            return new EthernetDeviceDetails { Name = name.ToString(), InstanceId = id.ToString() };
        }

        public int GetIePgAddressTable(string logDevice, out List<IePgAddress> addresses)
        {
            StringBuilder list = new StringBuilder(MAXLISTSIZE);
            int error = Fn<ListGetFn>("IePgAddressTableGet")(logDevice, list, MAXLISTSIZE);
            addresses = new List<IePgAddress>();
            foreach (string row in Split(list.ToString(), ';'))
            {
                addresses.Add(new IePgAddress { IpAddress = row });
            }
            return error;
        }

        public int DeletePGIPAddress(string logDevice, int row)
        {
            return Fn<RowDeleteFn>("IePgAddressTableDelete")(logDevice, row);
        }

        /// <summary>
        /// Null when the log device has no modem settings.
        /// </summary>
        public ModemInfo GetModemInfo(string logDevice)
        {
            StringBuilder text = new StringBuilder(MAXLISTSIZE);
            if (Fn<ListGetFn>("ModemInfoGet")(logDevice, text, MAXLISTSIZE) != 0)
            {
                return null;
            }
            // lastModem \n lastLocation \n useCallback(0/1) \n name=areacode;name=areacode
            string[] lines = (text.ToString() + "\n\n\n").Split('\n');
            ModemInfo info = new ModemInfo { LastModem = lines[0], LastLocation = lines[1], UseCallback = lines[2] == "1", Locations = new List<LocationInfo>() };
            foreach (string location in Split(lines[3], ';'))
            {
                int eq = location.IndexOf('=');
                info.Locations.Add(new LocationInfo { Name = eq < 0 ? location : location.Substring(0, eq), AreaCode = eq < 0 ? string.Empty : location.Substring(eq + 1) });
            }
            return info;
        }

        public int SetModemInfo(string logDevice, string lastModem, string lastLocation, List<LocationInfo> locations, bool useCallback)
        {
            List<string> list = new List<string>();
            foreach (LocationInfo location in locations ?? new List<LocationInfo>())
            {
                list.Add(location.Name + "=" + location.AreaCode);
            }
            return Fn<ModemInfoSetFn>("ModemInfoSet")(logDevice, lastModem, lastLocation, string.Join(";", list), useCallback ? 1 : 0);
        }

        /// <summary>
        /// Opens the host's dialog for the dialing locations.
        /// </summary>
        public void EditModemLocations(IntPtr hwnd)
        {
            Fn<ModemDialogFn>("ModemEditLocations")(hwnd, 0);
        }

        /// <summary>
        /// Opens the host's dialog for one modem.
        /// </summary>
        public void EditModem(IntPtr hwnd, int modemId)
        {
            Fn<ModemDialogFn>("ModemEdit")(hwnd, modemId);
        }

        public int GetParameterDescription(string logDevice, string parameter, out ParameterDescription description)
        {
            StringBuilder text = new StringBuilder(MAXPATHSIZE);
            int error = Fn<ParameterListGetFn>("LogDeviceGetParameterDescription")(logDevice, parameter, text, MAXPATHSIZE);
            description = null;
            if (error == 0)
            {
                // type;default;min;max
                string[] fields = (text.ToString() + ";;;").Split(';');
                description = new ParameterDescription { Name = parameter, Type = fields[0], DefaultValue = fields[1], MinValue = fields[2], MaxValue = fields[3] };
            }
            return error;
        }

        /// <summary>
        /// The values allowed for a parameter of this log device, as "text/value" entries; empty
        /// when the configuration has none.
        /// </summary>
        public List<string> GetMostSpecializedList(string logDevice, string parameter)
        {
            StringBuilder text = new StringBuilder(MAXLISTSIZE);
            if (Fn<ParameterListGetFn>("LogDeviceGetMostSpecializedList")(logDevice, parameter, text, MAXLISTSIZE) != 0)
            {
                return new List<string>();
            }
            return Split(text.ToString(), ';');
        }

        /// <summary>
        /// Sets the baud rate and the bus parameters that go with it and the log device's profile.
        /// Returns 1 when the configuration has no bus parameters for them.
        /// </summary>
        public int LogDeviceSetBusparams(string logDevice, string baudrate)
        {
            return Fn<SetBusparamsFn>("LogDeviceSetBusparams")(logDevice, baudrate);
        }

        /// <summary>
        /// Copies the log device to a new hidden name for trying out values.
        /// </summary>
        public int CreateTemporaryLogDevice(string logDevice, out string temporaryLogDevice)
        {
            int error;
            lock (m_temporaryLogDevices)
            {
                temporaryLogDevice = logDevice + ".TMP" + (++m_temporaryCount);
                EpaApiManager.LogDeviceCopy(logDevice, temporaryLogDevice, out error);
                if (error == 0)
                {
                    m_temporaryLogDevices.Add(temporaryLogDevice);
                }
            }
            return error;
        }

        /// <summary>
        /// Deletes a log device that CreateTemporaryLogDevice made; any other name is left alone
        /// and answered with 1.
        /// </summary>
        public int DeleteTemporaryLogDevice(string temporaryLogDevice)
        {
            int error;
            lock (m_temporaryLogDevices)
            {
                if (temporaryLogDevice == null || !m_temporaryLogDevices.Contains(temporaryLogDevice))
                {
                    return 1;
                }
                EpaApiManager.LogDeviceDel(temporaryLogDevice, out error);
                if (error == 0)
                {
                    m_temporaryLogDevices.Remove(temporaryLogDevice);
                }
            }
            return error;
        }

        private static List<string> Split(string text, char separator)
        {
            return new List<string>(text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
