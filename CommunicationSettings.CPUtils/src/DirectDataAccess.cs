namespace CommunicationSettings.CPUtils
{
    #region Using Directives

    using Microsoft.Win32;
    using Siemens.Common.Trace;
    using Siemens.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;

    #endregion

    /// <summary>
    /// Direct DataAccess
    /// </summary>
    public class DirectDataAccess
    {
        #region Static Fields 

        //constant only for 32bits!
        private const string regpath_logDevices = @"SOFTWARE\Siemens\SINEC\LogDevices";


        /// <summary>
        /// Set once in the static constructor; holds one XML file per log device on 64-bit systems.
        /// </summary>
        static string filePath_logDevices;
        static bool is64;
        #endregion

        /// <summary>
        /// static initializer of DirectDataAccess
        /// </summary>
        static DirectDataAccess()
        {
            filePath_logDevices = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Siemens\\Automation\\Simatic OAM\\data\\logdevices\\";

            // Only the AMD64 value counts as 64-bit; any other architecture string selects the
            // registry paths.
            is64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        /// <summary>
        /// Adjust registry to enable Pnio 
        /// On 64 bit the TCP adapter definition is copied to the data folder if missing,
        /// on 32 bit the device subkeys below LLDP are created if missing
        /// </summary>
        /// <param name="deviceList">Device ID list</param>
        public static void InitializePnioData(List<string> deviceList)
        {
            // On 64-bit systems the adapter definition file is copied only if it is absent, so an
            // existing file is never overwritten.
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                string src = CPUtilities.GetSimaticOAMPath() + @"\meta\TCP_Adapter.xml";
                string destFileName = CPUtilities.GetSimaticOAMDataPath() + @"\data\TCP_Adapter.xml";

                if (!File.Exists(destFileName))
                {
                    File.Copy(src, destFileName);
                }
            }
            else
            {
                // The key is opened for writing; if it does not exist, the loop below throws on
                // the null key.
                RegistryKey lldpSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SIEMENS\SINEC\LLDP", true);

                //check for HARDWARE Key and create if missing 
                foreach (var device in deviceList)
                {
                    // Only devices that have no subkey get one, and each new subkey starts with
                    // Disabled set to "NO".
                    if (lldpSubKey.OpenSubKey(device) == null)
                    {
                        RegistryKey hwSubKey = lldpSubKey.CreateSubKey(device);
                        hwSubKey.SetValue("Disabled", "NO");
                    }
                }
            }

            LoggerImpl.LOG2Fx(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.LEVEL2, "InitializePnioData");
        }

        /// <summary>
        /// Delete a log device
        /// </summary>
        /// <param name="deviceName">Log devices to be deleted</param>
        /// <param name="error">Error code</param>
        public static void DeleteLogDevice(string deviceName, out int error)
        {
            error = 0;

            try
            {
                // On 64-bit systems a log device is an XML file; on 32-bit systems it is a
                // registry subtree.
                if (is64)
                {
                    // File.Delete does not throw for a file that does not exist, so the error
                    // stays 0 in that case.
                    File.Delete(filePath_logDevices + deviceName + ".xml"); 
                }
                else
                {
                    RegistryKey lognameSubKey = Registry.LocalMachine.OpenSubKey(regpath_logDevices, true);
                    lognameSubKey.DeleteSubKeyTree(deviceName);
                    lognameSubKey.Close();
                }
            }
            catch (Exception e)
            {
                // Every failure is reduced to -1; the details go only to the log.
                error = -1;
                LoggerImpl.LOG2Fx(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "*DeleteLogDevice: Device: {0} -> could not be deleted. Exception: {1}", deviceName, e.Message);
            }
        }

        #region RegKey Copy

        /// <summary>
        /// Copy a registry entry
        /// </summary>
        /// <param name="parent">Parent of the source registry</param>
        /// <param name="keyNameToCopy">Source registry</param>
        /// <param name="destinationParent">Parent of the destination registry</param>
        /// <param name="newKeyName">Destination registry</param>
        /// <returns>true if copy successfull</returns>
        public static bool CopyRegKey(string parent, string keyNameToCopy, string destinationParent, string newKeyName)
        {
            // Both parents must exist; a null from OpenSubKey makes the calls below throw instead
            // of returning false.
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parent, true);
            RegistryKey destinationParentKey = Registry.LocalMachine.OpenSubKey(destinationParent, true);

            // create Hardware Key
            RegistryKey destinationKey = destinationParentKey.CreateSubKey(newKeyName);

            // CreateSubKey opens the destination if it already exists, so the copy merges into it
            // and overwrites values with the same name.
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyRegKey(sourceKey, destinationKey);
            sourceKey.Close();
            destinationKey.Close();
            destinationParentKey.Close();
            parentKey.Close();
            LoggerImpl.LOG2Fx(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.LEVEL2, "CopyRegKey: {0},{1},{2},{3}", parent, keyNameToCopy, destinationParent, newKeyName);

            // Returns true whenever no exception occurs, so a false result never happens.
            return true;
        }

        /// <summary>
        /// Recursiive Call of function to diagonose all key levels
        /// </summary>
        /// <param name="sourceKey">Source Key</param>
        /// <param name="destinationKey">Destination Key</param>
        private static void RecurseCopyRegKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Traverse through all Values and write to destiniation Key
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                // The value kind is passed on so that DWORD, multi-string and binary values keep
                // their registry type.
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            // Traverse through the linked keys
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                // Subkeys are copied depth-first; values of each level are written before its
                // children are visited.
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyRegKey(sourceSubKey, destSubKey);
                sourceSubKey.Close();
                destSubKey.Close();
            }
            LoggerImpl.LOG2Fx(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.LEVEL2, "RecurseCopyRegKey: src={0},dst={1}", sourceKey, destinationKey);
        }

        #endregion 
    }
}
