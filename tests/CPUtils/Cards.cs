using System;
using System.Linq;
using CommunicationSettings.CPUtils;
using Xunit;

namespace Tests.CPUtils
{
    /// <summary>
    /// The cards of the stand-in configuration (stubs/CONFIG.md) as CPUtilities.CPList builds them.
    /// The tests share one configuration, so they run one after the other.
    /// </summary>
    [CollectionDefinition("CPUtils", DisableParallelization = true)]
    public class CPUtilsCollection
    {
    }

    internal static class Cards
    {
        public static CPIE Cp1623 { get { return (CPIE)Find("CP1623<1>"); } }
        public static CPIE Ethernet { get { return (CPIE)Find("Ethernet<1>"); } }
        public static CPPB Cp5611 { get { return (CPPB)Find("CP5611<1>"); } }
        public static LogDevicePB Profibus { get { return Cp5611.ProfibusLogDevice; } }

        public static CP Find(string name)
        {
            return CPUtilities.CPList.Single(c => c.Name == name);
        }

        public static bool Is64
        {
            get { return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64"; }
        }

        /// <summary>
        /// Sets a log device value (NDI value when ndi) and puts the old one back on Dispose.
        /// </summary>
        public static IDisposable Set(string logDevice, string parameter, string value, bool ndi = false)
        {
            int error;
            string old = ndi ? EpaApiManager.GetLogDeviceNdiValue(logDevice, parameter, out error)
                             : EpaApiManager.GetLogDeviceValue(logDevice, parameter, out error);
            Assert.Equal(0, error);
            Write(logDevice, parameter, value, ndi);
            return new Restore(() => Write(logDevice, parameter, old, ndi));
        }

        private static void Write(string logDevice, string parameter, string value, bool ndi)
        {
            int error;
            if (ndi)
                EpaApiManager.SetLogDeviceNdiValue(logDevice, parameter, value, out error);
            else
                EpaApiManager.SetLogDeviceValue(logDevice, parameter, value, out error);
            Assert.Equal(0, error);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action m_action;
            public Restore(Action action) { m_action = action; }
            public void Dispose() { m_action(); }
        }
    }
}
