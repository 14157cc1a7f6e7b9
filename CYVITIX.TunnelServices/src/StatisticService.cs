/*
 * Records connection reports in the shared TunnelServiceState as a single WCF instance serving
 * every client. A report is ignored unless it is a ConnectionStateInfo. Otherwise the
 * active-connection list and the IsTunnelActive flag are updated and a state change is announced,
 * all while holding TunnelServiceState.Lock.
 */
namespace CYVITIX.TunnelServices
{
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.TunnelBasics;
    using CYVITIX.TunnelBasics.Statistic;
    using CYVITIX.TunnelBasics.Trace;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class StatisticService : IStatisticService
    {
        private readonly TraceManaged m_Trace;
        public StatisticService()
        {
            m_Trace = TraceManaged.GetTrace();
        }

        /// <summary>
        /// Appends without looking for an existing entry with the same ClientID, and sets the
        /// tunnel active whatever state the report carries.
        /// </summary>
        public void ReportNewOutgoingConnection(IConnectionStateInfo connectionInfo)
        {
            if (!(connectionInfo is ConnectionStateInfo))
            {
                return;
            }
            var lockTaken = false;
            try
            {
                Monitor.Enter(TunnelServiceState.Lock, ref lockTaken);
                m_Trace.Trace(1, "StatisticService new outgoing connection " + ((ConnectionStateInfo)connectionInfo).ClientID + " to " + connectionInfo.RemoteAddress);
                TunnelServiceState.Current.IsTunnelActive = true;
                TunnelServiceState.Current.ActiveConnections.Add(connectionInfo);
                TunnelServiceState.NotifyStateChange();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(TunnelServiceState.Lock);
            }
        }

        public void ReportChangedOutgoingConnection(IConnectionStateInfo connectionInfo)
        {
            if (!(connectionInfo is ConnectionStateInfo))
            {
                return;
            }
            var lockTaken = false;
            try
            {
                Monitor.Enter(TunnelServiceState.Lock, ref lockTaken);
                m_Trace.Trace(1, "StatisticService connection " + ((ConnectionStateInfo)connectionInfo).ClientID + " changed");
                // Cast assumes every entry is a ConnectionStateInfo; this class adds only reports
                // that passed that type check. Only the first entry with a matching ClientID is
                // replaced.
                var existingConnection = TunnelServiceState.Current.ActiveConnections.Cast<ConnectionStateInfo>().FirstOrDefault(connection => connection.ClientID == ((ConnectionStateInfo)connectionInfo).ClientID);
                TunnelServiceState.Current.ActiveConnections.Remove(existingConnection);

                TunnelServiceState.Current.ActiveConnections.Add(connectionInfo);
                if (connectionInfo.OpenHandlesExists)
                {
                    // Joins the handles with a trailing separator: handles 3 and 7 give "3;7;".
                    var handleList = ((ConnectionStateInfo)connectionInfo).S7DosHandles.Aggregate("", (current, s7DosHandle) => current + s7DosHandle + ";");
                    m_Trace.Trace(1, "StatisticService connection " + ((ConnectionStateInfo)connectionInfo).ClientID + " changed. handle list=" + handleList);
                }
                else
                {
                    m_Trace.Trace(1, "StatisticService connection " + ((ConnectionStateInfo)connectionInfo).ClientID + " changed. handle list empty");
                }
                // Recomputed from every entry, unlike the new-connection path: if this report
                // leaves no entry Established, for example one connection changing to closed while
                // no other is established, the flag becomes false.
                var tunnelActive = TunnelServiceState.Current.ActiveConnections.Any(conInfo => conInfo.State == ConnectionStates.Established);
                TunnelServiceState.Current.IsTunnelActive = tunnelActive;
                m_Trace.Trace(1, tunnelActive ? "StatisticService tunnel stil active" : "StatisticService NO ESTABLISHED tunnel connection found");
                TunnelServiceState.NotifyStateChange();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(TunnelServiceState.Lock);
            }
        }

        /// <summary>
        /// Does nothing; a call that completes shows only that the service answered.
        /// </summary>
        public void KeepAlive()
        {
        }
    }
}
