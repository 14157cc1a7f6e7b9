using System.Windows;
using System.Windows.Threading;

namespace Siemens.Common.UI.Utilities
{
    /// <summary>
    /// Keeps the application's dispatcher, so any thread can reach the UI thread.
    /// </summary>
    public static class DispatcherCache
    {
        private static Dispatcher m_Dispatcher;

        public static Dispatcher CachedDispatcher
        {
            get
            {
                if (m_Dispatcher == null)
                    m_Dispatcher = Application.Current.Dispatcher;
                return m_Dispatcher;
            }
        }
    }
}
