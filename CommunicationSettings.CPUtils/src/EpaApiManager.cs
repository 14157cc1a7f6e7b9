namespace CommunicationSettings.CPUtils
{
    #region Using

    using Siemens.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Siemens.Common.Trace;
    using System.IO;
    #endregion

    /// <summary>
    /// EPA API Manager to apply DLL imports with delegates
    /// </summary>
    public static class EpaApiManager
    {
        #region Static Fields

        /// <summary>
        /// Every native string buffer is allocated at this size and passed with it as the capacity.
        /// </summary>
        private const int MAXPATHSIZE = 260;

        /// <summary>
        /// Counted in UTF-16 units; the byte length passed to the native call is twice this.
        /// </summary>
        private const int MAXCOLLECTIONSIZE = 2000;

        /// <summary>
        /// List of supported function belonging to the DLL's
        /// </summary>
        private static List<string> _functionlist = new List<string>()
        {
            "LogDeviceDel",
            "LogDeviceCopy",
            "LogDeviceGetEnum",
            "LogNameGetEnum",
            "LogDeviceGetValue",
            "LogDeviceSetValue",
            "LogDeviceGetNdiValue",
            "LogDeviceSetNdiValue",
            "LogNameGetValue",
            "LogNameSetValue",
            "LogNameGetLogDevice",
            "LogNameSetLogDevice",
            "LogNameDelete",
            "LogNameDel",
			"LogNameCreate",
            "PGSP_GetParameterMetaData",
            "PGSP_SetParameterMetaData",
            "PGSP_RegGetValue",
            "?PGSP_RegSetValue@@YAJPBD00@Z",
            "?PGSP_RegCopyKeyTyped@@YAJPBD0H@Z",
            "LogDeviceCreateFromDef"
        };

        /// <summary>
        /// Added to the function list only when the process runs on AMD64.
        /// </summary>
        private static List<string> _functionlist64only = new List<string>()
        {
             "PGSP_EnumAdapters",
             "PGSP_BoardGetValueCollection"
        };

        /// <summary>
        /// Added to the function list only on 32-bit systems.
        /// </summary>
        private static List<string> _functionlist32only = new List<string>()
        {
             "LogDeviceCreate",
        };

        /// <summary>
        /// To use the correct allocation we need a map of the functionname and the correct delegate
        /// </summary>
        private static Dictionary<string, Delegate> _map = new Dictionary<string, Delegate>();

        #endregion

        /// <summary>
        /// static initializer of EpaApiManager
        /// </summary>
        static EpaApiManager()
        {
            // If loading fails, the map stays partly or wholly empty and later calls throw on
            // lookup rather than failing here.
            LoadS7EpaApiDLL_and_AssociatedFilePtr();
        }

        #region Calling S7 Functions

        #region LogDevices

        /// <summary>
        /// Get Value of logDeviceName
        /// </summary>
        /// <param name="logDevice">LogDevice key name</param>
        /// <param name="parameter">Requested parameter</param>
        /// <param name="error">error information</param>
        /// <returns>Return the requested value of the parameter</returns>
        public static string GetLogDeviceValue(string logDevice, string parameter, out int error)
        {
            StringBuilder bParameter = new StringBuilder(MAXPATHSIZE);

            uint maxSize = MAXPATHSIZE;
            LogStart("LogDeviceGetValue", parameter);
            error = (int)_map["LogDeviceGetValue"].DynamicInvoke(logDevice, parameter, bParameter, maxSize);
            LogResult("LogDeviceGetValue", bParameter, error);
            string result = bParameter.ToString();
            // An empty result triggers exactly one retry with the same arguments, and the error
            // from the second call is the one returned.
            if (result == "")
            {
                maxSize = MAXPATHSIZE;
                LogStart("2_LogDeviceGetValue", parameter);
                error = (int)_map["LogDeviceGetValue"].DynamicInvoke(logDevice, parameter, bParameter, maxSize);
                LogResult("2_LogDeviceGetValue", bParameter, error);
            }

            return bParameter.ToString();
        }
        #endregion LogDevices

        #region PGSP

        /// <summary>
        /// Get metadata parameter
        /// </summary>
        /// <param name="parameter">pboard parameter</param>
        /// <param name="folder">folder of the xml file for the parameter</param>
        /// <param name="subfolder">subfolder in the xml file for the parameter</param>
        /// <param name="file">file in which to search for the parameter</param>
        /// <param name="error">error information</param>
        /// <returns>metadata</returns>
        public static string PgspGetMetaData(string parameter, string folder, string subfolder, string file, out int error)
        {
            StringBuilder value = new StringBuilder(MAXPATHSIZE);
            uint maxSize = MAXPATHSIZE;

            LogStart("PgspGetMetaData", parameter, folder, subfolder, file);
            error = (int)_map["PGSP_GetParameterMetaData"].DynamicInvoke(folder, subfolder, file, parameter, value, maxSize);
            LogResult("PgspGetMetaData", value, error);
            return value.ToString();
        }

        /// <summary>
        /// Set metadata parameter
        /// </summary>
        /// <param name="parameter">pboard parameter</param>
        /// <param name="subfolder">subfolder in the xml file for the parameter</param>
        /// <param name="file">file in which to search for the parameter</param>
        /// <param name="value">value to be set</param>
        /// <param name="valuetype">valuetype to be set (REG_SZ or REG_DWORD)</param>
        /// <param name="error">error information</param>
        public static void PgspSetMetaData(string parameter, string subfolder, string file, string value, string valuetype, out int error)
        {
            LogStart("PgspSetMetaData", parameter, subfolder, file, value, valuetype);
            error = (int)_map["PGSP_SetParameterMetaData"].DynamicInvoke(subfolder, file, parameter, value, valuetype);
            LogResult("PgspSetMetaData", error);
        }

        /// <summary>
        /// Get Reg Key
        /// </summary>
        /// <param name="key">HKEY_LOCAL_MACHINE</param>
        /// <param name="subkey">subkey for the root directory</param>
        /// <param name="parameter">parameter to be read</param>
        /// <param name="error">error information</param>
        /// <returns>metadata</returns>
        public static string PgspGetRegKey(string key, string subkey, string parameter, out int error)
        {
            StringBuilder value = new StringBuilder(MAXPATHSIZE);
            uint maxSize = MAXPATHSIZE;

            LogStart("PGSP_RegGetValue", key, subkey, parameter);
            error = (int)_map["PGSP_RegGetValue"].DynamicInvoke(key, subkey, parameter, value, maxSize);
            LogResult("PGSP_RegGetValue", value, error);
            return value.ToString();
        }
        
        /// <summary>
        /// Set Reg Key
        /// </summary>
        /// <param name="key">HKEY_LOCAL_MACHINE</param>
        /// <param name="subkey">subkey for the root directory</param>
        /// <param name="parameter">parameter to be set</param>
        /// <param name="value">value to be set</param>
        /// <param name="error">error information</param>
        public static void PgspSetRegKey(string key, string subkey, string parameter, string value, out int error)
        {
            error = 0;
            LogStart("PGSP_RegGetValue", key, subkey, parameter, value);
            // The decorated export is looked up under its plain name, and the key and subkey are
            // joined into a single path argument.
            error = (int)_map["PGSP_RegSetValue"].DynamicInvoke(key + "\\" + subkey, parameter, value);
            LogResult("PgspSetMetaData", error);
        }
        #endregion

        #region NdiValues

        /// <summary>
        /// Get ndi Value of logDeviceName
        /// </summary>
        /// <param name="logDevice">LogDevice key name</param>
        /// <param name="parameter">Requested parameter</param>
        /// <param name="error">error information</param>
        /// <returns>Return the requested Ndi value of the parameter</returns>
        public static string GetLogDeviceNdiValue(string logDevice, string parameter, out int error)
        {
            StringBuilder bParameter = new StringBuilder(MAXPATHSIZE);

            uint maxSize = MAXPATHSIZE;

            string epadllmethod = "LogDeviceGetNdiValue";

            // When the NDI export is missing, the plain getter is used on the "\NDI" subkey of the
            // log device.
            if (!_map.ContainsKey(epadllmethod))
            {
                // Vers 1200
                epadllmethod = "LogDeviceGetValue";
                logDevice += @"\NDI";
            }

            LogStart(epadllmethod, parameter);
            error = (int)_map[epadllmethod].DynamicInvoke(logDevice, parameter, bParameter, maxSize);
            LogResult(epadllmethod, bParameter, error);
           
            return bParameter.ToString();
        }

        /// <summary>
        /// Set ndi Value of logDeviceName
        /// </summary>
        /// <param name="logDevice">LogDevice key name</param>
        /// <param name="parameter">Requested parameter</param>
        /// <param name="value">value</param>
        /// <param name="error">error information</param>
        public static void SetLogDeviceNdiValue(string logDevice, string parameter, string value, out int error)
        {
            LogStart("LogDeviceSetNdiValue", logDevice, parameter, value);
            string epadllmethod = "LogDeviceSetNdiValue";

            // This uses the same fallback as the getter: the plain setter on the "\NDI" subkey.
            if (!_map.ContainsKey(epadllmethod))
            {
                // Vers 1200
                epadllmethod = "LogDeviceSetValue";
                logDevice += @"\NDI";
            }

            error = (int)_map[epadllmethod].DynamicInvoke(logDevice, parameter, value);
            LogResult("LogDeviceSetNdiValue", error);
        }
        #endregion
        #region LogNames

        /// <summary>
        /// Get Value of logName
        /// </summary>
        /// <param name="logName">logname</param>
        /// <param name="parameter">Requested Parameter</param>
        /// <param name="error">error information</param>
        /// <returns>Return the requested value of the parameter</returns>
        public static string GetLogNameValue(string logName, string parameter, out int error)
        {
            StringBuilder bParameter = new StringBuilder(MAXPATHSIZE);

            uint maxSize = MAXPATHSIZE;
            string epadllmethod = "LogNameGetValue";

            LogStart(epadllmethod, logName, parameter);
            error = (int)_map[epadllmethod].DynamicInvoke(logName, parameter, bParameter, maxSize);
            LogResult(epadllmethod, bParameter, error);
            return bParameter.ToString();
        }

        /// <summary>
        /// Get LogDevice of logName
        /// </summary>
        /// <param name="logName">logname</param>
        /// <param name="error">error information</param>
        /// <returns>Return the logdevice of the requested logName</returns>
        public static string GetLogNameLogDevice(string logName, out int error)
        {
            StringBuilder bParameter = new StringBuilder(MAXPATHSIZE);

            uint maxSize = MAXPATHSIZE;
            LogStart("LogNameGetLogDevice", logName);
            error = (int)_map["LogNameGetLogDevice"].DynamicInvoke(logName, bParameter, maxSize);
            LogResult("LogNameGetLogDevice", bParameter, error);
            return bParameter.ToString();
        }

        /// <summary>
        /// Set Value of logDeviceName
        /// </summary>
        /// <param name="logDevice">LogDevice key name</param>
        /// <param name="parameter">parameters to be set</param>
        /// <param name="value">value of parameter to be set</param>
        /// <param name="error">error information</param>
        public static void SetLogDeviceValue(string logDevice, string parameter, string value, out int error)
        {
            LogStart("LogDeviceSetValue", logDevice, parameter, value);
            error = (int)_map["LogDeviceSetValue"].DynamicInvoke(logDevice, parameter, value);
            LogResult("LogDeviceSetValue", error);
        }

        /// <summary>
        /// Set Value of logName
        /// </summary>
        /// <param name="logName">logName to be set</param>
        /// <param name="parameter">parameters to be set</param>
        /// <param name="value">value of parameter to be set</param>
        /// <param name="error">error information</param>
        public static void SetLogNameValue(string logName, string parameter, string value, out int error)
        {
            LogStart("LogNameSetValue", parameter, value);
            error = (int)_map["LogNameSetValue"].DynamicInvoke(logName, parameter, value);
            LogResult("LogNameSetValue", error);
        }

        /// <summary>
        /// Set Logdevice of logName
        /// </summary>
        /// <param name="logName">logname</param>
        /// <param name="logDevice">new logdevice</param>
        /// <param name="error">error information</param>
        public static void SetLogNameLogDevice(string logName, string logDevice, out int error)
        {
            LogStart("LogNameSetLogDevice", logName, logDevice);
            error = (int)_map["LogNameSetLogDevice"].DynamicInvoke(logName, logDevice);
            LogResult("LogNameSetValue", error);
        }

        /// <summary>
        /// Create logName
        /// </summary>
        /// <param name="logName">logname</param>
        /// <param name="error">error information</param>
        public static void CreateLogName(string logName, out int error)
        {
            LogStart("LogNameCreate", logName);
            error = (int)_map["LogNameCreate"].DynamicInvoke(logName);
            LogResult("LogNameCreate", error);
        }
        #endregion

        #region Create, Delete, Copy, Get Logdevices and Lognames

        /// <summary>
        /// Create a log device with default values.
        /// </summary>
        /// <param name="logdevice">LogDevice.</param>
        /// <param name="newLogdeviceName">New logdevice name.</param>
        /// <param name="isHidden">if set to <c>true</c> [is hidden].</param>
        /// <param name="error">The error.</param>
        public static void CreateLogDeviceWithDefaultValues(string logdevice, string newLogdeviceName, bool isHidden, out int error)
        {
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                // On 64-bit systems the definition comes from the plain value and the flags are
                // written as "true" or "false"; on 32-bit systems it comes from the NDI value and
                // the flags are written as "YES" or "NO".
                var logDevVal = GetLogDeviceValue(logdevice, "DefLogDevice", out error);
                // A failed lookup or creation ends here with its error; after that only the
                // result of the last SetLogDeviceNdiValue is returned.
                if (error != 0) return;
                CreateLogDeviceFromDef64(logDevVal, newLogdeviceName, out error);
                if (error != 0) return;
                SetLogDeviceNdiValue(newLogdeviceName, "enable_delete", "true", out error);
                SetLogDeviceNdiValue(newLogdeviceName, "Hidden", isHidden ? "true" : "false", out error);
            }
            else
            {
                var logDevVal = GetLogDeviceNdiValue(logdevice, "DefLogDevice", out error);
                if (error != 0) return;
                CreateLogDeviceFromDef64(logDevVal, newLogdeviceName, out error);
                if (error != 0) return;
                SetLogDeviceNdiValue(newLogdeviceName, "enable_delete", "YES", out error);
                SetLogDeviceNdiValue(newLogdeviceName, "Hidden", isHidden ? "YES" : "NO", out error);
            }
        }

        /// <summary>
        /// Create a LogDevice from a definition 
        /// </summary>
        /// <param name="logDeviceDef">Definition for LogDevice creation</param>
        /// <param name="newLogDeviceName">New Loddevice name</param>
        /// <param name="error">Error code</param>
        public static void CreateLogDeviceFromDef64(string logDeviceDef, string newLogDeviceName, out int error)
        {
            LogStart("CreateLogDeviceFromDef", logDeviceDef, newLogDeviceName);
            // LogDeviceCreateFromDef takes the definition first and the new name second.
            error = (int)_map["LogDeviceCreateFromDef"].DynamicInvoke(logDeviceDef, newLogDeviceName);
            LogResult("CreateLogDeviceFromDef", error);
        }

        #region S7EpAApi.dll wrappers for creating log device
         
        // LogDeviceCreateFromDef is the API to use, for 32-bit and 64-bit
        public static void CreateLogDeviceFromDef32(string logDeviceDef, string newLogDeviceName, out int error)
        {
            LogStart("CreateLogDeviceFromDef", logDeviceDef, newLogDeviceName);
            error = (int)_map["LogDeviceCreateFromDef"].DynamicInvoke(logDeviceDef, newLogDeviceName);

            LogResult("CreateLogDeviceFromDef", error);
        }

        public static void CreateLogDevice32(string logDeviceName, string deviceId, string netType, out int error)
        {
            LogStart("CreateLogDeviceFromDef", logDeviceName, deviceId);
            // The LogDeviceCreate export is mapped only on 32-bit systems.
            error = (int)_map["LogDeviceCreate"].DynamicInvoke(logDeviceName, deviceId, netType);

            LogResult("CreateLogDeviceFromDef", error);
        }

        #endregion

        /// <summary>
        /// copy LogDevice to new LogDevice name
        /// </summary>
        /// <param name="copyFromLogDeviceName">Create from this device</param>
        /// <param name="copyToLogDeviceName">Copy to a new device</param>
        /// <param name="error">Error code</param>
        public static void LogDeviceCopy(string copyFromLogDeviceName, string copyToLogDeviceName, out int error)
        {
            LogStart("LogDeviceCopy", copyFromLogDeviceName, copyToLogDeviceName);
            error = (int)_map["LogDeviceCopy"].DynamicInvoke(copyFromLogDeviceName, copyToLogDeviceName);
            LogResult("LogDeviceCopy", error);
        }

        /// <summary>
        /// Delete a log name
        /// </summary>
        /// <param name="logName">The log name.</param>
        /// <param name="error">The error.</param>
        public static void DeleteLogName(string logName, out int error)
        {
            LogStart("LogNameDel/Delete", logName);

            // LogNameDelete is preferred when it is mapped; otherwise the older LogNameDel export
            // is used.
            if (_map.ContainsKey("LogNameDelete") && _map["LogNameDelete"] != null)
            {
                error = (int)_map["LogNameDelete"].DynamicInvoke(logName);
            }
            else
            {
                error = (int)_map["LogNameDel"].DynamicInvoke(logName);
            }

            LogResult("LogNameDel/Delet", error);            
        }

        /// <summary>
        /// Get LogNames
        /// </summary>
        /// <returns>all Lognames in Stringlist</returns>
        public static List<string> GetLogNames()
        {
            List<string> list = new List<string>();
            uint idx = 0;
            int err = 0;
            // Enumeration stops at the first nonzero return; empty names are skipped, not treated
            // as the end.
            while (err == 0)
            {
                StringBuilder sbName = new StringBuilder(MAXPATHSIZE);
                uint maxsize = MAXPATHSIZE;
                err = LogNameGetEnum(idx++, sbName, ref maxsize);
                if (!string.IsNullOrEmpty(sbName.ToString()))
                {
                    list.Add(sbName.ToString());
                }
            }

            return list;
        }

        /// <summary>
        /// Get LogDevices
        /// </summary>
        /// <returns>All logDevices in Stringlist</returns>
        public static List<string> GetLogDevices()
        {
            List<string> list = new List<string>();
            int idx = 0;
            int err = 0;
            // Enumeration stops at the first nonzero return, whose buffer is not added.
            while (err == 0)
            {
                StringBuilder sbName = new StringBuilder(MAXPATHSIZE);
                uint maxsize = MAXPATHSIZE;
                err = LogDeviceGetEnum(null, idx++, sbName, ref maxsize);
                if (err == 0)
                    list.Add(sbName.ToString());
            }

            return list;
        }

        /// <summary>
        /// Del LogDevice
        /// </summary>
        /// <param name="logDeviceName">Logdevice name</param>
        /// <param name="error">Error code</param>
        public static void LogDeviceDel(string logDeviceName, out int error)
        {
            LogStart("LogDeviceDel");
            error = (int)_map["LogDeviceDel"].DynamicInvoke(logDeviceName);
            LogResult("LogDeviceDel", error);
        }

        /// <summary>
        /// Get LognameEnum
        /// </summary>
        /// <param name="index">Log name index</param>
        /// <param name="logName">Log Name string</param>
        /// <param name="logNameLength">Size of string</param>
        /// <returns>Return the logname of the index</returns>
        public static int LogNameGetEnum(uint index, StringBuilder logName, ref uint logNameLength)
        {
            // The arguments go through an array so that the by-ref length written by the native
            // call can be read back from arg[2].
            object[] arg ={
                index,
                logName,
                logNameLength
            };

            LogStart("LogNameGetEnum", index.ToString(), logName.ToString());
            var res = (int)_map["LogNameGetEnum"].DynamicInvoke(arg);

            LogResult("LogNameGetEnum", res);
            // This reads back the buffer length that the native call may have updated.
            logNameLength = (uint)arg[2];
            return res;
        }

        /// <summary>
        /// Get LogDeviceEnum
        /// </summary>
        /// <param name="netType">Network type</param>
        /// <param name="index">Log device index</param>
        /// <param name="logDeviceName">Logdevice name string</param>
        /// <param name="count">Size of string</param>
        /// <returns>Return the logdevice name of the index</returns>
        public static int LogDeviceGetEnum(string netType, int index, StringBuilder logDeviceName, ref uint count)
        {
            object[] arg ={
                netType,
                index,
                logDeviceName,
                count
            };

            LogStart("LogDeviceGetEnum", netType, index.ToString());
            var res = (int)_map["LogDeviceGetEnum"].DynamicInvoke(arg);
            LogResult("LogNameGetEnum", res);
            count = (uint)arg[3];
            return res;
        }

        #endregion

        /// <summary>
        /// Function to get All the available PCCP adapters (only MDIS card name)
        /// </summary>
        /// <param name="index">Index for enumeration</param>
        /// <param name="AdapterName">Name of the adapter</param>
        /// <param name="AdapterId">Device ID or MAC</param>
        /// <param name="IsSupported">is adapter supported</param>
        /// <returns>Error Code</returns>
        public static int PGSP_EnumAdapters(uint index, out string AdapterName, out string AdapterId, out bool IsSupported)
        {
            StringBuilder adapterName = new StringBuilder(MAXPATHSIZE);
            uint sizeAdapterName = MAXPATHSIZE;
            StringBuilder adapterId = new StringBuilder(MAXPATHSIZE);
            uint sizeadapterId = MAXPATHSIZE;
            bool isSupported = false;

            LogStart("PGSP_EnumAdapters (index)", index.ToString());
            // The by-ref isSupported written by the native call is read back from arg[5].
            object[] arg = { index, adapterName, sizeAdapterName, adapterId, sizeadapterId, isSupported };
            int error = (int)_map["PGSP_EnumAdapters"].DynamicInvoke(arg);
            isSupported = (bool)arg[5];
          
            LogResult("PGSP_EnumAdapters", error);
            if (error == 0)
            {
                AdapterName = adapterName.ToString();
                AdapterId = adapterId.ToString();
                IsSupported = isSupported;
                Logger.Log("PGSP_EnumAdp: name {0}, id {1}, issupp {2}", 
                    AdapterName, AdapterId, isSupported);
            }
            else
            {
                AdapterName = "";
                AdapterId = "";
                IsSupported = false;
            }
                        
            return error;
        }

        /// <summary>
        /// Function to get the Board Collection
        /// Collection is one of the following
        ///'CP_DP_PREF', 'CP_IND_ADPDISA', 'CP_H1_PREF', 'CP_TF_PREF', 'CP_S5_PREF', 'CP_MUP_PREF',
	    ///'CP_CBA_PREF', 'CP_CBA_S71_PREF', 'CP_CBA_S72_PREF' or 'CP_CBA_S75_PREF'
        /// </summary>
        /// <param name="CollectionName">Name of the Collection to get values. </param>
        /// <param name="BoardName">Name of the Board for which collection values are required. </param>
        /// <param name="StringList">Values in the collection list </param>
        /// <returns>Error Code</returns>
        public static uint PGSP_BoardGetValueCollection(string CollectionName, string BoardName, 
                                                      out List<string> StringList)
        {
            //character return length, so double size for utf16
            ushort[] collectionNames = new ushort[MAXCOLLECTIONSIZE];
            // The length is in bytes: 2000 UTF-16 units give 4000.
            uint collectionLength = MAXCOLLECTIONSIZE * 2;
            LogStart("PGSP_BoardGetValueCollection", CollectionName, BoardName);
            uint ret = (uint)_map["PGSP_BoardGetValueCollection"].DynamicInvoke(CollectionName, 
                                         BoardName, collectionNames, collectionLength);
            
            LogResult("PGSP_BoardGetValueCollection", (int)ret);
            List<string> slist = new List<string>();
            if (ret == 0)
            {
                LoggerImpl.LOG2(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.LEVEL2, 
				     "PGSP_BoardGetValueCollection: Collection = {0}, BoardName = {1}, Len = {2}", 
                     CollectionName, BoardName, collectionLength);

                // The returned data is a double-null-terminated list; each single zero ends one
                // entry.
                if (collectionLength > 0)
                {
                    ushort[] coll = collectionNames;
                    StringBuilder sb = new StringBuilder(); //usually around 7 entries

                    // Stops before the last index so that i + 1 stays in range; if no double zero
                    // is found, the final unit is never appended.
                    for (uint i = 0; i < collectionLength - 1; i++)
                    {
                        // take by pair
                        if (coll[i] == 0 && coll[i + 1] == 0)
                        {
                            break;
                        }

                        //next character
                        if (coll[i] != 0)
                        {
                           // A zero is skipped rather than appended, so the separators never reach
                           // the strings.
                           sb.Append(Convert.ToChar(coll[i]));
                        }

                        // if zero, means end of string for a string value (one entry)
                        if (coll[i + 1] == 0)
                        {
                            slist.Add(sb.ToString());
                            LoggerImpl.LOG2(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.LEVEL2, 
                                 "String found:  {0}", sb);
                            sb = new StringBuilder();
                        }
                    }
                }
            }

            StringList = slist;
            return ret;
        }

        /// <summary>
        /// Loads S7EpaApi.dll and gets the FunctionPointer
        /// Instantiates a delegate for the remaining
        /// Stores the delegate
        /// Enables us to dynamically call the functions
        /// </summary>
        private static void LoadS7EpaApiDLL_and_AssociatedFilePtr()
        {
            string s7dllPath = "s7epaapi.dll";

            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                s7dllPath = CPUtilities.GetSimaticOAMPath();
                // The 64-bit-only names are added even when the library path check below fails and
                // the method returns early.
                _functionlist.AddRange(_functionlist64only);
                if (string.IsNullOrEmpty(s7dllPath))
                {

                    LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "*ENV variable Simatic_OAM not found.");
                    return;
                }

                // On 64-bit systems the library is loaded by full path from the bin folder; on
                // 32-bit systems it is found by name on the normal search path.
                s7dllPath = Path.Combine(s7dllPath, @"bin\s7epaapi64x.dll");

                if (!File.Exists(s7dllPath))
                {
                    LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "*s7dllPath does not exist.");
                    return;
                }
            }
            else
            {
                _functionlist.AddRange(_functionlist32only);
            }

            // A zero handle from LoadLibrary is not checked; each GetProcAddress then fails and
            // only logs the error.
            IntPtr hModule = Kernel32.LoadLibrary(s7dllPath);

            string bitness = "32";
            if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
            {
                bitness = "64";
            }

            for (int i = 0; i < _functionlist.Count; i++)
            {
                string fn = _functionlist[i];
                try
                {
                    IntPtr ProcAddress = Kernel32.GetProcAddress(hModule, fn);
                    if (ProcAddress == IntPtr.Zero)
                    {
                        LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "**GetProcAddress failed for fn " + fn);
                    }

                    if (fn.StartsWith("?"))
                    {
                        // The decorated name is cut at its first '@' after the '?', so
                        // "?PGSP_RegSetValue@@..." becomes "PGSP_RegSetValue".
                        fn = fn.Substring(1).Substring(0, fn.IndexOf('@') - 1);
                    }

                    // Delegate types must be named "<function>Delegate32" or
                    // "<function>Delegate64" in this namespace, or the function is not mapped.
                    Type dgtype = Type.GetType("CommunicationSettings.CPUtils." + fn + "Delegate" + bitness);
                    if (dgtype != null && ProcAddress != IntPtr.Zero)
                    {
                        // A function is mapped only when both the export and its matching delegate
                        // type exist.
                        _map[fn] = Marshal.GetDelegateForFunctionPointer(ProcAddress, dgtype);
                    }
                    else
                    {
                        LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "**Could not set fn " + fn);
                    }
                }
                catch (Exception e)
                {
                    LoggerImpl.LOG3(LoggerImpl.I.General, LoggerImpl.C.General, LoggerImpl.L.WARNING, "*Could not set fn " + fn + " ex: " + e.Message);
                }
            }
        }
        #endregion

        #region Log

        // Supports logging
        private static void LogStart(string fnName, params string[] args)
        {
            string arguments = "";
            for (int i = 0; i < args.Length; i++)
            {
                if (i != (args.Length - 1))
                {
                    // With no arguments, the string stays empty and no closing parenthesis is
                    // added.
                    arguments += "\"" + args[i] + "\", ";
                }
                else
                {
                    arguments += "\"" + args[i] + "\")";
                }
            }

            LoggerImpl.LOG3Fb(LoggerImpl.I.EpaApi, LoggerImpl.C.General, LoggerImpl.L.LEVEL4, "S7EpaApi-> Calling " + fnName + " (" + arguments + ")");
        }

        // Supports logging
        private static void LogResult(string fname, StringBuilder value, int error)
        {
            // Any nonzero error is logged at the higher level.
            var loglevel = error == 0 ? LoggerImpl.L.LEVEL4 : LoggerImpl.L.ERROR;
            LoggerImpl.LOG3Fe(LoggerImpl.I.EpaApi, LoggerImpl.C.General, loglevel, "S7EpaApi-> Return " + fname + " " +
                string.Format(" result=[{0}],error=[{1}]", value.ToString(), error));
        }

        private static void LogResult(string fname, int error)
        {
            var loglevel = error == 0 ? LoggerImpl.L.LEVEL4 : LoggerImpl.L.ERROR;
            LoggerImpl.LOG3Fe(LoggerImpl.I.EpaApi, LoggerImpl.C.General, loglevel, "S7EpaApi-> Return " + fname + "  error=[{0}]", error);
        }
        #endregion
    }
}
