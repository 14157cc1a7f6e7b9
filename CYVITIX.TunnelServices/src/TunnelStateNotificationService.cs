/*
 * Keeps a registry of client callback channels, each under a freshly generated Guid, and pushes
 * every tunnel state change to all of them. RegisterClient captures the calling client's WCF
 * callback channel, and DeregisterClient drops it. The single service instance subscribes to the
 * static TunnelServiceState.StateChanged event. Its handler calls OnServiceStateChanged on each
 * client and removes any client whose call throws a non-fatal exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using CYVITIX.CommonInterfaces;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics;
using CYVITIX.TunnelBasics.Trace;

namespace CYVITIX.TunnelServices
{
    /// <summary>
    /// Service to inform registered clients about changes on the SINEC H1 tunnel service state
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, 
        IncludeExceptionDetailInFaults = true, 
        ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class TunnelStateNotificationService : ITunnelStateNotificationService
    {
        private readonly TraceManaged m_Trace;

        public ConcurrentDictionary<Guid, IConfigurationServiceCallback> ClientList { get; set; }

        public TunnelStateNotificationService()
        {
            ClientList = new ConcurrentDictionary<Guid, IConfigurationServiceCallback>();
            // The static event keeps a reference to this instance and is never unsubscribed here,
            // so the service stays subscribed for the process lifetime.
            TunnelServiceState.StateChanged += OnTunnelServiceStateChanged;

            m_Trace = TraceManaged.GetTrace();
        }

        /// <summary>
        /// Registers a client.
        /// </summary>
        /// <returns>client id</returns>
        public Guid RegisterClient()
        {
            var clientId = Guid.NewGuid();

            m_Trace.Trace(1,
                           "TunnelStateNotificationService.RegisterClient new client registred " + clientId);

            // OperationContext.Current exists only inside a WCF operation, so RegisterClient must
            // be called through the service channel. The Guid is new, so the indexer never
            // overwrites another client.
            ClientList[clientId] = OperationContext.Current.GetCallbackChannel<IConfigurationServiceCallback>();

            // The client is stored first, so if this call raises StateChanged, the new client is
            // already in ClientList and receives the state.
            TunnelServiceState.NotifyStateChange(true, 100);
            return clientId;
        }

        /// <summary>
        /// Deregisters a client.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        public void DeregisterClient(Guid clientId)
        {
            IConfigurationServiceCallback currentCallbackChannel;
            // An unknown or already removed id makes TryRemove return false without throwing, so
            // repeated deregistration is harmless.
            ClientList.TryRemove(clientId, out currentCallbackChannel);
        }

        /// <summary>
        /// Keeps the alive.
        /// </summary>
        public void KeepAlive()
        {
        }

        /// <summary>
        /// Called when [tunnel service state changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="data">The <see cref="ConfigurationServiceEventArgs"/> instance containing the event data.</param>
        private void OnTunnelServiceStateChanged(object sender, ConfigurationServiceEventArgs data)
        {
            // Enumerating a ConcurrentDictionary tolerates concurrent changes, which lets the
            // catch block remove the current client during the loop.
            foreach (var client in ClientList)
            {
                try
                {
                    var traceMsg = String.Empty;
                    foreach (var connection in data.TunnelState.ActiveConnections)
                    {
                        if (connection.OpenHandlesExists)
                        {
                            var item = connection as ConnectionStateInfo;
                            if (item != null)
                            {
                                // Handles from every ConnectionStateInfo with open handles are
                                // appended, for example handles 3 and 7 give "3;7;".
                                traceMsg = item.S7DosHandles.Aggregate(traceMsg, (current, handle) => current + (handle + ";"));
                            }

                        }
                    }
                    m_Trace.Trace(1, "TunnelStateNotificationService.OnTunnelServiceStateChanged notify " + client.Key + ";" + traceMsg);

                    client.Value.OnServiceStateChanged(data.TunnelState);
                }
                catch (Exception exception)
                {
                    m_Trace.Trace(1, "NotificationService exc in client "  + client.Key + " <" + exception + ">");
                    // Only a non-fatal exception removes the client. After a fatal exception the
                    // client stays registered.
                    if (!exception.IsFatal())
                    {
                        IConfigurationServiceCallback currentCallbackChannel;
                        ClientList.TryRemove(client.Key, out currentCallbackChannel);
                    }
                }
            }
        }
    }
}
