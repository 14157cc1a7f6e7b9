/*
 * Declares each native function twice, as 32 and 64 variants with identical signatures, all Cdecl
 * with ANSI marshalling. String arguments go out as char* and StringBuilder buffers come back
 * converted from ANSI. A null string argument goes out as a null pointer. Output strings follow
 * one pattern: the caller gives a StringBuilder and passes a size, and the native side must not
 * write past that StringBuilder's capacity. Every function returns an int except the board value
 * collection, which returns a uint and fills a ushort array.
 */
namespace CommunicationSettings.CPUtils
{
    using System.Runtime.InteropServices;
    using System.Text;

    // One delegate type per S7EpaApi function, looked up by EpaApiManager as
    // "<function>Delegate32" / "<function>Delegate64". Strings are ANSI (char*); lengths are in characters.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceDelDelegate32(string logDevice);
    /// <summary>
    /// The 64 variant repeats the 32 one exactly; only the suffix the lookup uses differs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceDelDelegate64(string logDevice);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCopyDelegate32(string from, string to);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCopyDelegate64(string from, string to);
    /// <summary>
    /// size is passed by ref, so it goes in as the buffer size and the native side can write a
    /// value back. index is an int here but a uint in LogNameGetEnum.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetEnumDelegate32(string netType, int index, StringBuilder logDevice, ref uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetEnumDelegate64(string netType, int index, StringBuilder logDevice, ref uint size);
    /// <summary>
    /// The enumeration index is unsigned here, so a negative C# value cannot be passed without a
    /// cast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetEnumDelegate32(uint index, StringBuilder logName, ref uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetEnumDelegate64(uint index, StringBuilder logName, ref uint size);
    /// <summary>
    /// size goes by value, so no length comes back. The result is read from the StringBuilder up to
    /// its first zero character.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetValueDelegate32(string logDevice, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetValueDelegate64(string logDevice, string parameter, StringBuilder value, uint size);
    /// <summary>
    /// All three arguments are input strings; nothing is written back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceSetValueDelegate32(string logDevice, string parameter, string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceSetValueDelegate64(string logDevice, string parameter, string value);
    /// <summary>
    /// Same shapes as LogDeviceGetValue and LogDeviceSetValue; only the native function looked up
    /// differs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetNdiValueDelegate32(string logDevice, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceGetNdiValueDelegate64(string logDevice, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceSetNdiValueDelegate32(string logDevice, string parameter, string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceSetNdiValueDelegate64(string logDevice, string parameter, string value);
    /// <summary>
    /// Same get and set shapes as the log device pair, keyed by a logical name instead of a log
    /// device.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetValueDelegate32(string logName, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetValueDelegate64(string logName, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameSetValueDelegate32(string logName, string parameter, string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameSetValueDelegate64(string logName, string parameter, string value);
    /// <summary>
    /// Like the value getters, the output buffer comes with a by-value size and no length is
    /// returned.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetLogDeviceDelegate32(string logName, StringBuilder logDevice, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameGetLogDeviceDelegate64(string logName, StringBuilder logDevice, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameSetLogDeviceDelegate32(string logName, string logDevice);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameSetLogDeviceDelegate64(string logName, string logDevice);
    /// <summary>
    /// LogNameDelete and LogNameDel have identical signatures but stay separate types, because the
    /// lookup goes by function name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameDeleteDelegate32(string logName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameDeleteDelegate64(string logName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameDelDelegate32(string logName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameDelDelegate64(string logName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameCreateDelegate32(string logName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogNameCreateDelegate64(string logName);
    /// <summary>
    /// The getter takes folder, subfolder and file; the setter below takes no folder and adds a
    /// valueType string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_GetParameterMetaDataDelegate32(string folder, string subfolder, string file, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_GetParameterMetaDataDelegate64(string folder, string subfolder, string file, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_SetParameterMetaDataDelegate32(string subfolder, string file, string parameter, string value, string valueType);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_SetParameterMetaDataDelegate64(string subfolder, string file, string parameter, string value, string valueType);
    /// <summary>
    /// The getter addresses a value by key, subkey and parameter; the setter below takes key and
    /// parameter only.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegGetValueDelegate32(string key, string subkey, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegGetValueDelegate64(string key, string subkey, string parameter, StringBuilder value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegSetValueDelegate32(string key, string parameter, string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegSetValueDelegate64(string key, string parameter, string value);
    /// <summary>
    /// typed is a plain int, so any value, not only 0 or 1, reaches the native side unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegCopyKeyTypedDelegate32(string fromKey, string toKey, int typed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_RegCopyKeyTypedDelegate64(string fromKey, string toKey, int typed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCreateFromDefDelegate32(string definition, string newLogDevice);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCreateFromDefDelegate64(string definition, string newLogDevice);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCreateDelegate32(string logDevice, string deviceId, string netType);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int LogDeviceCreateDelegate64(string logDevice, string deviceId, string netType);
    /// <summary>
    /// Each of the two output buffers has its own by-value size. The ref bool uses the default
    /// 4-byte Win32 BOOL marshalling.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_EnumAdaptersDelegate32(uint index, StringBuilder adapterName, uint nameSize, StringBuilder adapterId, uint idSize, ref bool isSupported);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate int PGSP_EnumAdaptersDelegate64(uint index, StringBuilder adapterName, uint nameSize, StringBuilder adapterId, uint idSize, ref bool isSupported);
    /// <summary>The collection comes back as UTF-16 strings, each ended by a zero, the list by two; size in bytes.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate uint PGSP_BoardGetValueCollectionDelegate32(string collection, string board, [In, Out] ushort[] values, uint size);
    /// <summary>
    /// CharSet.Ansi touches only the two string arguments; the ushort elements carry UTF-16 code
    /// units unchanged, and [In, Out] copies them back. size is twice the element count, e.g. 512
    /// for a 256-element array. A reader splits at each zero and stops at two in a row:
    /// 'A',0,'B','C',0,0 yields "A" and "BC".
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] public delegate uint PGSP_BoardGetValueCollectionDelegate64(string collection, string board, [In, Out] ushort[] values, uint size);
}
