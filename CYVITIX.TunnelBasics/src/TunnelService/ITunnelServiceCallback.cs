namespace CYVITIX.TunnelBasics.TunnelService
{
    using System.ServiceModel;

    /// <summary>
    /// Callback of the tunnel service: a message that S7 posted to the window registered for a
    /// handle, forwarded to the client that registered it.
    /// </summary>
    public interface ITunnelServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnSinecHwdEventReceived(int dllHandle, long originalHandle, ushort messageId, long wParam, long lParam);
    }
}
