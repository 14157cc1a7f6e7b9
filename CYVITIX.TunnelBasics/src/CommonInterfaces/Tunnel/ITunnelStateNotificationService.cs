namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Registered clients get every change of the tunnel service state through their callback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IConfigurationServiceCallback))]
    public interface ITunnelStateNotificationService
    {
        [OperationContract]
        Guid RegisterClient();

        [OperationContract]
        void DeregisterClient(Guid clientId);

        [OperationContract]
        void KeepAlive();
    }
}
