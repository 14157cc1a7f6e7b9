namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System.ServiceModel;
    using CYVITIX.CommonServices.Tunnel;

    /// <summary>
    /// Callback of the state notification service; one-way, so a slow client does not hold up
    /// the service.
    /// </summary>
    public interface IConfigurationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnServiceStateChanged(State state);
    }
}
