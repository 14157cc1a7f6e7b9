namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Transport a tunnel client came in on, told from the endpoint's address scheme.
    /// </summary>
    public enum EndpointTypes
    {
        NetPipe,
        NetTcp,
        ServiceBus,
        SslTcp
    }
}
