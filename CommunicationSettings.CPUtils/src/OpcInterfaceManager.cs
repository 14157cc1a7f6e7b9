namespace CommunicationSettings.CPUtils
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using Siemens.Common;
    using Siemens.Common.Trace;

    /// <summary>
    /// Device libraries that serve the OPC items of the cards; each is loaded as "&lt;name&gt;.DLL".
    /// </summary>
    public enum OpcInterfaceDlls
    {
        EP1613,
        DIAG1613,
        DIAGDISP,
        EPDIAGEX,
        S7_SR,
        SNNETCFG,
        EP5613,
        EP5711,
        EP5612,
        EPPCADAPTERA2
    }

    /// <summary>
    /// Reads and writes OPC items through the entry points of the device libraries. Every entry
    /// point has the form
    /// <c>int fn(int write, const char* item, const char* value, char* reply, int replySize)</c>:
    /// write 0 reads the item into reply, write 1 sets it to value and puts the device's answer
    /// into reply; the return value is 0 or the device's error code.
    /// </summary>
    public static class OpcInterfaceManager
    {
        /// <summary>
        /// Returned as error when the library or the entry point cannot be found.
        /// </summary>
        public const int ERROR_NO_ENTRY_POINT = -1;

        private const int REPLYSIZE = 8192;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int OpcItemFunction(int write, string item, string value, StringBuilder reply, int replySize);

        private static readonly Dictionary<string, OpcItemFunction> m_functions = new Dictionary<string, OpcItemFunction>();

        /// <summary>
        /// Reads an item. Returns null when error is not 0.
        /// </summary>
        /// <param name="rawText">true: the answer as the device gave it (a string); false: an Int32
        /// or a Boolean where the answer is one, else the string</param>
        public static object ReadFromDll(OpcInterfaceDlls dll, string function, string parameter, out int error, bool rawText = false)
        {
            string reply = Call(dll, function, 0, parameter, null, out error);
            if (reply == null || rawText)
            {
                return reply;
            }
            int number;
            bool boolean;
            if (int.TryParse(reply, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            if (bool.TryParse(reply, out boolean))
            {
                return boolean;
            }
            return reply;
        }

        /// <summary>
        /// Writes an item (the value as invariant text). Returns the device's answer, or null when
        /// error is not 0.
        /// </summary>
        public static object WriteToDll(OpcInterfaceDlls dll, string function, string parameter, object value, out int error)
        {
            return Call(dll, function, 1, parameter, Convert.ToString(value, CultureInfo.InvariantCulture), out error);
        }

        private static string Call(OpcInterfaceDlls dll, string function, int write, string parameter, string value, out int error)
        {
            OpcItemFunction fn = GetFunction(dll, function);
            if (fn == null)
            {
                error = ERROR_NO_ENTRY_POINT;
                return null;
            }
            StringBuilder reply = new StringBuilder(REPLYSIZE);
            error = fn(write, parameter, value, reply, REPLYSIZE);
            LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, error == 0 ? LoggerImpl.L.LEVEL4 : LoggerImpl.L.ERROR,
                "{0}.{1}({2}, {3}) -> [{4}], error={5}", dll, function, write == 0 ? "read" : "write", parameter, reply, error);
            return error == 0 ? reply.ToString() : null;
        }

        private static OpcItemFunction GetFunction(OpcInterfaceDlls dll, string function)
        {
            string key = dll + "." + function;
            lock (m_functions)
            {
                OpcItemFunction fn;
                if (!m_functions.TryGetValue(key, out fn))
                {
                    IntPtr hModule = Kernel32.LoadLibrary(dll + ".DLL");
                    IntPtr proc = hModule == IntPtr.Zero ? IntPtr.Zero : Kernel32.GetProcAddress(hModule, function);
                    if (proc == IntPtr.Zero)
                    {
                        LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "*{0}: no entry point {1}", dll, function);
                        return null;
                    }
                    fn = (OpcItemFunction)Marshal.GetDelegateForFunctionPointer(proc, typeof(OpcItemFunction));
                    m_functions[key] = fn;
                }
                return fn;
            }
        }
    }
}
