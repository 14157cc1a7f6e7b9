/*
 * Loads a licensing API DLL whose folder comes from a registry value, binds four of its exports to
 * delegates, and uses them to register a license host, request a license and free one. Every
 * public method goes through the same chain: the AlmLibHandle property loads the DLL once, each
 * delegate property resolves its export once, and InitializeAlmDll runs InitDll once per instance
 * before any grant or search-list call. GrantLicence also drives the static provider in CALMCrypto
 * and sends a freshly generated Diffie-Hellman public key blob with the request. Results are
 * reported as integer codes, with 0 meaning success.
 */
using Microsoft.Win32;
using CYVITIX.TunnelBasics.Trace;
using System;
using System.Runtime.InteropServices;

// Calling ALM Service  for CheckLicenseAvailable

namespace CYVITIX.TunnelBasics.Alm
{
   internal class AlmClient
   {
      #region FUNCTION pointers ALMAPIDLL64X.DLL

      /// <summary>
      /// Callers treat a zero return from every one of these entry points as success and any other
      /// value as an error code.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate long FpInitdll();

      /// <summary>
      /// The key blob travels as a pointer plus a byte count, both by reference, and the call
      /// returns two separate statuses: the function result and lpResult, which GrantLicence checks
      /// in that order.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate long FpGrantlicensexml([MarshalAs(UnmanagedType.BStr)] string bstrGrantQuery, ref IntPtr lprgKey, ref int lpdwKeySize, [MarshalAs(UnmanagedType.BStr)] out string pbstrGrantResults, ref int lpResult);

      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate long FpFreelicensexml([MarshalAs(UnmanagedType.BStr)] string bstrFreeQuery, [MarshalAs(UnmanagedType.BStr)] out string pbstrFreeResults, ref int lpResult);

      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate long FpAddToSearchList([MarshalAs(UnmanagedType.BStr)] string bstrHost);

      #endregion FUNCTION pointers

      #region Ctor

      /// <summary>
      /// Only the tracer is set up here; the registry read, DLL load and export lookups are
      /// deferred until a property first needs them.
      /// </summary>
      public AlmClient()
      {
         m_Trace = TraceManaged.GetTrace();
      }

      #endregion

      #region PInvoke

      [DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
      public static extern IntPtr GetProcAddress(IntPtr libHandle, string procName);

      [DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "LoadLibrary")]
      public static extern IntPtr LoadLibrary(string libPath);

      #endregion PInvoke

      #region Properties

      /// <summary>
      /// Caches the module handle after the first successful load; a failed lookup or load leaves
      /// the field at zero, so every later access reads the registry and calls LoadLibrary again.
      /// </summary>
      private IntPtr AlmLibHandle
      {
         get
         {
            if (m_AlmLibHandle != IntPtr.Zero)
            {
               return m_AlmLibHandle;
            }

            // Get path to alm api dll
            string almPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\AUTSW\Global", "Sharedpath", "") as string;
            // An absent value yields the empty default, so a missing install and an empty path
            // both end here without attempting a load.
            if (string.IsNullOrEmpty(almPath))
            {
               m_Trace.Trace(TraceId.AlwaysOn, "AlmLibHandle.get alm not installed");
               return IntPtr.Zero;
            }
            // The DLL is expected in an SWS subfolder of the shared path, so a value of D:\Shared
            // loads D:\Shared\SWS\almappapi64x.dll.
            string almLibPath = almPath + @"\SWS\almappapi64x.dll";
            m_AlmLibHandle = LoadLibrary(almLibPath);
            if (m_AlmLibHandle == IntPtr.Zero)
            {
               m_Trace.Trace(TraceId.AlwaysOn, "AlmLibHandle.get LoadLibrary failed: alm not installed, dll not found or windows error");
            }
            return m_AlmLibHandle;
         }
      }

      /// <summary>
      /// Like the three getters after it, this resolves the export only once the library handle
      /// exists and keeps the delegate for reuse; a null result is logged and returned.
      /// </summary>
      private FpInitdll InitDllDelegate
      {
         get
         {
            if (m_InitDllDelegate != null)
            {
               return m_InitDllDelegate;
            }

            if (AlmLibHandle == IntPtr.Zero)
            {
               return null;
            }

            IntPtr funcPointer = GetProcAddress(AlmLibHandle, "InitDll");
            var funcDelegate = Marshal.GetDelegateForFunctionPointer(funcPointer, typeof(FpInitdll));
            m_InitDllDelegate = funcDelegate as FpInitdll;
            if (m_InitDllDelegate == null)
            {
               m_Trace.Trace(TraceId.AlwaysOn, "<< InitDllDelegate.get alm api InitDll not found");
            }
            return m_InitDllDelegate;
         }
      }

      /// <summary>
      /// Resolves the GrantLicenseXML export with the same load-once, cache-after pattern as
      /// InitDllDelegate.
      /// </summary>
      private FpGrantlicensexml GrantLicenseDelegate
      {
         get
         {
            if (m_GrantLicenseDelegate != null)
            {
               return m_GrantLicenseDelegate;
            }

            if (AlmLibHandle == IntPtr.Zero)
            {
               return null;
            }

            IntPtr funcPointer = GetProcAddress(AlmLibHandle, "GrantLicenseXML");
            var funcDelegate = Marshal.GetDelegateForFunctionPointer(funcPointer, typeof(FpGrantlicensexml));
            m_GrantLicenseDelegate = funcDelegate as FpGrantlicensexml;
            if (m_GrantLicenseDelegate == null)
            {
               m_Trace.Trace(TraceId.AlwaysOn, "<< GrantLicenseDelegate.get alm api GrantLicenseXML not found");
            }
            return m_GrantLicenseDelegate;
         }
      }

      /// <summary>
      /// Resolves FreeLicenseXML; ReleaseLicence relies on this getter alone because it also
      /// triggers the library load.
      /// </summary>
      private FpFreelicensexml FreeLicenseDelegate
      {
         get
         {
            if (m_FreeLicenseDelegate != null)
            {
               return m_FreeLicenseDelegate;
            }

            if (AlmLibHandle == IntPtr.Zero)
            {
               return null;
            }

            IntPtr funcPointer = GetProcAddress(AlmLibHandle, "FreeLicenseXML");
            var funcDelegate = Marshal.GetDelegateForFunctionPointer(funcPointer, typeof(FpFreelicensexml));
            m_FreeLicenseDelegate = funcDelegate as FpFreelicensexml;
            if (m_FreeLicenseDelegate == null)
            {
               m_Trace.Trace(TraceId.AlwaysOn, "<< FreeLicenseDelegate.get alm api FreeLicenseXML not found");
            }
            return m_FreeLicenseDelegate;
         }
      }

      private FpAddToSearchList AddToSearchListDelegate
      {
         get
         {
            if (m_AddToSearchListDelegate != null)
            {
               return m_AddToSearchListDelegate;
            }

            if (AlmLibHandle == IntPtr.Zero)
            {
               return null;
            }

            // The exported name is AddToHistoryList even though the delegate and property are
            // called AddToSearchList.
            IntPtr funcPointer = GetProcAddress(AlmLibHandle, "AddToHistoryList");
            var funcDelegate = Marshal.GetDelegateForFunctionPointer(funcPointer, typeof(FpAddToSearchList));
            m_AddToSearchListDelegate = funcDelegate as FpAddToSearchList;
            if (m_AddToSearchListDelegate == null)
            {
               m_Trace.Trace(TraceId.AlwaysOn, "<< AddToSearchListDelegate.get alm api FreeLicenseXML not found");
            }
            return m_AddToSearchListDelegate;
         }
      }

      public int TcpLocalPortActive
      {
         get
         {
            // Registry.GetValue returns the supplied default when the value name is missing and
            // null when the key itself does not exist, so both cases must be handled below.
            object port = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\SWS\CommonData\Network", "TCPPortActive", "4410");
            // Falls back to 4410 when the value is missing or not an integer; TryParse leaves
            // iPort at 0 on failure, so the default is set again there.
            int iPort = 4410;
            if (port == null || !int.TryParse(port.ToString(), out iPort))
            {
               iPort = 4410;
               m_Trace.Trace(TraceId.AlwaysOn, "<< TCPLocalPortActive.get could not read alm active port. return default");
            }
            return iPort;
         }
      }

      #endregion Properties

      #region Instance methods
      /// <summary>
      /// Runs InitDll at most once per instance: success sets m_DllInitCalled and later calls
      /// return 0 at once, while a non-zero result leaves the flag clear so the next call tries
      /// again.
      /// </summary>
      private Int64 InitializeAlmDll()
      {
         if (m_DllInitCalled)
         {
            return 0;
         }

         // 0x108 here means the DLL or its InitDll export could not be reached, which callers pass
         // on unchanged.
         if (AlmLibHandle == IntPtr.Zero || InitDllDelegate == null)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "AlmClient.InitializeAlmDll failed. Could not call ALM interface");
            return 0x108; // FALSE
         }
         Int64 result = InitDllDelegate();
         if (result == 0)
         {
            m_DllInitCalled = true;
         }
         return result;
      }
      #endregion Instance methods
      /// <summary>
      /// Returns 0x108 when the DLL or its exports cannot be reached and 0x109 when initialization
      /// or the registration call itself fails.
      /// </summary>
      public int AddToSearchList(string host, int port)
      {
         m_Trace.Trace(TraceId.FctCalls, ">> AlmClient.GrantLicence");
         if (AlmLibHandle == IntPtr.Zero || InitDllDelegate == null || AddToSearchListDelegate == null)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence failed. Could not call ALM interface");
            return 0x108; // FALSE
         }
         Int64 result = InitializeAlmDll();
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.InitializeDll InitDll failed with=" + result);
            return 0x109;
         }
         // A non-zero port is appended after a colon, so "srv" with 4410 becomes "srv:4410", while
         // port 0 sends just "srv".
         string hostPort = host + (port != 0 ? ":" + port : "");
         result = AddToSearchListDelegate(hostPort);
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.InitializeDll AddToSearchList failed with=" + result);
            return 0x109;
         }
         return 0;
      }

      /// <summary>
      /// Grant request sequence: ensure the DLL and exports, initialize the DLL, acquire the shared
      /// crypto provider, build a DH key, send its public blob with the grant query, then release
      /// the provider. Returns 0 on success, 0x108 if the interface is unreachable, 0x109 for setup
      /// or call failures and 0xFC when the call succeeds but reports a non-zero lpResult.
      /// </summary>
      public int GrantLicence(string grantString)
      {
         m_Trace.Trace(TraceId.FctCalls, ">> AlmClient.GrantLicence");
         if (AlmLibHandle == IntPtr.Zero || InitDllDelegate == null || GrantLicenseDelegate == null)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence failed. Could not call ALM interface");
            return 0x108; // FALSE
         }
         Int64 result = InitializeAlmDll();
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.InitializeDll InitDll failed with=" + result);
            return 0x109;
         }
         // The provider handle is static in CALMCrypto and must exist before the constructor
         // below, because key generation there uses it.
         if (!CALMCrypto.InitCryptProvider())
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence CryptoInitfailed");
            return 0x109;
         }

         // The constructor generates the Diffie-Hellman key whose public part GetPublicBlob
         // exports next.
         var calmCrypto = new CALMCrypto(); // ctor call inits the blob
         CALMCrypto.CRYPTOAPI_BLOB pbBlob;
         if (!calmCrypto.GetPublicBlob(out pbBlob))
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence GetPublicBlob");
            return 0x109;
         }
         string pbstrGrantResults;
         int ptrResult = 0;

         // Prepare parameters
         IntPtr mempbBlob = Marshal.AllocCoTaskMem(pbBlob.cbData);
         // The managed blob is copied into CoTaskMem because the API takes a raw pointer to the
         // key bytes, not a managed array.
         Marshal.Copy(pbBlob.pbData, 0, mempbBlob, pbBlob.cbData);

         // Call Api
         result = GrantLicenseDelegate(grantString, ref mempbBlob, ref pbBlob.cbData, out pbstrGrantResults, ref ptrResult);
         // The unmanaged copy is freed right after the call, whatever the call returned.
         Marshal.FreeCoTaskMem(mempbBlob);

         // cleanup
         CALMCrypto.ReleaseCryptProvider();

         // process call result
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence GrantLicenseXML failed with=" + result);
            return 0x109;
         }
         // A successful call can still deny the grant through this second status, which is
         // reported as 0xFC instead of 0x109.
         if (ptrResult != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.GrantLicence GrantLicenseXML failed with ptrResult=" + ptrResult);
            return 0xFC; // False
         }
         m_Trace.Trace(TraceId.FctCalls, "<< AlmClient.GrantLicence ok");
         return 0;
      }

      /// <summary>
      /// Unlike GrantLicence, this path neither checks the library handle separately nor runs
      /// InitializeAlmDll, and it returns the raw FreeLicenseXML result cast to int rather than
      /// mapping failures to 0x109.
      /// </summary>
      public int ReleaseLicence(string releaseString)
      {
         m_Trace.Trace(TraceId.FctCalls, ">> AlmClient.ReleaseLicence");
         if (FreeLicenseDelegate == null)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.ReleaseLicence failed. Could not call ALM interface");
            return 0x108; // FALSE
         }
         string pbstrFreeResults;
         int ptrResult = 0;

         // HACK sws 3.1.2 ignores freeLicenseXML, workaround empty call, or free call succeeds on error
         Int64 workaroundForDezentralLicensing = FreeLicenseDelegate("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"",out pbstrFreeResults, ref ptrResult);
         // On failure the trace includes the result text returned by the DLL, or "unknown" when
         // that string came back null.
         if (workaroundForDezentralLicensing != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, " AlmClient.ReleaseLicence FreeLicenseXML failed. result=" + workaroundForDezentralLicensing +
               " ptrFreeResult=" + (pbstrFreeResults ?? "unknown") + " ptrResult=" + ptrResult);
         }
         m_Trace.Trace(TraceId.FctCalls, "<< AlmClient.ReleaseLicence result=" + workaroundForDezentralLicensing);
         return (int)workaroundForDezentralLicensing;
      }

      /// <summary>
      /// Grants and then immediately frees a license to test availability; the release runs only
      /// after a successful grant, and the first non-zero code from either step is returned.
      /// </summary>
      public int CheckLicenceAvailable(string grantString, string releaseString)
      {
         m_Trace.Trace(TraceId.FctCalls, ">> AlmClient.CheckLicenceAvailable");
         int result = GrantLicence(grantString);
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.CheckLicenceAvailable grant licence failed. result=" + result);
            return result;
         }
         result = ReleaseLicence(releaseString);
         if (result != 0)
         {
            m_Trace.Trace(TraceId.AlwaysOn, "<< AlmClient.CheckLicenceAvailable release licence failed. result=" + result);
            return result;
         }
         m_Trace.Trace(TraceId.FctCalls, "<< AlmClient.CheckLicenceAvailable OK");
         return 0;
      }

      /// <summary>
      /// The fields below are lazily filled caches: the module handle, the four delegates resolved
      /// from it, and the flag recording that InitDll has succeeded.
      /// </summary>
      private readonly TraceManaged m_Trace;
      private bool m_DllInitCalled;
      private IntPtr m_AlmLibHandle;
      private FpInitdll m_InitDllDelegate;
      private FpGrantlicensexml m_GrantLicenseDelegate;
      private FpFreelicensexml m_FreeLicenseDelegate;
      private FpAddToSearchList m_AddToSearchListDelegate;
   }
}
