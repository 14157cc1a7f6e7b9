namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Answer of SCP_receive through the tunnel: the bytes received and the native result.
    /// </summary>
    [DataContract]
    public class ScpReceiveData
    {
        [DataMember]
        public byte[] Buffer { get; set; }

        [DataMember]
        public ushort DataLength { get; set; }

        [DataMember]
        public int OperationResult { get; set; }
    }
}
