namespace CYVITIX.TunnelBasics
{
    using System;
    using System.Threading.Tasks;
    using CYVITIX.CommonServices.Tunnel;

    /// <summary>
    /// The one tunnel service state of the process. Whoever changes Current holds Lock and calls
    /// NotifyStateChange before releasing it; StateChanged hands the state to its observers.
    /// </summary>
    internal static class TunnelServiceState
    {
        private static readonly object s_Lock = new object();
        private static readonly State s_Current = new State();

        public static event EventHandler<ConfigurationServiceEventArgs> StateChanged;

        public static object Lock
        {
            get { return s_Lock; }
        }

        public static State Current
        {
            get { return s_Current; }
        }

        /// <summary>
        /// Raises StateChanged on the calling thread; the caller holds Lock.
        /// </summary>
        public static void NotifyStateChange()
        {
            var handler = StateChanged;
            if (handler != null)
            {
                handler(null, new ConfigurationServiceEventArgs { TunnelState = s_Current });
            }
        }

        /// <summary>
        /// Notifies under Lock, on a thread-pool thread after delayMs when deferred, so that a
        /// caller can finish its own reply first.
        /// </summary>
        public static void NotifyStateChange(bool deferred, int delayMs)
        {
            Action notify = () =>
            {
                lock (s_Lock)
                {
                    NotifyStateChange();
                }
            };
            if (deferred)
            {
                Task.Delay(delayMs).ContinueWith(t => notify());
            }
            else
            {
                notify();
            }
        }
    }
}
