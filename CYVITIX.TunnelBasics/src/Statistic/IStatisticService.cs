namespace CYVITIX.TunnelBasics.Statistic
{
    using System.ServiceModel;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;

    /// <summary>
    /// A tunnel client reports its outgoing connections here; they become part of the state.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(ConnectionStateInfo))]
    public interface IStatisticService
    {
        [OperationContract]
        void ReportNewOutgoingConnection(IConnectionStateInfo connectionInfo);

        [OperationContract]
        void ReportChangedOutgoingConnection(IConnectionStateInfo connectionInfo);

        [OperationContract]
        void KeepAlive();
    }
}
