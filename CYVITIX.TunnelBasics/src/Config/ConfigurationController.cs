/*
 * Reads and writes the two tunnel configurations as DataContract XML through one shared instance.
 * Every call builds its path from Folder anew, so reads and writes follow the environment of that
 * moment. Write creates the folder first and maps IO and access failures to Result.NoSuccess,
 * while Read lets its errors reach the caller.
 */
namespace CYVITIX.TunnelBasics.Config
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.TunnelBasics.Trace;

    /// <summary>
    /// Keeps the server and the client configuration as two files in the configuration folder,
    /// which the environment variable CYVITIX_TUNNEL_CONFIG_DIR names (by default
    /// CYVITIX/Tunnel in the common application data). A missing file reads as the default
    /// configuration.
    /// </summary>
    internal class ConfigurationController
    {
        public const string FolderSetting = "CYVITIX_TUNNEL_CONFIG_DIR";
        public const string ServerFileName = "ServerConfiguration.xml";
        public const string ClientFileName = "ClientConfiguration.xml";

        /// <summary>
        /// Created eagerly when the type is first used; the private constructor leaves this as the
        /// only instance.
        /// </summary>
        private static readonly ConfigurationController s_Instance = new ConfigurationController();
        /// <summary>
        /// One serializer for both files, since each holds a Configuration.
        /// </summary>
        private readonly DataContractSerializer m_Serializer = new DataContractSerializer(typeof(Configuration));
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        private ConfigurationController()
        {
        }

        public static ConfigurationController Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// Read on every access, so a changed setting takes effect at the next read or write.
        /// </summary>
        public string Folder
        {
            get
            {
                // When the variable is unset, the path falls back to the machine-wide data folder,
                // for example C:\ProgramData\CYVITIX\Tunnel.
                return Environment.GetEnvironmentVariable(FolderSetting)
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYVITIX", "Tunnel");
            }
        }

        public Configuration ReadServerConfig()
        {
            return Read(ServerFileName);
        }

        public Configuration ReadClientConfig()
        {
            return Read(ClientFileName);
        }

        public int WriteServerConfig(Configuration configuration)
        {
            return Write(ServerFileName, configuration);
        }

        public int WriteClientConfig(Configuration configuration)
        {
            return Write(ClientFileName, configuration);
        }

        private Configuration Read(string fileName)
        {
            var path = Path.Combine(Folder, fileName);
            if (!File.Exists(path))
            {
                // The default is returned without being written, so the file stays absent until a
                // Write.
                m_Trace.Trace(TraceId.Info, "ConfigurationController.Read " + path + " missing, default configuration");
                return new Configuration();
            }
            using (var stream = File.OpenRead(path))
            {
                // Members missing from the file keep the defaults that Configuration sets in
                // OnDeserializing; IO and serialization errors are not caught here.
                return (Configuration)m_Serializer.ReadObject(stream);
            }
        }

        private int Write(string fileName, Configuration configuration)
        {
            var path = Path.Combine(Folder, fileName);
            try
            {
                // Does nothing when the folder exists; a first write before any folder was created
                // needs it.
                Directory.CreateDirectory(Folder);
                // File.Create truncates an existing file, so the whole configuration is rewritten
                // each time.
                using (var stream = File.Create(path))
                {
                    m_Serializer.WriteObject(stream, configuration);
                }
                return (int)Result.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only IO and access errors become NoSuccess; any other exception, such as a
                // serialization failure, goes to the caller.
                m_Trace.Trace(TraceId.Error, "ConfigurationController.Write " + path + " <" + e.Message + ">");
                return (int)Result.NoSuccess;
            }
        }
    }
}
