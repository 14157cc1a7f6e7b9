namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// One tunnel connection as the state observers see it.
    /// </summary>
    public interface IConnectionStateInfo
    {
        string RemoteAddress { get; }

        ConnectionStates State { get; }

        bool OpenHandlesExists { get; }
    }
}
