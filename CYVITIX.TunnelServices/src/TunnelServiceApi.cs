using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices.Tunnel;
using CYVITIX.TunnelBasics;
using CYVITIX.TunnelBasics.Trace;

namespace CYVITIX.TunnelServices
{
    /// <summary>
    ///delegate for handling command information.
    /// </summary>
    /// <returns>
    /// the value of the command
    /// </returns>
    internal delegate int ExecuteCommand(Commands command);

    /// <summary>
    /// Can the command execute delegate
    /// </summary>
    /// <param name="command">The command.</param>
    /// <returns>the result of the check whether the command can execute</returns>
    internal delegate int CanExecuteCommand(Commands command);
}
