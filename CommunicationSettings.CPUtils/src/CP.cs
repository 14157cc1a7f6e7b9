/*
 * Models one communication card or adapter and works out its type, unit, hardware ID and display
 * name on demand. The public constructor stores the identifying strings and maps the device ID to
 * a DeviceType. That type then drives the classification properties and the fixed display-name
 * table. Unit and HWID are read through EpaApiManager from the first entry of LogDevices and
 * cached in fields, so LogDevices must be filled before either is read. DeviceName is built once
 * and cached; for CPIE instances it may call into the subclass to replace a shortened name.
 * Subclasses address per-card items through GetOpcInterfaceParameter.
 */
using System;
using System.Collections.Generic;
using CommunicationSettings.CPUtils.S7Interfaces;
using Siemens.Common.Trace;

namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Base class CP control
    /// </summary>
    public class CP
    {
        /// <summary>
        /// Display names longer than 147 characters (this value minus 3) are cut to 144 characters
        /// plus "...", so a 200-character device string becomes 147 characters long.
        /// </summary>
        private const int c_MaxDisplayName = 150;

        #region Members

        protected string m_Name;
        protected int m_Board;
        protected string m_DeviceId;
        protected string m_Device;
        protected string m_Adapter;
        /// <summary>
        /// Index 0 of this list is what ActiveLogDevice returns.
        /// </summary>
        protected List<LogDevice> m_LogDevices; // Can be parameterized or non parameterized

        /// <summary>
        /// Filled lazily by Unit; null means the unit has not been resolved yet.
        /// </summary>
        private string m_Unit;

        /// <summary>
        /// Filled lazily by HWID from the active log device.
        /// </summary>
        private string hwId;
        /// <summary>
        /// Cache for DeviceName. Once it is non-null the name is never rebuilt, so a later change
        /// to DeviceType does not show up in it.
        /// </summary>
        private string m_deviceName = null;

        public bool IsRestartable
        {
            get { return CPUtilities.IsRestartable(this.DeviceType); }
        }

        public bool IsAdapterCp
        {
            get
            {
                // True only for PCAdapter, TSAdapter, TSAdapterIE, USB and PCAdapterUsbA2. Any
                // other DeviceType gives false.
                if (this.DeviceType.Equals(DeviceType.PCAdapter) ||
                    this.DeviceType.Equals(DeviceType.TSAdapter) ||
                    this.DeviceType.Equals(DeviceType.TSAdapterIE) ||
                    this.DeviceType.Equals(DeviceType.USB) ||
                    this.DeviceType.Equals(DeviceType.PCAdapterUsbA2)
                    )
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Unit I populate because retrieving this from EP1613.DLL is Slow !?
        /// </summary>
        public string Unit
        {
            get
            {
                // The lookup runs only while m_Unit is null, so if it yields null it is repeated
                // on the next read.
                if (m_Unit == null)
                {
                    // Only types that IsSoftNet excludes and that are neither Profibus nor
                    // adapters read the unit from the PST subdevice. IsSoftNet is true for every
                    // type outside its list, so most types take the Adapter branch; PCAdapter also
                    // lands there through IsAdapterCp.
                    if (!(this.IsSoftNet || this.IsProfibusCP|| this.IsAdapterCp))
                    {
                        int error;
                        // Needs at least one entry in LogDevices, because ActiveLogDevice indexes
                        // element 0.
                        m_Unit = EpaApiManager.GetLogDeviceValue(ActiveLogDevice.Name + @"\Subdevices\PST", "Unit", out error);
                        Logger.Log("CP unit taken form subdevices : {0}", m_Unit);

                        // A nonzero error is only logged; whatever the call returned is still kept
                        // in m_Unit.
                        if (error != 0)
                            Logger.Log("Error getting unit {0}", Name);
                    }
                    else
                    {
                        m_Unit = Adapter;
                        Logger.Log("CP unit taken form Adapter : {0}", m_Unit);
                    }

                }

                return m_Unit;
            }
        }

        public string HWID
        {
            get
            {
                // Read once from the active log device's HardwareID value. The error code is not
                // inspected, and a null result leaves the field null, so the read repeats on the
                // next access.
                if (hwId == null)
                {
                    int error;
                    hwId = EpaApiManager.GetLogDeviceValue(ActiveLogDevice.Name, "HardwareID", out error);
                }
                return hwId;
            }
        }

        /// <summary>
        /// Both list checks go through HWID, so they also need a filled LogDevices.
        /// </summary>
        public bool isCPBlackListed()
        {
            return CPUtilities.isInBlackListedHWIds(this.HWID);
        }

        public bool isCPWhiteListed()
        {
            return CPUtilities.isInWhiteListedHWIds(this.HWID);
        }

        public bool IsProfibusCP
        {
            get { return CPUtilities.IsProfibus(DeviceType); }
        }

        public virtual LogDevice ActiveLogDevice
        {
            // Throws if LogDevices is empty. After the internal parameterless constructor the list
            // is null.
            get { return m_LogDevices[0]; }
        }

        public List<LogDevice> LogDevices
        {
            get { return m_LogDevices; }
            set { m_LogDevices = value; }
        }
        #endregion

        #region CP attributes

        /// <summary>
        /// Connection Name (ONLY CP's)
        /// </summary>
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        /// <summary>
        /// Card Number
        /// </summary>
        public int Board
        {
            get { return m_Board; }
        }

        /// <summary>
        /// CP Series 
        /// </summary>
        public DeviceType DeviceType { get; internal set; }

        /// <summary>
        /// DeviceId
        /// </summary>
        public string DeviceId
        {
            get { return m_DeviceId; }
        }

        /// <summary>
        /// CP Card Device name
        /// </summary>
        public string Device
        {
            get { return m_Device; }
        }

        /// <summary>
        /// SubNetwork id (Used by OPC calls)
        /// </summary>
        public string Adapter
        {
            get { return m_Adapter; }
        }

        #endregion

        /// <summary>
        /// "Name(Board#)" e.g "IE1(3,1) or ISO(2)"
        /// </summary>
        public string DisplayName
        {
            get
            {
                return DeviceName;
            }
        }

        /// <summary>
        /// Name used for Display in S7 Manager
        /// </summary>
        public string DeviceName
        {
            get
            {
                // Built on first read and then served from m_deviceName.
                if (m_deviceName == null)
                {
                    // Get Coresponding Device String
                    // if CPIE: Check DeviceString for
                    // "..." (now complete name should be fetched)
                    // "...<Board#" (Only First 10 CP-IE's shown in OS, the rest are hidden)
                    string boardNumber = string.Empty;
                    // The table name or Device string is cached before the long-name lookup. If
                    // the lookup throws, the next read returns this name without any board suffix.
                    this.m_deviceName = this.GetDisplayName();
                    // The long-name lookup runs only when PROCESSOR_ARCHITECTURE is not AMD64 and
                    // the object is a CPIE; otherwise the short name is used as is. A 32-bit
                    // process on 64-bit Windows sees "x86" here and so takes this branch.
                    if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") != "AMD64" && this is CPIE)
                    {
                        // A shortened name is recognised by a trailing "..." or an embedded
                        // "...<Board" marker.
                        if (this.m_deviceName.EndsWith("...") || this.m_deviceName.Contains("...<Board"))
                        {
                            string fullname = "";
                            try
                            {
                                // Exceptions from the device-details lookup are passed on to the
                                // caller of DeviceName. This includes DEVICE_DETAILS_ERROR, raised
                                // when the adapter has no hardware IDs.
                                fullname = ((CPIE)this).GetCompleteName();
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                            // An empty result, meaning no matching instance was found, keeps the
                            // shortened name.
                            if (fullname != string.Empty)
                            {
                                if (fullname.Contains("#"))
                                {
                                    // Everything from the first '#' on is dropped, so "Net Adapter
                                    // #2" becomes "Net Adapter " with its trailing space.
                                    fullname = fullname.Substring(0, fullname.IndexOf('#'));
                                }
                                if (this.m_Device.Contains("...<Board"))
                                {
                                    // The text after the last '<' in the current name becomes the
                                    // suffix that is appended after the full name. For example,
                                    // "Net...<Board 12" gives "<Board 12".
                                    string[] tmp = this.m_deviceName.Split('<');
                                    boardNumber = "<" + tmp[tmp.Length - 1];
                                }
                                this.m_deviceName = fullname;
                            }
                        }
                    }

                    // Boards 0 and 1 get no suffix; a higher board adds "(n)", so Board 3 turns
                    // "CP 1613" into "CP 1613(3)". The empty check keeps a "<Board" suffix from
                    // also getting "(n)".
                    if (this.Board > 1 && boardNumber == string.Empty)
                    {
                        boardNumber = "(" + this.Board.ToString() + ")";
                    }

                    this.m_deviceName += boardNumber;
                }
                return m_deviceName;
            }
        }


        /// <summary>
        /// Leaves every field null, m_LogDevices included, so Unit, HWID and ActiveLogDevice fail
        /// until LogDevices is assigned. DeviceType stays at its default.
        /// </summary>
        internal CP()
        {

        }

        public CP(string name, int board, string deviceId, string device, string adapter)
        {
            m_Name = name;
            m_Board = board;
            m_DeviceId = deviceId;
            m_Device = device;
            m_Adapter = adapter;
            // Starts empty; callers must add at least one LogDevice before reading Unit or HWID.
            m_LogDevices = new List<LogDevice>();
            // DeviceType is fixed from deviceId here and is what the classification properties and
            // GetDisplayName switch on.
            DeviceType = CPUtilities.GetDeviceType(m_DeviceId);
        }

        protected string GetOpcInterfaceParameter(string parameter)
        {
            // Builds an item path with length-prefixed unit and device ID. For example, Name
            // "IE1", Adapter "A1", DeviceId "X" and parameter "MACAddr" give
            // "CFG:[Units.IE1.MACAddr]{Unit[2]={A1}DeviceID[1]={X}}". Adapter and DeviceId must be
            // non-null, because their Length is read.
            return "CFG:[Units." + Name + "." + parameter + "]" +
                "{Unit["+Adapter.Length+"]={"+Adapter+"}DeviceID["+
                DeviceId.Length + "]={" + DeviceId + "}}";
        }

        /// <summary>
        /// Maps known DeviceTypes to fixed names. SNTIE and every unlisted type, such as
        /// PCAdapterUsbA2, fall back to Device, which must then be non-null for the length check.
        /// </summary>
        private string GetDisplayName()
        {
            String name = "";
            switch (DeviceType)
            {
                case DeviceType.CP1613:
                    name = "CP 1613";
                    break;
                case DeviceType.CP1613A2:
                    name = "CP 1613 A2";
                    break;
                case DeviceType.CP1623:
                    name = "CP 1623";
                    break;
                case DeviceType.CP1628:
                    name = "CP 1628";
                    break;
                case DeviceType.CP1612:
                    name = "CP 1612";
                    break;
                case DeviceType.CP1616:
                    name = "CP 1616";
                    break;
                case DeviceType.CP1512:
                    name = "CP 1512";
                    break;
                case DeviceType.CP1515:
                    name = "CP 1515";
                    break;
                case DeviceType.CP7515:
                    name = "CP 7515";
                    break;
                case DeviceType.SNTIE:
                    name = "";
                    break;
                case DeviceType.CP5613:
                    name = "CP 5613";
                    break;
                case DeviceType.CP5613A2:
                    name = "CP 5613 A2";
                    break;
                case DeviceType.CP5614A2:
                    name = "CP 5614 A2";
                    break;
                case DeviceType.CP5613A3:
                    name = "CP 5613 A3";
                    break;
                case DeviceType.CP5614A3:
                    name = "CP 5614 A3";
                    break;
                case DeviceType.CP5623:
                    name = "CP 5623";
                    break;
                case DeviceType.CP5624:
                    name = "CP 5624";
                    break;
                // Both cards covered by this one value are shown as "CP 5611".
                case DeviceType.CP5611_OR_5621:
                    name = "CP 5611";
                    break;
                case DeviceType.CP5612:
                    name = "CP 5612";
                    break;
                case DeviceType.CP5622:
                    name = "CP 5622";
                    break;
                case DeviceType.CP5511:
                    name = "CP 5511";
                    break;
                case DeviceType.CP5512:
                    name = "CP 5512";
                    break;
                case DeviceType.CP5711:
                    name = "CP 5711";
                    break;
                case DeviceType.PCAdapter:
                    name = "PC Adapter";
                    break;
                case DeviceType.TSAdapter:
                    name = "TS Adapter";
                    break;
                 case DeviceType.TSAdapterIE:
                    name = "TS Adapter IE";
                    break;
                 case DeviceType.USB:
                     name = "USB";
                     break;
                 case DeviceType.PcInternal:
                     name = "PC Internal";
                     break;
                default:
                    name = "";
                    break;
            }

            // An empty table entry, from SNTIE or the default case, falls back to the raw Device
            // string.
            if (string.IsNullOrEmpty(name))
            {
                name = Device;
            }

            // A name of exactly 147 characters passes untouched, while one of 148 becomes 144
            // characters plus "...".
            if (name.Length > (c_MaxDisplayName - 3))
            {
                name = name.Substring(0, (c_MaxDisplayName - 6)) + "...";
            }

            return name;
        }
        public bool IsSoftNet
        {
            get
            {
                // The list is rebuilt on every read. The property returns false only for these
                // thirteen types and true for every other DeviceType, including TSAdapter and
                // TSAdapterIE.
                List<DeviceType> CPs = new List<DeviceType>
                                            {
                                                DeviceType.CP1613A2,
                                                DeviceType.CP1623,
                                                DeviceType.CP1628,
                                                DeviceType.CP1613,
                                                DeviceType.CP5613,
                                                DeviceType.CP5613A2,
                                                DeviceType.CP5614A2,
                                                DeviceType.CP5613A3,
                                                DeviceType.CP5614A3,
                                                DeviceType.CP5623,
                                                DeviceType.CP5624,
                                                DeviceType.PCAdapter,
                                                DeviceType.USB
                                            };

                if (CPs.Contains(DeviceType))
                    return false;
                else
                    return true;
            }
        }
    }
}
