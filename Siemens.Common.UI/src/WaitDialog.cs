using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Siemens.Common.UI
{
    /// <summary>
    /// A window that runs Process on a worker thread once it is shown, and closes when Process
    /// ends or when a CloseWaitDialog2Message is published.
    /// </summary>
    public class WaitDialog : Window, ISubscriber
    {
        public WaitDialog()
        {
            Width = 300;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Content = new ProgressBar { IsIndeterminate = true, Height = 20, Margin = new Thickness(20) };

            Mediator.Subscribe(this, typeof(CloseWaitDialog2Message));
            Loaded += WaitDialog_Loaded;
            Closed += delegate { Mediator.Unsubscribe(this, typeof(CloseWaitDialog2Message)); };
        }

        public Action Process { get; set; }

        private void WaitDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Task.Run(Process).ContinueWith(t => CloseOnDispatcher());
        }

        public void ReceiveMessage(IMediatorMessage message)
        {
            if (message is CloseWaitDialog2Message)
                CloseOnDispatcher();
        }

        private void CloseOnDispatcher()
        {
            Dispatcher.BeginInvoke((Action)Close);
        }
    }
}
