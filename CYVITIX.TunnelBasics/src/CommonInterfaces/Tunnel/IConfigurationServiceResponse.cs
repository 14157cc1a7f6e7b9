namespace CYVITIX.CommonInterfaces.Tunnel
{
    using System;

    /// <summary>
    /// The outcome of a configuration service command; RequestId matches it to its request.
    /// </summary>
    public interface IConfigurationServiceResponse
    {
        Commands Command { get; }

        int RequestId { get; }

        int Result { get; }

        object Data { get; }

        DateTime TimeStamp { get; }
    }
}
