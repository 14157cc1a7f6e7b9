namespace CYVITIX.CommonServices.Tunnel
{
    using System;

    /// <summary>
    /// Carries the tunnel service state of a state change.
    /// </summary>
    public class ConfigurationServiceEventArgs : EventArgs
    {
        public State TunnelState { get; set; }
    }
}
