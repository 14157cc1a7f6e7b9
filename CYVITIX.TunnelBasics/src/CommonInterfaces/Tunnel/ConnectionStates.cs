namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Connected and Disconnected describe incoming tunnel clients; Established an outgoing
    /// connection reported to the statistic service.
    /// </summary>
    public enum ConnectionStates
    {
        Disconnected,
        Connected,
        Established
    }
}
