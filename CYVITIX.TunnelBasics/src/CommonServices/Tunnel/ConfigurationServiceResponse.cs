namespace CYVITIX.CommonServices.Tunnel
{
    using System;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces.Tunnel;

    /// <summary>
    /// A command of the configuration service with its result; Data carries the command's
    /// argument and, once executed, what it produced.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Configuration))]
    [KnownType(typeof(CertificateData))]
    [KnownType(typeof(CertificateData[]))]
    public class ConfigurationServiceResponse : IConfigurationServiceResponse
    {
        [DataMember]
        public Commands Command { get; set; }

        [DataMember]
        public int RequestId { get; set; }

        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public object Data { get; set; }

        [DataMember]
        public DateTime TimeStamp { get; set; }
    }
}
