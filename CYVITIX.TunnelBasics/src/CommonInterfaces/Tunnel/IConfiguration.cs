namespace CYVITIX.CommonInterfaces.Tunnel
{
    /// <summary>
    /// A tunnel configuration as the services take it; only the concrete Configuration is
    /// accepted.
    /// </summary>
    public interface IConfiguration
    {
    }
}
