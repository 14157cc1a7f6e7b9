namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Answer of SCP_send_receive through the tunnel: the bytes received and the native result.
    /// </summary>
    [DataContract]
    public class ScpSendReceiveData
    {
        [DataMember]
        public byte[] Buffer { get; set; }

        [DataMember]
        public uint DataLength { get; set; }

        [DataMember]
        public int OperationResult { get; set; }
    }
}
