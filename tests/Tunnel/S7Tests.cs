/*
 * Drives S7 online access through the tunnel's WCF contract as a tunnel client does. Connect
 * switches the service to server mode, opens a tunnel channel and registers a remote connection,
 * and every Scp call then names that connection's id. The tests check several rules: handles work
 * only for the client that opened them, data sent on a handle comes back on it, lengths are
 * bounded by the buffers, and window registration starts a pump thread that ends with its handle.
 * Thread checks read the task names under /proc, so they rely on Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.TunnelBasics.TunnelInterfaces;
using CYVITIX.TunnelBasics.TunnelService;
using Xunit;

namespace Tests.Tunnel
{
    /// <summary>
    /// S7 online access through the tunnel (ITunnelService on the s7onlinx64 stand-in), as a
    /// tunnel client calls it: server mode on, InitRemoteConnection, then the Scp calls.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public class S7Tests
    {
        private const string Device = "S7ONLINE";
        private readonly ServiceFixture m_Fixture;
        /// <summary>
        /// One callback object serves every tunnel channel this instance opens.
        /// </summary>
        private readonly SinecEvents m_Events = new SinecEvents();

        public S7Tests(ServiceFixture fixture)
        {
            m_Fixture = fixture;
        }

        private ITunnelService Connect(out Guid clientId)
        {
            // OpenTunnel first asserts that server mode was activated, since the tunnel endpoint
            // answers only in that mode.
            var tunnel = m_Fixture.OpenTunnel(m_Events);
            // The returned Id names this caller in every later call; a Guid that was never
            // returned is refused.
            clientId = tunnel.InitRemoteConnection(4711, "S7Tests").Id;
            return tunnel;
        }

        [Fact]
        public void S7OnlineLoopsBackThroughTheTunnel()
        {
            var tunnel = Connect(out var id);
            var handle = tunnel.ScpOpenW(id, Device);
            var async = tunnel.ScpOpenAsync(id, Device);
            // A synchronous and an asynchronous open of one device give two different positive
            // handles.
            Assert.True(handle > 0 && async > 0 && handle != async);
            // CheckDevOpen counts the device's open handles for the client: two here, zero after
            // both closes.
            Assert.Equal(2, tunnel.CheckDevOpen(id, Device, 0));

            // Length 3 sends only the first three bytes of the four-byte array, and the receive
            // returns exactly those, so the length, not the array, decides what is sent.
            Assert.Equal(0, tunnel.ScpSend(id, handle, 3, new byte[] { 1, 2, 3, 9 }));
            var received = tunnel.ScpReceive(id, handle, 100, 16);
            Assert.Equal(0, received.OperationResult);
            Assert.Equal(3, received.DataLength);
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Buffer);

            // SendReceive on the other handle gets its two bytes back; its DataLength is unsigned
            // (2u), unlike ScpReceive's.
            var answer = tunnel.ScpSendReceive(id, async, 2, new byte[] { 7, 8 }, 16, new byte[16]);
            Assert.Equal(0, answer.OperationResult);
            Assert.Equal(2u, answer.DataLength);
            Assert.Equal(new byte[] { 7, 8 }, answer.Buffer);

            Assert.Equal(0, tunnel.ScpClose(id, handle));
            Assert.Equal(0, tunnel.ScpClose(id, async));
            Assert.Equal(0, tunnel.CheckDevOpen(id, Device, 0));
        }

        [Fact]
        public void UnknownClientIsRefusedAndNothingIsOpened()
        {
            var tunnel = Connect(out var id);
            var handle = tunnel.ScpOpenW(id, Device);
            var stranger = Guid.NewGuid();

            // A Guid never passed to InitRemoteConnection gets -1 from every call.
            Assert.Equal(-1, tunnel.ScpOpenW(stranger, "STRANGER"));
            Assert.Equal(-1, tunnel.ScpOpenAsync(stranger, "STRANGER"));
            // The refused open left no device of that name open for the registered client.
            Assert.Equal(0, tunnel.CheckDevOpen(id, "STRANGER", 0));
            Assert.Equal(-1, tunnel.CheckDevOpen(stranger, Device, 0));
            Assert.Equal(-1, tunnel.ScpSend(stranger, handle, 1, new byte[] { 5 }));
            Assert.Equal(-1, tunnel.ScpReceive(stranger, handle, 0, 16).OperationResult);
            Assert.Equal(-1, tunnel.ScpSendReceive(stranger, handle, 1, new byte[] { 5 }, 16, new byte[16]).OperationResult);
            Assert.Equal(-1, tunnel.SetSinecHWndMsg(stranger, handle, 1, 0x401));
            Assert.Equal(-1, tunnel.ScpClose(stranger, handle));

            // Nothing the stranger sent reached the device, and its close left the handle open.
            Assert.Equal(-1, tunnel.ScpReceive(id, handle, 0, 16).OperationResult);
            Assert.Equal(1, tunnel.CheckDevOpen(id, Device, 0));
            Assert.Equal(0, tunnel.ScpClose(id, handle));
        }

        [Fact]
        public void HandleOfAnotherClientIsNotClosed()
        {
            var tunnel = Connect(out var owner);
            // A second remote connection on the same channel, with its own id and no handles.
            var other = tunnel.InitRemoteConnection(4712, "Other").Id;
            var handle = tunnel.ScpOpenW(owner, Device);

            // Another client's handle gets 266, not the -1 of an unknown client, and stays open.
            Assert.Equal(266, tunnel.ScpClose(other, handle));
            Assert.Equal(266, tunnel.ScpSend(other, handle, 1, new byte[] { 5 }));
            Assert.Equal(0, tunnel.ScpSend(owner, handle, 1, new byte[] { 6 }));
            Assert.Equal(266, tunnel.ScpReceive(other, handle, 0, 16).OperationResult);
            Assert.Equal(266, tunnel.ScpSendReceive(other, handle, 1, new byte[] { 5 }, 16, new byte[16]).OperationResult);
            // Only the owner's single byte reached the device; the other client's send was
            // dropped.
            Assert.Equal(new byte[] { 6 }, tunnel.ScpReceive(owner, handle, 0, 16).Buffer);
            Assert.Equal(0, tunnel.ScpClose(owner, handle));
            // A second close of the same handle also gives 266, as for a handle the client doesn't
            // hold.
            Assert.Equal(266, tunnel.ScpClose(owner, handle));
        }

        [Fact]
        public void FailedCallsLeaveTheirErrnoAndLengthsAreBounded()
        {
            var tunnel = Connect(out var id);
            var handle = tunnel.ScpOpenW(id, Device);

            // Nothing has been sent yet, so the receive fails with an empty buffer and leaves a
            // nonzero errno.
            var nothing = tunnel.ScpReceive(id, handle, 0, 16);
            Assert.Equal(-1, nothing.OperationResult);
            Assert.Empty(nothing.Buffer);
            Assert.NotEqual(0, tunnel.ScpGetErrno());
            Assert.Equal(-1, tunnel.ScpOpenW(id, ""));
            Assert.NotEqual(0, tunnel.ScpGetErrno());

            // A length beyond the buffer is refused before the device is called ...
            Assert.Equal(-1, tunnel.ScpSend(id, handle, 4, new byte[] { 1, 2 }));
            Assert.Equal(-1, tunnel.ScpSendReceive(id, handle, 4, new byte[] { 1, 2 }, 16, new byte[16]).OperationResult);
            // A receive buffer of 2 bytes is smaller than the stated receive length of 16, so this
            // is refused as well.
            Assert.Equal(-1, tunnel.ScpSendReceive(id, handle, 1, new byte[] { 1 }, 16, new byte[2]).OperationResult);
            // None of the refused sends reached the device, so there is still nothing to receive.
            Assert.Equal(-1, tunnel.ScpReceive(id, handle, 0, 16).OperationResult);

            // ... and a longer answer is cut to the receive buffer.
            Assert.Equal(0, tunnel.ScpSend(id, handle, 5, new byte[] { 1, 2, 3, 4, 5 }));
            // Five bytes sent, receive length 2: DataLength and Buffer hold just the first two
            // bytes.
            var cut = tunnel.ScpReceive(id, handle, 0, 2);
            Assert.Equal(2, cut.DataLength);
            Assert.Equal(new byte[] { 1, 2 }, cut.Buffer);
            // Three bytes sent with a receive length of 1 come back as the single byte 7.
            var cutToo = tunnel.ScpSendReceive(id, handle, 3, new byte[] { 7, 8, 9 }, 1, new byte[1]);
            Assert.Equal(1u, cutToo.DataLength);
            Assert.Equal(new byte[] { 7 }, cutToo.Buffer);
            Assert.Equal(0, tunnel.ScpClose(id, handle));
        }

        [Fact]
        public void SinecWindowIsRegisteredWithTheDevice()
        {
            var tunnel = Connect(out var id);
            var handle = tunnel.ScpOpenW(id, Device);
            var other = tunnel.ScpOpenW(id, Device);

            // Each call returns once the hidden window's pump thread has registered the window
            // with the device: the device's answer comes back.
            Assert.Equal(0, tunnel.SetSinecHWndMsg(id, handle, 0x1234, 0x401));
            Assert.Equal(0, tunnel.SetSinecHWnd(id, other, 0x1235));

            // A handle registered again replaces its window; the close leaves no pump of it.
            Assert.Equal(0, tunnel.SetSinecHWndMsg(id, handle, 0x1236, 0x402));
            // The handle's pump thread is running before the close.
            Assert.Contains(PumpThread(handle), Threads());
            Assert.Equal(0, tunnel.ScpClose(id, handle));
            Assert.Equal(0, tunnel.ScpClose(id, other));
            // The pump ends some time after the close, so the check waits up to 50 × 100 ms = 5 s
            // for its thread to go.
            for (var i = 0; i < 50 && Threads().Contains(PumpThread(handle)); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.DoesNotContain(PumpThread(handle), Threads());

            // A refused registration starts no loop, and the mode switch that disposes its window
            // does not wait for one.
            Assert.Equal(-1, tunnel.SetSinecHWndMsg(id, 99, 0x55, 0x401));
            Assert.Equal(0, m_Fixture.Open<IConfigurationService>().ActivateLocalModeSync());
        }

        /// <summary>The pump thread's name as Linux keeps it: Mono hands Thread.Name on, cut to 15 characters.</summary>
        private static string PumpThread(int handle)
        {
            // Example: handle 42 gives MessagePump_42 (14 characters), while handle 1234 is cut to
            // MessagePump_123, the same name as handle 123.
            var name = "MessagePump_" + handle;
            return name.Substring(0, Math.Min(15, name.Length));
        }

        private static string[] Threads()
        {
            // Each directory under /proc/self/task is one thread of this process; its comm file
            // holds the thread's name.
            return Directory.GetDirectories("/proc/self/task").Select(task =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(task, "comm")).Trim();
                }
                catch (IOException)
                {
                    // A thread can end between the listing and the read; the IOException of its
                    // vanished file then gives an empty name instead of a failure.
                    return "";
                }
            }).ToArray();
        }

        /// <summary>
        /// Tunnel client callback; no device here posts window messages, so none arrive.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        public class SinecEvents : ITunnelServiceCallback
        {
            public void OnSinecHwdEventReceived(int dllHandle, long originalHandle, ushort messageId, long wParam, long lParam)
            {
            }
        }
    }
}
