/*
 * Exposes a single-instance WCF service that forwards remote clients' calls to native SCP
 * functions in S7Imports and tracks, per client, which native handles that client opened. A client
 * first calls InitRemoteConnection to get a Guid. Every later call looks that Guid up in
 * m_ClientList, and most calls also check that the handle is in the client's S7DosHandles list
 * before touching the native layer. A one-shot timer repeatedly drops clients whose last KeepAlive
 * is older than ReconnectTimeout and closes their handles. SinecWindowReplacement objects, keyed
 * by handle, relay window messages to the caller's callback channel. Changes are published through
 * TunnelServiceState under its Lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using CYVITIX.CommonInterfaces;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics;
using CYVITIX.TunnelBasics.Config;
using CYVITIX.TunnelBasics.Trace;
using CYVITIX.TunnelBasics.TunnelService;
using CYVITIX.TunnelBasics.TunnelInterfaces;


namespace CYVITIX.TunnelServices
{
   using System.Runtime.CompilerServices;

   /// <summary>
   /// InstanceContextMode.Single makes one instance serve every client, so both dictionaries are
   /// shared across all sessions. Reentrant concurrency lets other messages enter while this
   /// instance makes outgoing calls, such as callbacks.
   /// </summary>
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class TunnelService : ITunnelService, IDisposable
    {
        // Members
        private readonly ConcurrentDictionary<int, SinecWindowReplacement> m_SinecWindows;
        /// <summary>
        /// Keyed by the Guid handed out in InitRemoteConnection. Each value holds the native
        /// handles that client opened, its keep-alive ticks and its connection state.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConnectionStateInfo> m_ClientList;
        /// <summary>
        /// Serializes KeepAlive against the timer-driven cleanup. The SCP methods read m_ClientList
        /// without taking it.
        /// </summary>
        private readonly object m_LockClientList;
        private readonly Configuration m_Configuration = null;
        /// <summary>
        /// Runs as a one-shot timer that OnCheckCleanClientList re-arms in its finally block, so
        /// two checks never run at the same time.
        /// </summary>
        private readonly System.Timers.Timer m_TimerKeepAliveChecker;
        private readonly TraceManaged m_Trace;
        /// <summary>
        /// Makes Dispose run its work only once and stops the cleanup handler from restarting the
        /// timer after disposal.
        /// </summary>
        private bool m_IsDisposed;

        // Methods
        public TunnelService()
        {
            m_LockClientList = new object();
            m_Trace = TraceManaged.GetTrace();
            m_SinecWindows = new ConcurrentDictionary<int, SinecWindowReplacement>();
            m_ClientList = new ConcurrentDictionary<Guid, ConnectionStateInfo>();
            m_IsDisposed = false;

            // If the server configuration cannot be read, a default Configuration is used instead,
            // so the service still starts with an empty configuration.
            try
            {
                m_Configuration = ConfigurationController.Instance.ReadServerConfig();
            }
            catch (Exception ex)
            {
                m_Trace.Trace(TraceId.Error, "S7TunnelService ctror <" + ex.Message + ">");
                m_Trace.Trace(TraceId.Error, "S7TunnelService ctror use empty configuration");

                m_Configuration = new Configuration();
            }

            m_TimerKeepAliveChecker = new System.Timers.Timer();

            // ReconnectTimeout is in seconds and the timer needs milliseconds. For example, 3
            // gives 3000, which is below the 6000 floor, so both the stored setting and the
            // interval become 6. A value of 10 gives 10000, which is kept unchanged.
            var timeOutMs = m_Configuration.System.ReconnectTimeout*1000d;
            if (timeOutMs < 6000)
            {
                m_Trace.Trace(TraceId.Warning,
                    "S7TunnelService ctror adapt interval for keep alive to 6000 ms");
                // Writing the adapted value back matters because the cleanup compares elapsed
                // seconds against this setting, and InitRemoteConnection hands the same setting to
                // clients.
                m_Configuration.System.ReconnectTimeout = 6;
                timeOutMs = 6000;
            }

            m_TimerKeepAliveChecker.Interval = timeOutMs;
            // With AutoReset false the timer fires only once; the handler restarts it after each
            // pass.
            m_TimerKeepAliveChecker.AutoReset = false;
            m_TimerKeepAliveChecker.Elapsed += OnCheckCleanClientList;

            m_TimerKeepAliveChecker.Start();

            // Publishes the configuration in effect to the shared service state under that state's
            // lock.
            lock (TunnelServiceState.Lock)
            {
                State newState = TunnelServiceState.Current;
                newState.UsedConfiguration = m_Configuration;
            }
        }

        public void Dispose()
        {
            m_Trace.Trace(TraceId.Error, ">> S7TunnelService.Dispose");

            // A second call only traces and returns.
            if (m_IsDisposed)
            {
                m_Trace.Trace(TraceId.Error, "<< S7TunnelService.Dispose already disposed");
                return;
            }

            m_IsDisposed = true;

            // Stopping the timer together with m_IsDisposed keeps the cleanup handler from
            // re-arming the timer.
            m_TimerKeepAliveChecker.Stop();

            // Each window replacement is disposed before the dictionary is cleared, which ends its
            // message pump.
            foreach (KeyValuePair<int, SinecWindowReplacement> sinecWindow in m_SinecWindows)
                sinecWindow.Value.Dispose();                    
            m_SinecWindows.Clear();

            // SelectMany flattens every client's handle list so each native handle is closed once;
            // the return codes of SCP_close are ignored here.
            foreach (var dllHandle in m_ClientList.SelectMany(client => client.Value.S7DosHandles))
                S7Imports.SCP_close(dllHandle);
            m_ClientList.Clear();

            m_Trace.Trace(TraceId.Error, "<< S7TunnelService.Dispose");
        }

        /// <summary>
        /// Rejects unknown clients with -1. Otherwise it opens the device natively and records any
        /// handle other than -1 as owned by this client, which later calls need for their ownership
        /// check. Non-fatal exceptions become -268, and fatal ones are rethrown.
        /// </summary>
        public int ScpOpenW(Guid clientId, string device)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpOpenW for <" + clientId + "> for device <" +
                (device == null ? "NULL" : device.Length == 0 ? "EMPTY" : device) + ">");

            int result;

            try
            {
                if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
                {
                    m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpOpenW unknown client!!");
                    result = -1;
                }
                else
                {
                    result = S7Imports.SCP_openW(device);

                    if (result != -1)
                    {
                        // List<int> is not thread-safe, so adds, removals and the cleanup loop all
                        // lock on its SyncRoot.
                        lock (((ICollection)clientInfo.S7DosHandles).SyncRoot)
                        {
                            clientInfo.S7DosHandles.Add(result);
                        }

                        // Informs state listeners that the set of open handles has changed.
                        lock (TunnelServiceState.Lock)
                        {
                            TunnelServiceState.NotifyStateChange();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.IsFatal()) throw;

                result = -268;
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpOpenW result = " + result);

            return result;
        }

        /// <summary>
        /// Follows the same flow as ScpOpenW, but opens through SCP_open_async; the resulting
        /// handle is recorded in the same per-client list.
        /// </summary>
        public int ScpOpenAsync(Guid clientId, string device)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpOpenAsync for <" + clientId + "> for device <" +
                (device == null ? "NULL" : device.Length == 0 ? "EMPTY" : device) + ">");

            int result;

            try
            {
                if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
                {
                    m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpOpenAsync unknown client!!");
                    result = -1;
                }
                else
                {
                    result = S7Imports.SCP_open_async(device);

                    if (result != -1)
                    {
                        lock (((ICollection)clientInfo.S7DosHandles).SyncRoot)
                        {
                            clientInfo.S7DosHandles.Add(result);
                        }

                        lock (TunnelServiceState.Lock)
                        {
                            TunnelServiceState.NotifyStateChange();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.IsFatal()) throw;

                result = -268;
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpOpenAsync result = " + result);

            return result;
        }

        /// <summary>
        /// Returns -1 for an unknown client, 266 for a handle this client did not open, -1 when
        /// length exceeds the array, and -268 on a non-fatal exception. Otherwise it returns
        /// SCP_send's own result.
        /// </summary>
        public int ScpSend(Guid clientId, int dllHandle, ushort length, byte[] buffer)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpSend hdl=" + dllHandle + ";length=" + length);

            int result;

            if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
            {
                m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpSend unknown client!!");
                result = -1;
            }
            else if (!clientInfo.S7DosHandles.Contains(dllHandle))
            {
                m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpSend client " + clientId + " tries to send on a handle not opened by him");
                result = 266;
            }
            else
            {
                try
                {
                    // Guards the native call against reading past the caller's data. For example,
                    // length 120 with a 100-byte buffer is refused.
                    if (length > buffer.Length)
                    {
                        m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpSend length exceeds buffer size");
                        result = -1;
                    }
                    else
                    {
                        // The whole array is copied into unmanaged memory, but only length bytes
                        // are passed to SCP_send. For example, with a 100-byte array and length
                        // 40, all 100 bytes are copied and 40 are sent.
                        IntPtr supplyBuffer = Marshal.AllocHGlobal(buffer.Length);
                        Marshal.Copy(buffer, 0, supplyBuffer, buffer.Length);

                        result = S7Imports.SCP_send(dllHandle, length, supplyBuffer);

                        Marshal.FreeHGlobal(supplyBuffer);
                    }
                }
                catch (Exception ex)
                {
                    if (ex.IsFatal()) throw;

                    result = -268;
                }
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpSend result = " + result);

            return result;
        }

        /// <summary>
        /// The default result of -1 is what an unknown client receives, and a handle not owned by
        /// the client yields 266. For an owned handle the native receive runs with an unmanaged
        /// buffer of bufferLength bytes, and the received bytes are copied back.
        /// </summary>
        public ScpReceiveData ScpReceive(Guid clientId, int dllHandle, short timeout, ushort bufferLength)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpReceive hdl=" + dllHandle + ";timeout=" + timeout + ";bufferLength=" + bufferLength);

            var result = new ScpReceiveData {OperationResult = -1};

            if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
            {
                m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpReceive unknown client!!");
            }
            else if (!clientInfo.S7DosHandles.Contains(dllHandle))
            {
                m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpReceive client " + clientId + " tries to receive on a handle not opened by him");
                result.OperationResult = 266;
            }
            else
            {
                // rcvLenTmp goes into SCP_receive holding the buffer size and comes back holding
                // the received byte count.
                ushort rcvLenTmp = bufferLength;
                IntPtr recvBufferPtr = Marshal.AllocHGlobal(bufferLength);

                int ret = S7Imports.SCP_receive(dllHandle, timeout, ref rcvLenTmp, bufferLength, recvBufferPtr);

                // The clamp keeps Marshal.Copy inside the allocated block. For example, a reported
                // 600 with a 512-byte buffer copies only 512.
                if (rcvLenTmp > bufferLength)
                    rcvLenTmp = bufferLength;

                var marshalBuffer = new byte[rcvLenTmp];
                Marshal.Copy(recvBufferPtr, marshalBuffer, 0, rcvLenTmp);
                Marshal.FreeHGlobal(recvBufferPtr);

                // The native return code is passed back as is, together with whatever byte count
                // came back, so callers must inspect OperationResult to tell data from an error.
                result = new ScpReceiveData
                {
                    Buffer = marshalBuffer,
                    DataLength = rcvLenTmp,
                    OperationResult = ret
                };
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpReceive result = " + result.OperationResult);

            return result;
        }

        /// <summary>
        /// Uses the same client and ownership checks as ScpSend, returning -1 and 266. It sends
        /// sndLength bytes and receives up to rcvLength bytes in a single native call, and
        /// non-fatal exceptions yield -268.
        /// </summary>
        public ScpSendReceiveData ScpSendReceive(Guid clientId, Int32 dllHandle, 
                UInt32 sndLength, Byte[] sndBuffer, UInt32 rcvLength, Byte[] rcvBuffer)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpSendReceive hdl=" + dllHandle + ";snd_length=" 
                    + sndLength + ";rcv_length=" + rcvLength);

            var result = new ScpSendReceiveData {OperationResult = -1};

            if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
            {
                m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpSendReceive unknown client!!");
            }
            else if (!clientInfo.S7DosHandles.Contains(dllHandle))
            {
                m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpSendReceive client " + clientId + " tries to use a handle not opened by him");
                result.OperationResult = 266;
            }
            else
            {
                try
                {
                    // When either length exceeds its array, no native call is made and the result
                    // keeps its initial -1.
                    if (sndLength > sndBuffer.Length || rcvLength > rcvBuffer.Length)
                    {
                        m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpSendReceive length exceeds buffer size");
                    }
                    else
                    {
                        // The native call overwrites rcvLenTmp with the received length; rcvLength
                        // is passed separately as the maximum.
                        UInt32 rcvLenTmp = rcvLength;
                        IntPtr sndBufferPtr = Marshal.AllocHGlobal(sndBuffer.Length);
                        // The receive block is sized to the rcvBuffer array; only rcvBuffer's
                        // length is used here, and its contents are never copied in.
                        IntPtr recvBufferPtr = Marshal.AllocHGlobal(rcvBuffer.Length);

                        Marshal.Copy(sndBuffer, 0, sndBufferPtr, sndBuffer.Length);

                        Int32 ret = S7Imports.SCP_send_receive(dllHandle, sndLength, sndBufferPtr, rcvLength, recvBufferPtr, ref rcvLenTmp);

                        // The send block is freed as soon as the call returns, while the receive
                        // block stays alive until its data has been copied out.
                        Marshal.FreeHGlobal(sndBufferPtr);

                        // Clamps to rcvLength, which the check above kept within the allocated
                        // size, so the copy stays inside the block.
                        if (rcvLenTmp > rcvLength)
                            rcvLenTmp = rcvLength;

                        var marshalBuffer = new byte[rcvLenTmp];
                        Marshal.Copy(recvBufferPtr, marshalBuffer, 0, (int)rcvLenTmp);
                        Marshal.FreeHGlobal(recvBufferPtr);

                        result = new ScpSendReceiveData
                        {
                            Buffer = marshalBuffer,
                            DataLength = rcvLenTmp,
                            OperationResult = ret
                        };
                    }
                }
                catch (Exception ex)
                {
                    if (ex.IsFatal()) throw;

                    result = new ScpSendReceiveData { OperationResult = -268 };
                }
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpSendReceive result = " + result.OperationResult);

            return result;
        }

        /// <summary>
        /// Returns -1 for an unknown client, 266 for a handle the client does not own, and
        /// otherwise SCP_close's result, with -268 on non-fatal exceptions.
        /// </summary>
        public int ScpClose(Guid clientId, int dllHandle)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.ScpClose <" + clientId + " hdl=" + dllHandle);

            int result;

            try
            {
                if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
                {
                    m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpClose unknown client!!");
                    result = -1;
                }
                else if (!clientInfo.S7DosHandles.Contains(dllHandle))
                {
                    m_Trace.Trace(TraceId.Error, "S7TunnelService.ScpClose client " + clientId + " tries to close a handle not opened by him"); 
                    result = 266;
                }
                else
                {
                    result = S7Imports.SCP_close(dllHandle);

                    // Only when the native close does not return -1 is the handle dropped from the
                    // client's list and any window replacement registered for it disposed.
                    if (result != -1)
                    {
                        lock (((ICollection)clientInfo.S7DosHandles).SyncRoot)
                        {
                            clientInfo.S7DosHandles.Remove(dllHandle);

                            // A window registered for this handle is disposed here, inside the
                            // handle-list lock.
                            if (m_SinecWindows.TryRemove(dllHandle, out var sinecWindow))
                                sinecWindow.Dispose();
                        }

                        // The state notification lets listeners see that the handle count dropped.
                        lock (TunnelServiceState.Lock)
                        {
                            TunnelServiceState.NotifyStateChange();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.IsFatal()) throw;

                result = -268;
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpClose result = " + result);

            return result;
        }

        /// <summary>
        /// Needs no client id; it returns the native errno as is, or -268 if the call throws a
        /// non-fatal exception.
        /// </summary>
        public int ScpGetErrno()
        {
            m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.ScpGetErrno");

            int result;

            try
            {
                result = S7Imports.SCP_get_errno();
            }
            catch (Exception ex)
            {
                if (ex.IsFatal()) throw;

                result = -268;
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.ScpGetErrno result = " + result);

            return result;
        }

        /// <summary>
        /// Delegates to SetSinecHWndMsg with message id 0 and returns its result unchanged.
        /// </summary>
        public int SetSinecHWnd(Guid clientId, int dllHandle, long windowHandle)
        {
            m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.SetSinecHWnd redirect to SetSinecHWndMsg with message 0");
            var result = SetSinecHWndMsg(clientId, dllHandle, windowHandle, 0);
            m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.SetSinecHWnd result=" + result);

            return result;
        }

        /// <summary>
        /// For a known client, it registers a SinecWindowReplacement under dllHandle that holds the
        /// original window handle, the message id and the caller's callback channel, and then
        /// starts its message pump. Unknown clients get -1.
        /// </summary>
        public int SetSinecHWndMsg(Guid clientId, int dllHandle, long windowHandle, ushort message)
        {
            m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.SetSinecHWndMsg hdl=" + dllHandle + ";sinecHandle=" + windowHandle + ";message=" + message);

            // The window's ResultCallback writes into this captured local. The value returned is
            // therefore -1 unless that callback assigns one before the method returns.
            var result = -1;

            if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
            {
                m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.SetSinecHWndMsg unknown client!!");
                result = -1;
            }
            else
            {
                // Taken from the current operation, so the window relays its messages to the
                // client making this call.
                var callbackChannel = OperationContext.Current.GetCallbackChannel<ITunnelServiceCallback>();
                if (m_SinecWindows != null)
                {
                    // A replaced window is disposed as ScpClose disposes one, ending its pump.
                    if (m_SinecWindows.TryRemove(dllHandle, out var replaced))
                        replaced.Dispose();

                    // Any earlier window for the handle has already been removed and disposed, so
                    // exactly one replacement is registered per handle.
                    m_SinecWindows[dllHandle] = new SinecWindowReplacement
                    {
                        DllHandle = dllHandle,
                        OriginalHandle = windowHandle,
                        MessageId = message,
                        CallbackChannel = callbackChannel,
                        ResultCallback = x => result = x
                    };

                    // When the callback channel faults, OnS7TunnelServiceCallbackChannelFaulted
                    // disposes this window and removes it. The handler is attached before the pump
                    // starts.
                    m_SinecWindows[dllHandle].CallbackChannelFaulted += OnS7TunnelServiceCallbackChannelFaulted;
                    m_SinecWindows[dllHandle].StartMessagePump();
                }
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.SetSinecHWndMsg result = " + result);

            return result;
        }

        /// <summary>
        /// Requires a known client (otherwise -1), but no handle ownership. Device and queryType go
        /// straight to the native check, and -268 replaces non-fatal exceptions.
        /// </summary>
        public int CheckDevOpen(Guid clientId, string device, int queryType)
        {
            m_Trace.Trace(TraceId.Trace,
                ">> S7TunnelService.CheckDevOpen for device <" + (device == null ? "NULL" : device.Length == 0 ? "EMPTY" : device) + "> queryType=" + queryType);

            int result;

            if (!m_ClientList.TryGetValue(clientId, out var clientInfo))
            {
                m_Trace.Trace(TraceId.Trace, ">> S7TunnelService.CheckDevOpen unknown client!!");
                result = -1;
            }
            else
            {
                try
                {
                    result = S7Imports.OnlDll_CheckDevOpen(device, queryType);
                }
                catch (Exception ex)
                {
                    if (ex.IsFatal()) throw;

                    result = -268;
                }
            }

            m_Trace.Trace(TraceId.Trace, "<< S7TunnelService.CheckDevOpen result = " + result);

            return result;
        }

        /// <summary>
        /// Registers a new client and returns its identity. The returned Configuration carries only
        /// the adapted ReconnectTimeout and a fresh Guid, which the client must send with every
        /// later call and KeepAlive.
        /// </summary>
        public Configuration InitRemoteConnection(int pid, string pname)
        {
            m_Trace.Trace(TraceId.Error,
                ">> S7TunnelService.InitRemoteConnection new client");

            var connInfo = new Configuration
            {
                System =
                {
                    ReconnectTimeout = m_Configuration.System.ReconnectTimeout
                },
                // set client id
                Id = Guid.NewGuid()
            };

            // The keep-alive timestamp starts at now, so the next cleanup pass does not drop the
            // client before its first KeepAlive.
            var clientInfo = new ConnectionStateInfo
            {
                S7DosHandles = new List<int>(),
                TimeStampLastKeepAlive = DateTime.UtcNow.Ticks,
                ClientID = connInfo.Id,
                ProcessId = pid,
                ProcessName = pname
            };

            m_ClientList.TryAdd(connInfo.Id, clientInfo);

            OperationContext context = OperationContext.Current;

            System.ServiceModel.EndpointAddress localAddr = context.Channel.LocalAddress;
            String localUri = localAddr.Uri.ToString();

            // The endpoint type comes from the local URI scheme: net.tcp, sb and https map to
            // their own types, and any other scheme stays NetPipe.
            EndpointTypes connType = EndpointTypes.NetPipe;
            String remoteAddrStr;

            if (localUri.Contains("net.tcp://"))
            {
                connType = EndpointTypes.NetTcp;
            }
            else if (localUri.Contains("sb://"))
            {
                connType = EndpointTypes.ServiceBus;
            }
            else if (localUri.Contains("https://"))
            {
                connType = EndpointTypes.SslTcp;
            }

            // For ServiceBus endpoints the local URI is recorded as the address. Other transports
            // use the RemoteEndpointMessageProperty address, or the text "Not available" when that
            // property is absent.
            if (connType == EndpointTypes.ServiceBus)
            {
                remoteAddrStr = localUri;
            }
            else
            {
                System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
                System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint
                    = prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

                remoteAddrStr = (endpoint != null) ? endpoint.Address : "Not available";
            }

            clientInfo.RemoteAddress = remoteAddrStr;
            clientInfo.State = ConnectionStates.Connected;
            clientInfo.EndpointType = connType;
            clientInfo.Timestamp = DateTimeOffset.UtcNow;

            m_Trace.Trace(TraceId.Error, "<< S7TunnelService.InitRemoteConnection new client from " + remoteAddrStr + 
                " with pid<" + pid + "> pname <" + pname + "> id<" + connInfo.Id + ">");

            // The same ConnectionStateInfo object is added to ActiveConnections, so later changes
            // made by the cleanup, such as Disconnected, show up there as well.
            lock (TunnelServiceState.Lock)
            {
                State newState = TunnelServiceState.Current;

                newState.IsTunnelActive = true;
                newState.ActiveConnections.Add(clientInfo);

                TunnelServiceState.NotifyStateChange();
            }

            return connInfo;
        }

        /// <summary>
        /// Refreshes the client's timestamp under m_LockClientList so it cannot interleave with a
        /// cleanup pass. An unknown or already removed id is silently ignored, so an expired client
        /// must call InitRemoteConnection again.
        /// </summary>
        public void KeepAlive(Guid clientId, int pid, string pname)
        {
            m_Trace.Trace(TraceId.Info, "S7TunnelService.Keepalive by client <" + clientId + "> pid<" + pid + "> pname <" + pname + ">");
            lock (m_LockClientList)
            {
                if (m_ClientList.TryGetValue(clientId, out var clientInfo))
                {
                    clientInfo.TimeStampLastKeepAlive = DateTime.UtcNow.Ticks;
                }
            }
        }

        /// <summary>
        /// Always returns 0 and touches no state.
        /// </summary>
        public int Ping()
        {
            return 0;
        }

        /// <summary>
        /// Ignores all of its arguments and always answers with OperationResult 263.
        /// </summary>
        public GenericResponseData GenericRequest(Guid clientId, int opcode, string reqBuffer)
        {
            return new GenericResponseData{OperationResult = 263};
        }

        /// <summary>
        /// Drops clients whose last keep-alive is older than ReconnectTimeout, closes their
        /// handles, recomputes IsTunnelActive and then re-arms the timer.
        /// </summary>
        private void OnCheckCleanClientList(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                // One snapshot of the time is used for every client, so all of them are measured
                // against the same instant.
                var nowTimeStampTicks = DateTime.UtcNow.Ticks;
                List<Guid> clientsToRemove = new List<Guid>();
                lock (m_LockClientList)
                {
                    var clientsWithElapsedTime = m_ClientList.Select(client =>
                        new
                        {
                            client, timeSpanSinceLastTimeStamp = new TimeSpan(nowTimeStampTicks - client.Value.TimeStampLastKeepAlive)
                        });

                    // Elapsed whole and fractional seconds are compared with ReconnectTimeout.
                    // With a timeout of 6, a client last seen 7 s ago is removed, while one seen 5
                    // s ago stays.
                    foreach (var client in clientsWithElapsedTime
                        .Where(e => e.timeSpanSinceLastTimeStamp.TotalSeconds >= m_Configuration.System.ReconnectTimeout)
                        .Select(e => e.client))
                    {
                        // close all dll handles
                        m_Trace.Trace(TraceId.Error,
                            "S7TunnelService.CheckCleanClientList Keep alive timeout for client <" + client.Value.ClientID +
                            "> pid<" + client.Value.ProcessId + "> pname<" + client.Value.ProcessName + ">");

                        lock (((ICollection)client.Value.S7DosHandles).SyncRoot)
                        {
                            // ToArray iterates over a copy because ScpClose removes each handle
                            // from this same list. ScpClose is called with the client's own id, so
                            // its ownership check passes.
                            foreach (var handle in client.Value.S7DosHandles.ToArray())
                            {
                                m_Trace.Trace(TraceId.Error,
                                    "S7TunnelService.CheckCleanClientList client <" + client.Value.ClientID + "> close hndl=" +
                                    handle);
                                ScpClose(client.Value.ClientID, handle);
                            }

                            // remove client from list
                            clientsToRemove.Add(client.Value.ClientID);
                        }
                    }

                    // Removal happens after the scan. Each removed entry is marked Disconnected,
                    // timestamped and emptied; that same object sits in the state's
                    // ActiveConnections.
                    foreach (var client in clientsToRemove)
                    {
                        // remove client from list
                        m_ClientList.TryRemove(client, out var conStateInfo);
                        conStateInfo.State = ConnectionStates.Disconnected;
                        conStateInfo.Timestamp = DateTimeOffset.UtcNow;
                        conStateInfo.S7DosHandles.Clear();
                    }
                }

                // are connections listed which aren't disconnected yet 
                var isTunnelActiveInfo = m_ClientList.Values.Any(conInfo => conInfo.State == ConnectionStates.Connected);

                lock (TunnelServiceState.Lock)
                {
                    TunnelServiceState.Current.IsTunnelActive = isTunnelActiveInfo;

                    TunnelServiceState.NotifyStateChange();
                }
            }
            catch (Exception e)
            {
                // Exceptions are traced and swallowed so that the finally block still re-arms the
                // timer.
                m_Trace.Trace(TraceId.Error, "CheckCleanClientList exception<" + e.Message + ">");
            }
            finally
            {
                // reenable the timer, unless the service was disposed meanwhile
                if (m_TimerKeepAliveChecker != null && !m_IsDisposed)
                    m_TimerKeepAliveChecker.Start();
            }
        }

        /// <summary>
        /// Runs when a window's callback channel faults; it disposes that window and removes the
        /// entry under its handle from m_SinecWindows.
        /// </summary>
        private void OnS7TunnelServiceCallbackChannelFaulted(object sender, EventArgs e)
        {
            var wnd = sender as SinecWindowReplacement;
            if (wnd != null)
            {
                wnd.Dispose();

                if (m_SinecWindows != null)
                    m_SinecWindows.TryRemove(wnd.DllHandle, out wnd);
            }
        }
    }
}
