/*
 * Reads and writes the settings and diagnostic data of one logical device, which is identified by
 * m_name and backed by the CP passed to the constructor. Configuration values are stored as text
 * keys through EpaApiManager and, for a few calls, S7EpaApiWrapper. Diagnostics and actions
 * instead call named exports of an OpcInterfaceManager DLL, and each method picks the DLL from the
 * CP's DeviceType. Many keys are encoded differently depending on whether PROCESSOR_ARCHITECTURE
 * is "AMD64": that case uses digits or true/false, and the other case uses YES/NO or upper-case
 * names. Most methods report failure through an out error code, but unsupported device types and
 * unparsable values throw instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using CommunicationSettings.CPUtils.S7Interfaces;
using Siemens.Common.Trace;
namespace CommunicationSettings.CPUtils
{
	public sealed class LogDevicePB : LogDevice
	{
		/// <summary>
		/// Device types treated as one family. Membership gates Switch_Output, TimeSynchMode,
		/// PowerOn and the FPGA version read, and selects the EP5613 DLL for network detection.
		/// </summary>
		private List<DeviceType> CP5613FamilyDeviceTypeList = new List<DeviceType>(new DeviceType[]
		{
			DeviceType.CP5613,
			DeviceType.CP5613A2,
			DeviceType.CP5614A2,
			DeviceType.CP5613A3,
			DeviceType.CP5614A3,
			DeviceType.CP5623,
			DeviceType.CP5624
		});

		/// <summary>
		/// True only when the LAST_ACTIVE_DEVICE read succeeds and its value reads as true. A read
		/// error therefore yields false even if some value came back.
		/// </summary>
		public bool isActiveDevice
		{
			get
			{
				int error;
				return this.GetIsActive(out error) && error == 0;
			}
		}

		/// <summary>
		/// Only these four types have the operation data read by GetTemperature and GetPowerOnTime.
		/// Any other type makes those methods throw.
		/// </summary>
		public bool SupportsOperationData
		{
			get
			{
				return this.m_cp.DeviceType == DeviceType.CP5623 || this.m_cp.DeviceType == DeviceType.CP5624 || this.m_cp.DeviceType == DeviceType.CP5613A3 || this.m_cp.DeviceType == DeviceType.CP5614A3;
			}
		}

		public LogDevicePB(string name, CP cp, int index)
			: base(name, cp, index)
		{
		}

		public override string DisplayName
		{
			get
			{
				return base.Name;
			}
		}

		/// <summary>
		/// Any nonzero result from the wrapper is turned into UnexpectedEpaApiResponseException, so
		/// callers get a description only on success.
		/// </summary>
		public ParameterDescription GetParameterDescription(string parameter)
		{
			ParameterDescription result;
			int error = S7EpaApiWrapper.Instance.GetParameterDescription(this.m_name, parameter, out result);
			if (error != 0)
			{
				throw new UnexpectedEpaApiResponseException(error);
			}
			return result;
		}

		/// <summary>
		/// The `as` cast yields null when m_cp is not a CPPB, so every method reading
		/// CurrentCP.DeviceType requires a CPPB-backed device.
		/// </summary>
		private CPPB CurrentCP
		{
			get
			{
				return this.m_cp as CPPB;
			}
		}

		/// <summary>
		/// CP5611_OR_5621 and CP5512 store the flag inverted under DP_MODE, while all other types
		/// use NUMBER_OF_MEMBERS_USED directly. Example: a CP5512 on AMD64 whose DP_MODE reads
		/// "false" gives storedValue false, so the method returns true.
		/// </summary>
		public bool GetIsInDPMode(out int error)
		{
			bool inverted = this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621 || this.CurrentCP.DeviceType == DeviceType.CP5512;
			string name = inverted ? "DP_MODE" : "NUMBER_OF_MEMBERS_USED";
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, name, out error);
			bool storedValue;
			// On AMD64 the value must parse as true/false, and any other text makes bool.Parse
			// throw FormatException. Elsewhere anything but "yes" counts as false.
			if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				storedValue = bool.Parse(logDeviceValue.ToString().ToLowerInvariant());
			}
			else
			{
				storedValue = (logDeviceValue.ToString().ToLowerInvariant() == "yes");
			}
			if (inverted)
			{
				return !storedValue;
			}
			return storedValue;
		}

		/// <summary>
		/// Mirrors GetIsInDPMode: the same key choice, the same inversion and the same
		/// per-architecture text. Setting true on a CP5611_OR_5621 under x86 therefore writes
		/// DP_MODE = "NO".
		/// </summary>
		public void SetIsInDPMode(bool value, out int error)
		{
			bool inverted = this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621 || this.CurrentCP.DeviceType == DeviceType.CP5512;
			string name = inverted ? "DP_MODE" : "NUMBER_OF_MEMBERS_USED";
			bool storedValue = inverted ? (!value) : value;
			string text;
			if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				text = (storedValue ? "true" : "false");
			}
			else
			{
				text = (storedValue ? "YES" : "NO");
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, name, text, out error);
		}

		/// <summary>
		/// Each supported type maps to its own DLL and export, and all of them share the
		/// Diagnosis.StartNetDetection parameter. CP5611_OR_5621 uses the EP5711 DLL with a
		/// CP5611-named export.
		/// </summary>
		public string DoNetworkDetection(out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_StartNetworkDetection", this.GetOPCInterfaceParameter("Diagnosis.StartNetDetection"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_StartNetworkDetection", this.GetOPCInterfaceParameter("Diagnosis.StartNetDetection"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5611_StartNetworkDetection", this.GetOPCInterfaceParameter("Diagnosis.StartNetDetection"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_StartNetworkDetection", this.GetOPCInterfaceParameter("Diagnosis.StartNetDetection"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_StartNetworkDetection", this.GetOPCInterfaceParameter("Diagnosis.StartNetDetection"), out error));
			}
			// For an unsupported type nothing is called: error is set to -1 and an empty string is
			// returned.
			Logger.LogError("Do network connection is not supported for the device {0}", this.m_name);
			error = -1;
			return "";
		}

		/// <summary>
		/// MPI (written as "0" on AMD64) is chosen for a UserDefined profile, or for Standard on a
		/// CP5611_OR_5621 when following bus nodes are included. Every other combination gets DP
		/// ("1" on AMD64).
		/// </summary>
		public void SetSubnetType(BusProfile profile, bool includeFollowingBusNodes, out int error)
		{
			string text = "";
			string processorArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");

			if ((profile == BusProfile.Standard && this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621 && includeFollowingBusNodes) || profile == BusProfile.UserDefined)
			{
				text = (processorArchitecture == "AMD64" ? "0" : "MPI");
			}
			else
			{
				text = (processorArchitecture == "AMD64" ? "1" : "DP");
			}

			EpaApiManager.SetLogDeviceValue(this.m_name, "SUBNET_TYP", text, out error);
		}

		/// <summary>
		/// CP5611_OR_5621 and AMD64 hosts read the lower-case key n_master directly. Only x86 hosts
		/// with other types try NUMBER_OF_MASTERS first.
		/// </summary>
		public int GetNumberOfMasters(out int error)
		{
			string name = "";
			if (this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				name = "n_master";
			}
			else if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				name = "n_master";
			}
			else
			{
				name = "NUMBER_OF_MASTERS";
			}

			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, name, out error);

			// If the upper-case key fails, it retries with n_master. The error from that retry is
			// what the caller sees.
			if (error != 0 && name == "NUMBER_OF_MASTERS")
			{
				logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "n_master", out error);
			}

			int result;
			// A value that does not parse as an int, including a missing value, throws rather than
			// returning a default.
			if (!int.TryParse(logDeviceValue, out result))
			{
				throw new UnexpectedEpaApiResponseException("GetNumberOfMasters");
			}
			return result;
		}

		public bool GetIsActive(out int error)
		{
			bool result;
			string logDeviceNdiValue = EpaApiManager.GetLogDeviceNdiValue(this.m_name, "LAST_ACTIVE_DEVICE", out error);
			// Accepts both encodings: true/false on any case via bool.TryParse, and otherwise a
			// case-insensitive "yes".
			if (bool.TryParse(logDeviceNdiValue, out result))
			{
				return result;
			}
			return logDeviceNdiValue.ToLower() == "yes";
		}

		/// <summary>
		/// Uses the same key selection and n_master retry as GetNumberOfMasters, so a value written
		/// here is read back by that method.
		/// </summary>
		public void SetNumberOfMasters(int value, out int error)
		{
			string name = "";
			if (this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				name = "n_master";
			}
			else if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				name = "n_master";
			}
			else
			{
				name = "NUMBER_OF_MASTERS";
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, name, value.ToString(), out error);

			if (error != 0 && name == "NUMBER_OF_MASTERS")
			{
				EpaApiManager.SetLogDeviceValue(this.m_name, "n_master", value.ToString(), out error);
			}
		}

		/// <summary>
		/// Unlike GetNumberOfMasters, there is no fallback key. A read error or an unparsable value
		/// both throw InvalidOperationException, with the raw value in the message.
		/// </summary>
		public int GetNumberOfSlaves(out int error)
		{
			string name = "";
			if (this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				name = "n_slaves";
			}
			else if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				name = "n_slaves";
			}
			else
			{
				name = "NUMBER_OF_SLAVES";
			}
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, name, out error);
			int result;
			if (error != 0 || !int.TryParse(logDeviceValue, out result))
			{
				throw new InvalidOperationException("GetNumberOfSlaves: Could not parse value " + logDeviceValue);
			}
			return result;
		}

		/// <summary>
		/// Uses the same key selection as GetNumberOfSlaves but does not retry on error.
		/// </summary>
		public void SetNumberOfSlaves(int value, out int error)
		{
			string name = "";
			if (this.CurrentCP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				name = "n_slaves";
			}
			else if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				name = "n_slaves";
			}
			else
			{
				name = "NUMBER_OF_SLAVES";
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, name, value.ToString(), out error);
		}

		/// <summary>
		/// The value is passed through as raw text, and SetHighestStatAddr writes it back
		/// unchanged. GetHighestStatAddrList supplies the allowed choices.
		/// </summary>
		public string GetHighestStatAddr(out int error)
		{
			return EpaApiManager.GetLogDeviceValue(this.m_name, "highest_adr", out error);
		}

		public void SetHighestStatAddr(string value, out int error)
		{
			EpaApiManager.SetLogDeviceValue(this.m_name, "highest_adr", value, out error);
		}

		/// <summary>
		/// Only "no" or "false" in any case, or "0", count as false. Every other value, such as
		/// "yes", "1" or "true", counts as true, so both architecture encodings read back
		/// correctly.
		/// </summary>
		public bool GetCheckAddress(out int error)
		{
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "check_own_addr", out error);
			return !(logDeviceValue.ToLower() == "no" || logDeviceValue.ToLower() == "false" || logDeviceValue == "0");
		}

		/// <summary>
		/// The return value is always true, whatever error says, so callers must check error to
		/// detect failure.
		/// </summary>
		public bool SetCheckAddress(bool value, out int error)
		{
			string text = string.Empty;
			if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				text = (value ? "true" : "false");
			}
			else
			{
				text = (value ? "YES" : "NO");
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "check_own_addr", text, out error);
			return true;
		}

		/// <summary>
		/// error is always 0 here. Each entry is split on '/' and its second part is kept, so
		/// "a/12/x" yields "12". Entries without a '/' throw IndexOutOfRange inside the loop and
		/// are silently skipped.
		/// </summary>
		public List<string> GetHighestStatAddrList(out int error)
		{
			error = 0;
			List<string> mostSpecializedList = S7EpaApiWrapper.Instance.GetMostSpecializedList(this.m_name, "highest_adr");
			List<string> list = new List<string>();
			foreach (string entry in mostSpecializedList)
			{
				try
				{
					list.Add(entry.Split(new char[]
					{
						'/'
					})[1]);
				}
				catch (Exception)
				{
				}
			}
			return list;
		}

		public BusProfile GetBusProfile(out int error)
		{
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "Busparam", out error);
			BusProfile result;
			// The value is lower-cased with en-US rules and trimmed, so both numeric and named
			// forms are accepted. Example: " Std " becomes "std", which maps to Standard.
			switch (logDeviceValue.ToLower(new CultureInfo("en-US")).Trim())
			{
			case "0":
			case "dp":
				result = BusProfile.DP;
				break;
			case "std":
			case "standard":
			case "1":
				result = BusProfile.Standard;
				break;
			case "2":
			case "uni":
			case "universal":
				result = BusProfile.Universal;
				break;
			case "3":
			case "user":
			case "userdefined":
				result = BusProfile.UserDefined;
				break;
			// Any text not listed, including an empty value, throws instead of falling back to a
			// default profile.
			default:
				throw new InvalidOperationException("Could not parse BusProfile value " + logDeviceValue);
			}
			return result;
		}

		/// <summary>
		/// On AMD64 the profile is written as a digit 0 to 3, the same mapping GetBusProfile reads.
		/// Elsewhere the enum name is upper-cased: UserDefined becomes "USERDEFINED", which
		/// GetBusProfile reads back through "userdefined".
		/// </summary>
		public void SetBusProfile(BusProfile value, out int error)
		{
			string text = string.Empty;
			if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				switch (value)
				{
				case BusProfile.DP:
					text = "0";
					break;
				case BusProfile.Standard:
					text = "1";
					break;
				case BusProfile.Universal:
					text = "2";
					break;
				case BusProfile.UserDefined:
					text = "3";
					break;
				// Only on AMD64 does an enum value outside the four profiles throw. On other
				// architectures every value is written by its name.
				default:
					throw new ArgumentException("BusProfile.Current cannot be used directly", "value");
				}
			}
			else
			{
				text = value.ToString().ToUpperInvariant();
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "Busparam", text, out error);
		}

		/// <summary>
		/// The stored text is converted to an int and cast with no range check, so any integer
		/// becomes a BaudRateEnum value. Non-numeric text throws.
		/// </summary>
		public BaudRateEnum GetBaudrate(out int error)
		{
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "BAUDRATE", out error);
			return (BaudRateEnum)Convert.ToInt32(logDeviceValue);
		}

		/// <summary>
		/// The baud rate is first applied through LogDeviceSetBusparams. BAUDRATE is written
		/// directly only when that call returns 1, and any other result is handed back in error
		/// unchanged.
		/// </summary>
		public void SetBaudrate(BaudRateEnum value, out int error)
		{
			error = S7EpaApiWrapper.Instance.LogDeviceSetBusparams(this.m_name, ((int)value).ToString());
			if (error == 1)
			{
				EpaApiManager.SetLogDeviceValue(this.m_name, "BAUDRATE", ((int)value).ToString(), out error);
			}
		}

		/// <summary>
		/// Soft entry is stored inverted: "no" or "0" means true. The result is false whenever the
		/// read fails.
		/// </summary>
		public bool GetSoftEntry(out int error)
		{
			string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "SOFT_ENTRY", out error);
			return error == 0 && (logDeviceValue.ToLower() == "no" || logDeviceValue == "0");
		}

		/// <summary>
		/// Writes the inverted encoding that GetSoftEntry expects. true becomes "0" on AMD64 and
		/// "NO" elsewhere.
		/// </summary>
		public void SetSoftEntry(bool value, out int error)
		{
			string text;
			if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
			{
				text = (value ? "0" : "1");
			}
			else
			{
				text = (value ? "NO" : "YES");
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "SOFT_ENTRY", text, out error);
		}

		/// <summary>
		/// The value must fit in a short. Non-numeric text or a value above 32767 makes
		/// Convert.ToInt16 throw.
		/// </summary>
		public short GetStationAddr(out int error)
		{
			return Convert.ToInt16(EpaApiManager.GetLogDeviceValue(this.m_name, "TS_ADR", out error));
		}

		public void SetStationAddr(short value, out int error)
		{
			EpaApiManager.SetLogDeviceValue(this.m_name, "TS_ADR", value.ToString(), out error);
		}

		public string GetTimeout(out int error)
		{
			return EpaApiManager.GetLogDeviceValue(this.m_name, "L4_TIMEOUT", out error);
		}

		public void SetTimeout(string value, out int error)
		{
			EpaApiManager.SetLogDeviceValue(this.m_name, "L4_TIMEOUT", value, out error);
		}

		/// <summary>
		/// Restricted to the CP5613 family. Any other type throws a plain Exception with an empty
		/// message, and error is left unassigned by the call.
		/// </summary>
		public string GetSwitchOutput(out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				return EpaApiManager.GetLogDeviceValue(this.m_name, "Switch_Output", out error);
			}
			throw new Exception("");
		}

		public void SetSwitchOutput(string value, out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				EpaApiManager.SetLogDeviceValue(this.m_name, "Switch_Output", value, out error);
				return;
			}
			throw new Exception("");
		}

		/// <summary>
		/// Both architectures return NO/MASTER/SLAVE text. On AMD64 the stored digits 0, 1 and 2
		/// are translated, and any other digit is returned as stored.
		/// </summary>
		public string GetTimeSynchMode(out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				string logDeviceValue = EpaApiManager.GetLogDeviceValue(this.m_name, "TimeSynchMode", out error);
				if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
				{
					string text;
					if ((text = logDeviceValue) != null)
					{
						if (!(text == "0"))
						{
							if (!(text == "1"))
							{
								if (text == "2")
								{
									logDeviceValue = "SLAVE";
								}
							}
							else
							{
								logDeviceValue = "MASTER";
							}
						}
						else
						{
							logDeviceValue = "NO";
						}
					}
				}
				return logDeviceValue;
			}
			throw new Exception("");
		}

		/// <summary>
		/// Reverse of GetTimeSynchMode. On AMD64 "NO", "MASTER" and "SLAVE" become "0", "1" and
		/// "2", while any other text, or text already in digit form, is written unchanged.
		/// </summary>
		public void SetTimeSynchMode(string value, out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
				{
					string text;
					if ((text = value) != null)
					{
						if (!(text == "NO"))
						{
							if (!(text == "MASTER"))
							{
								if (text == "SLAVE")
								{
									value = "2";
								}
							}
							else
							{
								value = "1";
							}
						}
						else
						{
							value = "0";
						}
					}
				}
				EpaApiManager.SetLogDeviceValue(this.m_name, "TimeSynchMode", value, out error);
				return;
			}
			throw new Exception("");
		}

		/// <summary>
		/// CP5711 and the CP5612/CP5622 pair have their own DLLs. Every other type, including those
		/// outside the CP5613 family, falls through to the EP5613 export.
		/// </summary>
		public string GetSWVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetSWVersion", this.GetOPCInterfaceParameter("Diagnosis.SWVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetSWVersion", this.GetOPCInterfaceParameter("Diagnosis.SWVersion"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetSWVersion", this.GetOPCInterfaceParameter("Diagnosis.SWVersion"), out error));
		}

		/// <summary>
		/// Same dispatch as GetSWVersion, plus a branch that sends PCAdapterUsbA2 to its own DLL.
		/// </summary>
		public string GetFWVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetFWVersion", this.GetOPCInterfaceParameter("Diagnosis.FWVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetFWVersion", this.GetOPCInterfaceParameter("Diagnosis.FWVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_GetFWVersion", this.GetOPCInterfaceParameter("Diagnosis.FWVersion"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetFWVersion", this.GetOPCInterfaceParameter("Diagnosis.FWVersion"), out error));
		}

		public string GetHWVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetHWVersion", this.GetOPCInterfaceParameter("Diagnosis.HWVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetHWVersion", this.GetOPCInterfaceParameter("Diagnosis.HWVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_GetHWVersion", this.GetOPCInterfaceParameter("Diagnosis.HWVersion"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetHWVersion", this.GetOPCInterfaceParameter("Diagnosis.HWVersion"), out error));
		}

		/// <summary>
		/// The export name is the same for every type; only the DLL changes. CP5611_OR_5621 is
		/// answered by the DIAGDISP DLL.
		/// </summary>
		public string GetSerial(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_GetSerial", this.GetOPCInterfaceParameter("Diagnosis.Serial"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_GetSerial", this.GetOPCInterfaceParameter("Diagnosis.Serial"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5611_OR_5621)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_GetSerial", this.GetOPCInterfaceParameter("Diagnosis.Serial"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_GetSerial", this.GetOPCInterfaceParameter("Diagnosis.Serial"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_GetSerial", this.GetOPCInterfaceParameter("Diagnosis.Serial"), out error));
		}

		/// <summary>
		/// Always served by DIAGDISP, regardless of device type.
		/// </summary>
		public string GetHardware(out int error)
		{
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_GetHWResources", this.GetOPCInterfaceParameter("Diagnosis.Hardware"), out error));
		}

		/// <summary>
		/// Unlike the other version reads, there is no fallback: types outside CP5711,
		/// CP5612/CP5622 and the CP5613 family throw.
		/// </summary>
		public string GetFPGAVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetFpgaVersion", this.GetOPCInterfaceParameter("Diagnosis.FPGAVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetFPGAVersion", this.GetOPCInterfaceParameter("Diagnosis.FPGAVersion"), out error));
			}
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetFPGAVersion", this.GetOPCInterfaceParameter("Diagnosis.FPGAVersion"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Only CP5612/CP5622 and PCAdapterUsbA2 are supported. CP5711 uses the separate Mini/Maxi
		/// bootloader reads instead.
		/// </summary>
		public string GetBootloaderVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetBootloaderVersion", this.GetOPCInterfaceParameter("Diagnosis.BootloaderVersion"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_GetBootloaderVersion", this.GetOPCInterfaceParameter("Diagnosis.BootloaderVersion"), out error));
			}
			throw new Exception("");
		}

		public string GetBootloaderMaxiVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetBootloaderMaxiVersion", this.GetOPCInterfaceParameter("Diagnosis.BootloaderMaxiVersion"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Always calls the EP5612 DLL, whatever the device type.
		/// </summary>
		public string GetMLFB_Number(out int error)
		{
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetMLFBNumber", this.GetOPCInterfaceParameter("Diagnosis.GetMLFBNumber"), out error));
		}

		public string GetBootloaderMiniVersion(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetBootloaderMiniVersion", this.GetOPCInterfaceParameter("Diagnosis.BootloaderMiniVersion"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Bus parameters as reported by DIAGDISP diagnostics. GetBusParameters instead reads the
		/// configured values from the stored keys.
		/// </summary>
		public string GetBusparams(out int error)
		{
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_BusParam", this.GetOPCInterfaceParameter("Diagnosis.BusParams"), out error));
		}

		/// <summary>
		/// Only error is returned; the DLL's result value is discarded. StopBlink is the matching
		/// call.
		/// </summary>
		public void StartBlink(out int error)
		{
			OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_StartBlinkCp", this.GetOPCInterfaceParameter("Diagnosis.StartBlink"), out error);
		}

		public void StopBlink(out int error)
		{
			OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_StopBlinkCp", this.GetOPCInterfaceParameter("Diagnosis.StopBlink"), out error);
		}

		public string GetLifeList(out int error)
		{
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.DIAGDISP, "OPC_LifeList", this.GetOPCInterfaceParameter("Diagnosis.LifeList"), out error));
		}

		/// <summary>
		/// Stored as an NDI value rather than a log-device value, like DPRAMApp and
		/// LAST_ACTIVE_DEVICE.
		/// </summary>
		public string GetDPRamPath(out int error)
		{
			return EpaApiManager.GetLogDeviceNdiValue(this.m_name, "DPRAMPath", out error);
		}

		public void SetDPRamPath(string value, out int error)
		{
			EpaApiManager.SetLogDeviceNdiValue(this.m_name, "DPRAMPath", value, out error);
		}

		public string GetDPRamMode(out int error)
		{
			return EpaApiManager.GetLogDeviceNdiValue(this.m_name, "DPRAMApp", out error);
		}

		public void SetDPRamMode(string value, out int error)
		{
			EpaApiManager.SetLogDeviceNdiValue(this.m_name, "DPRAMApp", value, out error);
		}

		public string GetLSAPList(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), out error));
		}

		/// <summary>
		/// Uses the same per-type DLL dispatch as GetLSAPList and writes value through WriteToDll.
		/// </summary>
		public void SetLSAPList(string value, out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), value, out error);
				return;
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), value, out error);
				return;
			}
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetLSAPList", this.GetOPCInterfaceParameter("Diagnosis.LSAPList"), value, out error);
		}

		/// <summary>
		/// Same dispatch as GetLSAPList. SetBusStatReset sends a reset through the matching export
		/// names.
		/// </summary>
		public string GetBusStat(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_Busstat", this.GetOPCInterfaceParameter("Diagnosis.BusStat"), out error));
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_Busstat", this.GetOPCInterfaceParameter("Diagnosis.BusStat"), out error));
			}
			return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_Busstat", this.GetOPCInterfaceParameter("Diagnosis.BusStat"), out error));
		}

		/// <summary>
		/// Reads the same key as GetSwitchOutput, with the same CP5613-family restriction.
		/// </summary>
		public string GetSwitch_Output(out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				return EpaApiManager.GetLogDeviceValue(this.m_name, "Switch_Output", out error);
			}
			throw new Exception("");
		}

		public string GetPowerOn(out int error)
		{
			if (this.CP5613FamilyDeviceTypeList.Contains(this.CP.DeviceType))
			{
				return Convert.ToString(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_GetPowerOn", this.GetOPCInterfaceParameter("Diagnosis.PowerOn"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Read through the EP5613 DLL, and only for types in SupportsOperationData. The result
		/// must convert to an int.
		/// </summary>
		public int GetTemperature(out int error)
		{
			if (this.SupportsOperationData)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5623_Temperature", this.GetOPCInterfaceParameter("Diagnosis.Temperature"), out error));
			}
			throw new Exception("");
		}

		public int GetPowerOnTime(out int error)
		{
			if (this.SupportsOperationData)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5613, "OPC_CP5623_PowerOnTime", this.GetOPCInterfaceParameter("Diagnosis.PowerOnTime"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Only CP5711 and PCAdapterUsbA2 report a USB type. Any other type throws.
		/// </summary>
		public int GetUSBType(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_USBType", this.GetOPCInterfaceParameter("Diagnosis.USBType"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_USBType", this.GetOPCInterfaceParameter("Diagnosis.USBType"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Sends filename through WriteToDll to DIAGDISP and casts the returned object to string.
		/// </summary>
		public string GetDpDataBaseContent(string filename, out int error)
		{
			return (string)OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.DIAGDISP, "OPC_ReadDpDatabase", this.GetOPCInterfaceParameter("Diagnosis.USBType"), filename, out error);
		}

		public int GetUSBStatus(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_USBStatus", this.GetOPCInterfaceParameter("Diagnosis.USBStatus"), out error));
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return Convert.ToInt32(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_USBStatus", this.GetOPCInterfaceParameter("Diagnosis.USBStatus"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// CP5711 is the only type supported, and its result is converted to a bool.
		/// </summary>
		public bool GetExtPower(out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				return Convert.ToBoolean(OpcInterfaceManager.ReadFromDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_ExtPower", this.GetOPCInterfaceParameter("Diagnosis.ExtPower"), out error));
			}
			throw new Exception("");
		}

		/// <summary>
		/// Reset, Restart and SetActive all go through EPDIAGEX, forwarding value unchanged, and do
		/// not depend on device type.
		/// </summary>
		public void SetReset(bool value, out int error)
		{
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EPDIAGEX, "OPC_EpResetCp", this.GetOPCInterfaceParameter("Reset"), value, out error);
		}

		public void SetRestart(bool value, out int error)
		{
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EPDIAGEX, "OPC_EpRestartCp", this.GetOPCInterfaceParameter("Restart"), value, out error);
		}

		public void SetSetActive(bool value, out int error)
		{
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EPDIAGEX, "OPC_SetLogDeviceActive", this.GetOPCInterfaceParameter("SetActive"), value, out error);
		}

		/// <summary>
		/// PCAdapterUsbA2 has its own branch here. Every type not matched falls back to the EP5613
		/// DLL.
		/// </summary>
		public void SetDPRamSave(bool value, out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_SaveDPR", this.GetOPCInterfaceParameter("Diagnosis.DPRamSave"), value, out error);
				return;
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_SaveDPR", this.GetOPCInterfaceParameter("Diagnosis.DPRamSave"), value, out error);
				return;
			}
			if (this.CP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EPPCADAPTERA2, "OPC_PC_ADAPTER_A2_SaveDPR", this.GetOPCInterfaceParameter("Diagnosis.DPRamSave"), value, out error);
				return;
			}
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_SaveDPR", this.GetOPCInterfaceParameter("Diagnosis.DPRamSave"), value, out error);
		}

		/// <summary>
		/// There is no PCAdapterUsbA2 branch, so that type falls through to EP5613 together with
		/// all other unmatched types.
		/// </summary>
		public void SetLSAPResetErrCnt(bool value, out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_ResetLSAPConflictCnt", this.GetOPCInterfaceParameter("Diagnosis.LSAPResetErrCnt"), value, out error);
				return;
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_ResetLSAPConflictCnt", this.GetOPCInterfaceParameter("Diagnosis.LSAPResetErrCnt"), value, out error);
				return;
			}
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_ResetLSAPConflictCnt", this.GetOPCInterfaceParameter("Diagnosis.LSAPResetErrCnt"), value, out error);
		}

		public void SetBusStatReset(bool value, out int error)
		{
			if (this.CP.DeviceType == DeviceType.CP5711)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5711, "OPC_CP5711_BusstatReset", this.GetOPCInterfaceParameter("Diagnosis.BusStatReset"), value, out error);
				return;
			}
			if (this.CP.DeviceType == DeviceType.CP5612 || this.CP.DeviceType == DeviceType.CP5622)
			{
				OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5612, "OPC_CP5612_BusstatReset", this.GetOPCInterfaceParameter("Diagnosis.BusStatReset"), value, out error);
				return;
			}
			OpcInterfaceManager.WriteToDll(OpcInterfaceDlls.EP5613, "OPC_CP5613_BusstatReset", this.GetOPCInterfaceParameter("Diagnosis.BusStatReset"), value, out error);
		}

		/// <summary>
		/// The listed types expose the station as StationType. Every other type, such as CP5613 or
		/// CP5611_OR_5621, reads act_station.
		/// </summary>
		public string GetActiveStation(out int error)
		{
			if (this.CurrentCP.DeviceType == DeviceType.CP5613A2 || this.CurrentCP.DeviceType == DeviceType.CP5614A2 || this.CurrentCP.DeviceType == DeviceType.CP5613A3 || this.CurrentCP.DeviceType == DeviceType.CP5614A3 || this.CurrentCP.DeviceType == DeviceType.CP5711 || this.CurrentCP.DeviceType == DeviceType.CP5612 || this.CurrentCP.DeviceType == DeviceType.CP5624 || this.CurrentCP.DeviceType == DeviceType.CP5622 || this.CurrentCP.DeviceType == DeviceType.PCAdapterUsbA2)
			{
				return EpaApiManager.GetLogDeviceValue(this.m_name, "StationType", out error);
			}
			return EpaApiManager.GetLogDeviceValue(this.m_name, "act_station", out error);
		}

		public BusParameters GetBusParameters(BusProfile profile, BaudRateEnum baudRate, bool useCurrentProfile, out int error)
		{
			// The finally block deletes this name only when it names the temporary device; the live
			// one that a non-administrator reads is kept.
			string logDeviceName = string.Empty;
			// Stays true if the role check throws, so the temporary-device path is then taken.
			bool isAdmin = true;
			try
			{
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal windowsPrincipal = new WindowsPrincipal(identity);
				isAdmin = windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
				identity.Dispose();
			}
			catch
			{
				Logger.LogError("Isadmin check failed in getbusParameters. Default true value will be used.");
			}
			BusParameters result;
			try
			{
				// A non-administrator reads the live device as it is, so profile, baudRate and
				// useCurrentProfile have no effect in that case.
				if (!isAdmin)
				{
					logDeviceName = this.m_name;
				}
				else
				{
					// Work is done on a temporary copy so the profile and baud rate can be applied
					// without changing the real device. The failure is only logged, and the method
					// goes on with whatever name came back.
					error = S7EpaApiWrapper.Instance.CreateTemporaryLogDevice(this.m_name, out logDeviceName);
					if (error != 0)
					{
						Logger.LogError("CreateTemporaryLogDevice");
					}
					string profileValue = string.Empty;
					if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64")
					{
						switch (profile)
						{
						case BusProfile.DP:
							profileValue = "0";
							break;
						case BusProfile.Standard:
							profileValue = "1";
							break;
						case BusProfile.Universal:
							profileValue = "2";
							break;
						case BusProfile.UserDefined:
							profileValue = "3";
							break;
						}
					}
					else
					{
						profileValue = profile.ToString().ToUpperInvariant();
					}
					// The profile is encoded with the same per-architecture text as SetBusProfile.
					EpaApiManager.SetLogDeviceValue(logDeviceName, "Busparam", profileValue, out error);
					if (error != 0)
					{
						Logger.LogError("Error setting bus param of temp logdev");
					}
					// A user-defined profile skips the baud-rate call. It sets ttr to 78 unless
					// the caller asked to keep the current values.
					if (profile == BusProfile.UserDefined)
					{
						if (!useCurrentProfile)
						{
							EpaApiManager.SetLogDeviceValue(logDeviceName, "ttr", "78", out error);
							if (error != 0)
							{
								Logger.LogError("Error setting ttr in temp logdev in user-defined profile");
							}
						}
					}
					else if (baudRate != BaudRateEnum.BAUD_INVALID)
					{
						error = S7EpaApiWrapper.Instance.LogDeviceSetBusparams(logDeviceName, ((int)baudRate).ToString());
						if (error != 0)
						{
							Logger.LogError("Error setting bus parameters in temp logdev");
						}
					}
				}
				// Eleven keys are read in turn, and a read error is only logged. error finally
				// holds the result of the last read (ttr). An int.Parse failure on any key jumps
				// to the catch block.
				BusParameters busParameters = new BusParameters();
				busParameters.BPTSlot = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tslot", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPMinTsdr = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "MinTsdr", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPMaxTsdr = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "MaxTsdr", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTset = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tset", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTqui = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tqui", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPGapFactor = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tgap", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPRetryLimit = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "retries", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTrdy = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "trdy", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTid1 = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tid1", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTid2 = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "tid2", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				busParameters.BPTtr = int.Parse(EpaApiManager.GetLogDeviceValue(logDeviceName, "ttr", out error));
				if (error != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
				result = busParameters;
			}
			catch
			{
				// Any exception, including one from int.Parse, returns null with error 1. The
				// finally block still runs.
				error = 1;
				result = null;
			}
			finally
			{
				// Runs even after an exception, so the temporary device does not outlive the call.
				// For a non-administrator the name here is the live device's own name, which is kept.
				int deleteError = isAdmin ? S7EpaApiWrapper.Instance.DeleteTemporaryLogDevice(logDeviceName) : 0;
				if (deleteError != 0)
				{
					Logger.LogError("Error reading bus parameter in temp logdev");
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the same eleven keys that GetBusParameters reads, in the same order. It stops at
		/// the first failure and returns that code, also in error, leaving earlier keys already
		/// written. It returns 0 once all writes succeed.
		/// </summary>
		public int SetBusParameters(BusParameters parameters, out int error)
		{
			EpaApiManager.SetLogDeviceValue(this.m_name, "tslot", parameters.BPTSlot.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "MinTsdr", parameters.BPMinTsdr.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "MaxTsdr", parameters.BPMaxTsdr.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "tset", parameters.BPTset.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "tqui", parameters.BPTqui.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "tgap", parameters.BPGapFactor.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "retries", parameters.BPRetryLimit.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "trdy", parameters.BPTrdy.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "tid1", parameters.BPTid1.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "tid2", parameters.BPTid2.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			EpaApiManager.SetLogDeviceValue(this.m_name, "ttr", parameters.BPTtr.ToString(), out error);
			if (error != 0)
			{
				return error;
			}
			return 0;
		}

		/// <summary>
		/// Writes ttr alone, without touching the other bus parameters.
		/// </summary>
		public void SetTtrValue(int value, out int error)
		{
			EpaApiManager.SetLogDeviceValue(this.m_name, "ttr", value.ToString(), out error);
		}
	}
}
