using System.Windows;
using System.Windows.Controls;

namespace Siemens.Common.UI
{
    /// <summary>
    /// What a message box shows, and the button that closed it.
    /// </summary>
    public class Message
    {
        public string Uid { get; set; }

        public MessageBoxButtons Buttons { get; set; }

        public MessageBoxCaption Caption { get; set; }

        /// <summary>
        /// Key of the string resource holding the text.
        /// </summary>
        public string MessageResourceName { get; set; }

        /// <summary>
        /// The pressed button; None while no button was pressed.
        /// </summary>
        public MessageBoxButtons Result { get; set; }
    }

    /// <summary>
    /// A window built from a Message: its caption as title, its resource text, one button per
    /// flag in Buttons. A pressed button goes into the message's Result and closes the box.
    /// </summary>
    public class MessageBox : Window
    {
        private readonly Message m_Message;

        public MessageBox(Message message)
        {
            m_Message = message;
            Uid = message.Uid ?? string.Empty;
            Title = message.Caption.ToString();
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };
            foreach (MessageBoxButtons flag in new[] { MessageBoxButtons.OK, MessageBoxButtons.Yes,
                MessageBoxButtons.No, MessageBoxButtons.Cancel })
            {
                if ((message.Buttons & flag) != 0)
                    buttonPanel.Children.Add(CreateButton(flag));
            }

            // A missing resource shows its name.
            string text = TryFindResource(message.MessageResourceName ?? string.Empty) as string
                ?? message.MessageResourceName;
            var panel = new DockPanel();
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            panel.Children.Add(buttonPanel);
            panel.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10)
            });
            Content = panel;
        }

        private Button CreateButton(MessageBoxButtons flag)
        {
            var button = new Button
            {
                Content = flag.ToString(),
                MinWidth = 75,
                Margin = new Thickness(5, 0, 0, 0)
            };
            button.Click += delegate
            {
                m_Message.Result = flag;
                Close();
            };
            return button;
        }
    }
}
