namespace Siemens.Common.Trace
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Writes the trace of the communication settings libraries, one line per entry, to
    /// <see cref="FilePath"/>: the file CommunicationSettings.trace.log in the temp folder
    /// (%TEMP%, /tmp under Mono).
    /// </summary>
    public static class Logger
    {
        private static readonly object m_lock = new object();

        /// <summary>
        /// The trace file.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "CommunicationSettings.trace.log");

        public static void Log(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void LogFn(string format, params object[] args)
        {
            Write("FN", format, args);
        }

        /// <summary>
        /// Formats and appends one line. A format that does not fit its arguments is written as
        /// given, followed by the arguments; a trace that cannot be written is dropped.
        /// </summary>
        internal static void Write(string tag, string format, object[] args)
        {
            string text;
            try
            {
                text = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                text = format + " " + string.Join(" ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture)));
            }
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now, tag, text, Environment.NewLine);
            lock (m_lock)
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

    /// <summary>
    /// Leveled trace into the same file as <see cref="Logger"/>. LOG2 and LOG3 are the two trace
    /// depths; the suffix Fb marks a function's begin, Fe its end and Fx a function traced in one
    /// line.
    /// </summary>
    public static class LoggerImpl
    {
        /// <summary>
        /// Tracing instance (the part that writes).
        /// </summary>
        public enum I
        {
            General = 0,
            EpaApi = 4
        }

        /// <summary>
        /// Trace category.
        /// </summary>
        public enum C
        {
            General = 0
        }

        /// <summary>
        /// Trace level; WARNING and ERROR mark failures.
        /// </summary>
        public enum L
        {
            LEVEL1 = 1,
            LEVEL2 = 2,
            LEVEL3 = 3,
            LEVEL4 = 4,
            WARNING = 10,
            ERROR = 12
        }

        public static void LOG2(I instance, C category, L level, string format, params object[] args)
        {
            Write("2", "  ", instance, category, level, format, args);
        }

        public static void LOG2Fb(I instance, C category, L level, string format, params object[] args)
        {
            Write("2", ">>", instance, category, level, format, args);
        }

        public static void LOG2Fe(I instance, C category, L level, string format, params object[] args)
        {
            Write("2", "<<", instance, category, level, format, args);
        }

        public static void LOG2Fx(I instance, C category, L level, string format, params object[] args)
        {
            Write("2", "<>", instance, category, level, format, args);
        }

        public static void LOG3(I instance, C category, L level, string format, params object[] args)
        {
            Write("3", "  ", instance, category, level, format, args);
        }

        public static void LOG3Fb(I instance, C category, L level, string format, params object[] args)
        {
            Write("3", ">>", instance, category, level, format, args);
        }

        public static void LOG3Fe(I instance, C category, L level, string format, params object[] args)
        {
            Write("3", "<<", instance, category, level, format, args);
        }

        private static void Write(string depth, string mark, I instance, C category, L level, string format, object[] args)
        {
            Logger.Write(depth + "/" + (int)instance + "/" + (int)category + "/" + level, mark + " " + format, args);
        }
    }
}
