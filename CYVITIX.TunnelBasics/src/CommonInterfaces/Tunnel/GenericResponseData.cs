namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Answer of a generic tunnel request.
    /// </summary>
    [DataContract]
    public class GenericResponseData
    {
        [DataMember]
        public int OperationResult { get; set; }
    }
}
