namespace CYVITIX.CommonServices.Tunnel
{
    using System;
    using System.Runtime.Serialization;
    using CYVITIX.CommonInterfaces.Tunnel;

    /// <summary>
    /// Arguments of a certificate command, and one certificate of a store listing.
    /// </summary>
    [DataContract]
    public class CertificateData
    {
        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public Modes Mode { get; set; }

        [DataMember]
        public string Thumbprint { get; set; }
    }
}
