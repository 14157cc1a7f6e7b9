/*
 * Declares static P/Invoke signatures for functions exported by the native s7onlinx64.dll; the
 * class holds no state, and each call goes straight to native code and returns its int result.
 */
namespace CYVITIX.TunnelServices
{
    using System;
    using System.Runtime.InteropServices;

    internal class S7Imports
    {
        /// <summary>
        /// Unicode with LPWStr passes the device name as a null-terminated UTF-16 string.
        /// </summary>
        [DllImport("s7onlinx64.dll", CharSet = CharSet.Unicode)]
        public static extern int SCP_openW([MarshalAs(UnmanagedType.LPWStr)] string device);

        [DllImport("s7onlinx64.dll", CharSet = CharSet.Unicode)]
        public static extern int SCP_open_async([MarshalAs(UnmanagedType.LPWStr)] string device);

        /// <summary>
        /// The caller must allocate the buffer in unmanaged memory and keep it valid during the
        /// call; the ushort length caps a send at 65535 bytes.
        /// </summary>
        [DllImport("s7onlinx64.dll")]
        public static extern int SCP_send(int dllHandle, ushort length, IntPtr buffer);

        /// <summary>
        /// bufferLength gives the buffer's capacity, and dataLength, passed by ref, is set to the
        /// number of bytes received.
        /// </summary>
        [DllImport("s7onlinx64.dll")]
        public static extern int SCP_receive(int dllHandle, short timeout, ref ushort dataLength, ushort bufferLength, IntPtr buffer);

        /// <summary>
        /// Unlike SCP_send and SCP_receive, the lengths here are uint, so they are not limited to
        /// 65535.
        /// </summary>
        [DllImport("s7onlinx64.dll")]
        public static extern int SCP_send_receive(
          int DllHandle,
          uint snd_length,
          IntPtr snd_buffer,
          uint rcv_length,
          IntPtr rcv_buffer,
          ref uint DataLength);

        [DllImport("s7onlinx64.dll")]
        public static extern int SCP_close(int dllHandle);

        [DllImport("s7onlinx64.dll")]
        public static extern int SCP_get_errno();

        [DllImport("s7onlinx64.dll")]
        public static extern int SetSinecHWndMsg(int dllHandle, IntPtr hSinecHandle, ushort message);

        [DllImport("s7onlinx64.dll")]
        public static extern int SetSinecHWnd(int dllHandle, IntPtr hSinecHandle);

        [DllImport("s7onlinx64.dll", CharSet = CharSet.Unicode)]
        public static extern int OnlDll_CheckDevOpen([MarshalAs(UnmanagedType.LPWStr)] string device, int query_type);

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_SimulationOnOff(uint nextState);

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_SimulationOnOffCheck();

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_IsSimulationOn();

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_SimulationOnOffSetMsg(IntPtr hSinecHandle, ushort Message, int OnOff);

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_TunnelSwitchCheck();

        [DllImport("s7onlinx64.dll")]
        public static extern int OnlDll_TunnelSwitchOnOff();
    }
}
