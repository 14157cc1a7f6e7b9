/*
 * Declares the duplex WCF contract that TunnelManager hosts only in server mode, on the configured
 * port itself. Most S7 calls name a connection by the int dllHandle they pass. Window messages for
 * a handle come back through ITunnelServiceCallback to the client that registered that window.
 */
namespace CYVITIX.TunnelBasics.TunnelInterfaces
{
    using System;
    using System.ServiceModel;
    using CYVITIX.CommonInterfaces.Tunnel;
    using CYVITIX.CommonServices.Tunnel;
    using CYVITIX.TunnelBasics.TunnelService;

    /// <summary>
    /// S7 online access for remote tunnel clients. A client starts with InitRemoteConnection and
    /// passes the id it got with every call.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ITunnelServiceCallback))]
    public interface ITunnelService
    {
        [OperationContract]
        int ScpOpenW(Guid clientId, string device);

        [OperationContract]
        int ScpOpenAsync(Guid clientId, string device);

        [OperationContract]
        int ScpSend(Guid clientId, int dllHandle, ushort length, byte[] buffer);

        [OperationContract]
        ScpReceiveData ScpReceive(Guid clientId, int dllHandle, short timeout, ushort bufferLength);

        [OperationContract]
        ScpSendReceiveData ScpSendReceive(Guid clientId, int dllHandle, uint sndLength, byte[] sndBuffer, uint rcvLength, byte[] rcvBuffer);

        [OperationContract]
        int ScpClose(Guid clientId, int dllHandle);

        /// <summary>
        /// Unlike the other S7 calls, it takes no client id.
        /// </summary>
        [OperationContract]
        int ScpGetErrno();

        /// <summary>
        /// Window handles travel as long, the same width the callback uses for originalHandle,
        /// wParam and lParam.
        /// </summary>
        [OperationContract]
        int SetSinecHWnd(Guid clientId, int dllHandle, long windowHandle);

        [OperationContract]
        int SetSinecHWndMsg(Guid clientId, int dllHandle, long windowHandle, ushort message);

        [OperationContract]
        int CheckDevOpen(Guid clientId, string device, int queryType);

        [OperationContract]
        Configuration InitRemoteConnection(int pid, string pname);

        [OperationContract]
        void KeepAlive(Guid clientId, int pid, string pname);

        /// <summary>
        /// It takes no client id, so it can be called before InitRemoteConnection.
        /// TunnelServiceAgent.CheckConnection uses its answer as the reachability test.
        /// </summary>
        [OperationContract]
        int Ping();

        [OperationContract]
        GenericResponseData GenericRequest(Guid clientId, int opcode, string reqBuffer);
    }
}
