using System;
using System.Diagnostics;
using System.Drawing;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using CYVITIX.TunnelBasics;
using CYVITIX.TunnelBasics.Trace;
using CYVITIX.TunnelBasics.TunnelService;

namespace CYVITIX.TunnelServices
{
    /// <summary>
    /// This public class replaces the native window that S7SINEC.DLL proposes for its original (7O HL2000) implementation with a window created on
    /// this side of the tunnel. The window is updated with every DOS OPEN call so that it is dynamically bound to the last session.  
    /// Each WinApi SendMessage sent by the S7 SINECHL.DLL native part is received in a loop message loop running in a separated thread. This thread does not do anything but redirect
    /// all received messages to the client callback channel.
    /// </summary>
    [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    internal class SinecWindowReplacement : IDisposable
    {
        /// <summary>
        /// WM_USER and WM_APP bound the range of private window messages the filter forwards;
        /// system messages below WM_USER and WM_APP-range messages are left to the window.
        /// </summary>
        public const int WM_USER = 0x0400;
        public const int WM_APP = 0x8000;

        private Form m_HiddenWindow;

        /// <summary>
        /// One thread per instance; the thread name carries DllHandle, so DllHandle must be set
        /// before StartMessagePump is called.
        /// </summary>
        private Thread m_MessagePump;
        private ApplicationContext m_ThreadContext;
        private readonly AutoResetEvent m_MessagePumpRunning;

        private UserMessageFilter m_Filter;

        /// <summary>
        /// Handler for the callback channel faulted event.
        /// </summary>
        public event EventHandler CallbackChannelFaulted;

        /// <summary>
        /// Initializes a new instance of the <see cref="SinecWindowReplacement"/> class.
        /// </summary>
        public SinecWindowReplacement()
        {
            // Non-signalled at first, so StartMessagePump blocks until the pump thread has
            // registered the window and reported the result.
            m_MessagePumpRunning = new AutoResetEvent(false);

            // private invisible window with minimum implementation
            m_HiddenWindow = new Form
                                {
                                    FormBorderStyle = FormBorderStyle.FixedToolWindow,
                                    ShowInTaskbar = false,
                                    StartPosition = FormStartPosition.Manual,
                                    Location = new Point(-2000, -2000),
                                    Size = new Size(1, 1)
                                };
        }

        /// <summary>
        /// Gets or sets the message id.
        /// </summary>
        /// <value>
        /// The message id.
        /// </value>
        public UInt16 MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the dll handle.
        /// </summary>
        /// <value>
        /// The dll handle.
        /// </value>
        public int DllHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the result callback.
        /// </summary>
        /// <value>
        /// The result callback.
        /// </value>
        public Action<int> ResultCallback
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the original handle.
        /// </summary>
        /// <value>
        /// The original handle.
        /// </value>
        public long OriginalHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the callback channel.
        /// </summary>
        /// <value>
        /// The callback channel.
        /// </value>
        public ITunnelServiceCallback CallbackChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Start the message thread.
        /// </summary>
        public void StartMessagePump()
        {
            // private thread for a message loop
            m_MessagePump = new Thread(RunMessagePump)
                                {
                                    Name = "MessagePump_" + DllHandle
                                };
            // Windows Forms message loops need a single-threaded apartment; this has to be set
            // before Start.
            m_MessagePump.SetApartmentState(ApartmentState.STA);
            m_MessagePump.Start();
            // Returns only after SetSinecHWndMsg has run and ResultCallback has been called,
            // whether registration succeeded or failed.
            m_MessagePumpRunning.WaitOne();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (m_HiddenWindow != null)
            {
                try
                {
                    // The window belongs to the pump thread, so a close from another thread must
                    // be marshalled through Invoke; with no loop (registration failed) nothing
                    // would run the Invoke, and the window is closed here.
                    if (m_ThreadContext != null && m_HiddenWindow.InvokeRequired)
                    {
                        m_HiddenWindow.Invoke(new Action(m_HiddenWindow.Close));
                    }
                    else
                    {
                        m_HiddenWindow.Close();
                    }
                }
                catch (Exception)
                {
                }

                m_HiddenWindow = null;

                // Ends Application.Run on the pump thread; stays null when registration failed and
                // no loop was started.
                if (m_ThreadContext != null)
                {
                    m_ThreadContext.ExitThread();
                }
            }

            // The filter is removed even when the window is already gone, so a repeated Dispose
            // does nothing further.
            if (m_Filter != null)
            {
                Application.RemoveMessageFilter(m_Filter);
                m_Filter = null;
            }

            m_MessagePumpRunning.Close();
        }

        /// <summary>
        /// Run the message loop as a private thread. Release the caller, check and redirect all messages.
        /// </summary>
        private void RunMessagePump()
        {
            // Reading Handle on this thread creates the window here, tying its messages to this
            // thread's loop rather than the caller's.
            int ret = S7Imports.SetSinecHWndMsg(DllHandle, m_HiddenWindow.Handle, MessageId);

            // ResultCallback must be set before StartMessagePump; a null callback throws here
            // before the starter is released, and WaitOne then never returns.
            ResultCallback(ret);
            m_MessagePumpRunning.Set();

            // A nonzero result means registration failed; the thread ends with no loop, and the
            // window is neither shown nor run.
            if (ret != 0)
            {
                TraceManaged.GetTrace().Trace(1,
                                               "RunMessagePump SetSinecHWndMsg failed for " + DllHandle +
                                               " no message pump created");

                return;
            }

            m_Filter = new UserMessageFilter
                        {
                            SinecInstance = this
                        };
            m_Filter.CallbackChannelFaulted += OnFilterCallbackChannelFaulted;

            // Kept only so that Dispose can call ExitThread; Application.Run below does not use
            // this context.
            m_ThreadContext = new ApplicationContext();

            Trace.WriteLine("Message Pump Thread Started");

            // AddMessageFilter applies to the calling thread's loop, so it must run on this thread
            // before Application.Run starts pumping.
            Application.AddMessageFilter(m_Filter);
            Application.Run(m_HiddenWindow);
        }

        /// <summary>
        /// Handle the error case of an dropped callback channel. Stop gracefully.
        /// </summary>
        private void OnFilterCallbackChannelFaulted(object sender, EventArgs e)
        {
            // With no subscriber, the instance disposes itself and stops its pump.
            if (CallbackChannelFaulted != null)
            {
                CallbackChannelFaulted(this, e);
            }
            else
            {
                Dispose();
            }
        }


        /// <summary>
        /// The implementation of the SendMessage handler.
        /// </summary>
        private class UserMessageFilter : IMessageFilter
        {
            public SinecWindowReplacement SinecInstance
            {
                private get;
                set;
            }

            public event EventHandler CallbackChannelFaulted;

            /// <summary>
            /// PreFilter all user messages
            /// </summary>
            /// <param name="m">The message to be handled.</param>
            /// <returns>
            /// If the message was handled, and should be ignored, returns true, otherwise false.
            /// </returns>
            public bool PreFilterMessage(ref Message m)
            {
                // Only private messages in the WM_USER range are forwarded, carrying WParam and
                // LParam widened to 64 bits for the client.
                if ((m.Msg >= WM_USER) && (m.Msg < WM_APP))
                {
                    try
                    {
                        if (SinecInstance != null && SinecInstance.CallbackChannel != null)
                        {
                            SinecInstance.CallbackChannel.OnSinecHwdEventReceived(SinecInstance.DllHandle,
                                                                                  SinecInstance.OriginalHandle,
                                                                                  SinecInstance.MessageId,
                                                                                  m.WParam.ToInt64(),
                                                                                  m.LParam.ToInt64());
                        }
                    }
                    catch (Exception exc)
                    {
                        TraceManaged.GetTrace().Trace(1,
                                                       "SinecWindowReplacement.PreFilterMessage() messageid=" + m.Msg + " exception " + exc);
                        // Any exception from the callback is treated as a lost channel; the
                        // message still counts as handled.
                        if (CallbackChannelFaulted != null)
                        {
                            // - the callback channel to the client is most probably stale !
                            // - the event will stop all other tasks in this instance
                            CallbackChannelFaulted(this, null);
                        }
                    }

                    // Forwarded messages are consumed so that the hidden form never processes
                    // them.
                    return true;
                }

                // Return false to allow the message to go through to Application.Run
                return false;
            }
        }
    }
}
