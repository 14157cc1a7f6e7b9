namespace CYVITIX.TunnelBasics.Trace
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The one trace of the process: every entry is appended as a line to the file that the
    /// environment variable CYVITIX_TUNNEL_TRACE names, by default CYVITIX.Tunnel.trace.log in
    /// the temporary folder.
    /// </summary>
    internal class TraceManaged
    {
        public const string FileSetting = "CYVITIX_TUNNEL_TRACE";
        public const TraceId TraceErrors = TraceId.Error;

        private static readonly TraceManaged s_Instance = new TraceManaged();
        private readonly object m_Lock = new object();

        private TraceManaged()
        {
        }

        public static TraceManaged GetTrace()
        {
            return s_Instance;
        }

        public string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable(FileSetting)
                    ?? Path.Combine(Path.GetTempPath(), "CYVITIX.Tunnel.trace.log");
            }
        }

        public void Trace(TraceId id, string message)
        {
            Trace((int)id, message);
        }

        /// <summary>
        /// A trace that cannot be written is lost; tracing never fails its caller.
        /// </summary>
        public void Trace(int id, string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " ["
                + Thread.CurrentThread.ManagedThreadId + "] " + (TraceId)id + ": " + message + Environment.NewLine;
            lock (m_Lock)
            {
                try
                {
                    File.AppendAllText(FilePath, line);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
