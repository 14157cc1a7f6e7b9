using System;

namespace Siemens.Common.UI
{
    /// <summary>
    /// Asks the window manager to show a wait dialog while Process runs.
    /// </summary>
    public class LaunchWaitDialog2Message : IMediatorMessage
    {
        public Action Process { get; set; }
    }

    /// <summary>
    /// Closes an open wait dialog.
    /// </summary>
    public class CloseWaitDialog2Message : IMediatorMessage
    {
    }
}
