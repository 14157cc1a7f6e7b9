namespace Siemens.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Loading of native libraries and their entry points by name.
    /// </summary>
    public static class Kernel32
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
    }
}
