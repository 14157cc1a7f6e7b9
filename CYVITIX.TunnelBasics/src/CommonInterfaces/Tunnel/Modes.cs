namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Certificate use: http takes the Root store, https the My store.
    /// </summary>
    public enum Modes
    {
        ModeHttp,
        ModeHttps
    }
}
