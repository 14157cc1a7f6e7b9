/*
 * Coordinates modal windows, file dialogs and message boxes for a WPF application. WindowManager
 * keeps a stack of open windows; the top entry becomes the owner of each new modal dialog,
 * starting from the main window given to PushMainDialog. Each modal display grays the main
 * window's "_grayoutArea" grid through MakeGray and restores it through MakeNormal, running UI
 * work on DispatcherCache.CachedDispatcher. Message boxes go through the replaceable
 * ShowMsgBoxFunc, which by default ends in InternalShowMessageBoxReal and ShowDialog. As a
 * mediator subscriber it also opens a wait dialog on LaunchWaitDialog2Message while no modal
 * dialog is active.
 */
using Siemens.Common;
using Siemens.Common.UI;
using Siemens.Common.UI.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Siemens.Common.UI.Utilities;

namespace Siemens.Common.UI
{
    /// <summary>
    /// Signature shared by ShowMessageBox and ShowMsgBoxFunc, so a replacement message box handler
    /// gets the same arguments as the default one.
    /// </summary>
    public delegate MessageBoxButtons WindowManagerShowMessageBoxDelegate(string uid, string contentRN,
        MessageBoxCaption caption, MessageBoxButtons buttons, bool autoSize);

    public class WindowManager : ISubscriber
    {
        #region Fields (3)

        /// <summary>
        /// The top window is the owner of the next modal dialog; the main window pushed by
        /// PushMainDialog stays at the bottom, as no code here pops it.
        /// </summary>
        private Stack<Window> m_Dialogs = new Stack<Window>();
        /// <summary>
        /// Stays false until the main window has loaded; while false, InternalShowMessageBoxReal
        /// shows nothing and answers Cancel.
        /// </summary>
        private bool mainDialogLoaded;
        private static object syncObject = new object();

        #endregion Fields

        #region Constructors (1)

        public WindowManager()
        {
            // Registers for wait dialog launch requests, which arrive in ReceiveMessage.
            Mediator.Subscribe(this, typeof(LaunchWaitDialog2Message));            
            AnyModalDialogActive = false;
            // The default handler; callers may swap it, and setting it to null makes
            // ShowMessageBox return None.
            ShowMsgBoxFunc = InternalShowMessageBox;
        }

        #endregion Constructors

        #region Properties (4)

        private Stack<Window> Dialogs
        {
            get
            {
                return m_Dialogs;
            }
        }

        /// <summary>
        /// Pushing the main window first makes it the owner of later dialogs. If it is not loaded
        /// yet, the flag is set by the Loaded handler; otherwise it is set at once.
        /// </summary>
        public void PushMainDialog(Window w)
        {
            Dialogs.Push(w);
            if (!w.IsLoaded)
                w.Loaded += new RoutedEventHandler(MainDialog_Loaded);
            else
                mainDialogLoaded = true;
        }

        public bool MainDialogLoaded
        {
            get
            {
                return mainDialogLoaded;
            }
        }

        private void MainDialog_Loaded(object sender, RoutedEventArgs e)
        {
            mainDialogLoaded = true;
        }

        public WindowManagerShowMessageBoxDelegate ShowMsgBoxFunc { get; set; }

        /// <summary>
        /// Set while ShowDialog or ShowDialogReal runs; while true, ReceiveMessage ignores wait
        /// dialog requests.
        /// </summary>
        public bool AnyModalDialogActive { get; private set; }

        #endregion Properties

        #region Methods (12)

        // Public Methods (8) 

        public bool? ShowDialog(Window dialog)
        {
            // The flag and the gray overlay are set before anything is shown, so the whole modal
            // session looks blocked and no wait dialog opens over it.
            AnyModalDialogActive = true;
            MakeGray();

            bool? result;

            try
            {
                // With a window on the stack, the new dialog is owned by the top one and centered
                // over it.
                if (m_Dialogs.Count != 0)
                {
                    try
                    {
                        // If assigning the owner throws, the dialog opens without an owner instead
                        // of failing.
                        dialog.Owner = m_Dialogs.Peek();                    
                    }
                    catch
                    {
                        dialog.Owner = null;
                    }
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    // Pushed so that dialogs opened from inside this one get it as their owner.
                    m_Dialogs.Push(dialog);
                    // Any open wait dialog is asked to close before the modal dialog takes over.
                    Mediator.Publish(new CloseWaitDialog2Message());
                    result = dialog.ShowDialog();
                    m_Dialogs.Pop();
                }
                else
                {
                    // With an empty stack there is no owner, so the dialog centers on the screen,
                    // and no close message is published.
                    m_Dialogs.Push(dialog);
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    result = dialog.ShowDialog();
                    m_Dialogs.Pop();
                }
            }
            finally
            {
                // Also when ShowDialog throws: the dialog leaves the stack, and the overlay and
                // the flag are reset, so later dialogs get a live owner.
                if (m_Dialogs.Count != 0 && m_Dialogs.Peek() == dialog)
                    m_Dialogs.Pop();
                MakeNormal();
                AnyModalDialogActive = false;
            }
            return result;
        }

        /// <summary>
        /// Shows a fresh Save or Open dialog on the dispatcher thread, built from the listed
        /// properties of the caller's dialog only, so other settings on the given instance are not
        /// carried over. Only FileName is copied back, whatever the user chose, including on
        /// cancel.
        /// </summary>
        public bool? ShowDialog(FileDialog dialog)
        {
            return DispatcherCache.CachedDispatcher.Invoke((Func<bool?>)delegate()
            {
                FileDialog tmpdialog = null;
                SaveFileDialog saveDialog;
                OpenFileDialog openDialog;
                if (dialog is SaveFileDialog)
                {
                    saveDialog = new SaveFileDialog();
                    saveDialog.AddExtension = dialog.AddExtension;
                    saveDialog.DefaultExt = dialog.DefaultExt;
                    saveDialog.CheckFileExists = dialog.CheckFileExists;
                    saveDialog.CheckPathExists = dialog.CheckPathExists;
                    saveDialog.Filter = dialog.Filter;
                    saveDialog.ValidateNames = dialog.ValidateNames;
                    saveDialog.FileName = dialog.FileName;
                    saveDialog.OverwritePrompt = (dialog as SaveFileDialog).OverwritePrompt;
                    tmpdialog = saveDialog;
                }
                if (dialog is OpenFileDialog)
                {
                    openDialog = new OpenFileDialog();
                    openDialog.CheckFileExists = dialog.CheckFileExists;
                    openDialog.Multiselect = (dialog as OpenFileDialog).Multiselect;
                    openDialog.CheckPathExists = dialog.CheckPathExists;
                    openDialog.Filter = dialog.Filter;
                    openDialog.ValidateNames = dialog.ValidateNames;
                    openDialog.FileName = dialog.FileName;
                    tmpdialog = openDialog;
                }
                var res = ShowDialogReal(tmpdialog);
                dialog.FileName = tmpdialog.FileName;
                return res;
            });
        }

        /// <summary>
        /// Grays the main window, closes any wait dialog, then sets the overlay brush straight to
        /// black at alpha 64 of 255 (about 25 % opaque), replacing whatever MakeGray was animating,
        /// before showing the dialog.
        /// </summary>
        public bool? ShowDialogReal(FileDialog dialog)
        {
            MakeGray();

            AnyModalDialogActive = true;
            Mediator.Publish(new CloseWaitDialog2Message());

            bool? result;
            Grid Overlay = VisualTreeHelperEx.FindVisualChild<Grid>(Application.Current.MainWindow, x => (x as Grid).Name == "_grayoutArea");
            Overlay.Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
            result = dialog.ShowDialog();

            AnyModalDialogActive = false;
            MakeNormal();
            return result;
        }

        /// <summary>
        /// Hands every argument to ShowMsgBoxFunc; autoSize defaults to false.
        /// </summary>
        public MessageBoxButtons ShowMessageBox(string uid, string contentRN,
            MessageBoxCaption caption, MessageBoxButtons buttons, bool autoSize = false)
        {
            if (ShowMsgBoxFunc != null)
                return ShowMsgBoxFunc(uid, contentRN, caption, buttons, autoSize);
            return MessageBoxButtons.None;
        }

        private MessageBoxButtons InternalShowMessageBox(string uid, string contentRN,
            MessageBoxCaption caption, MessageBoxButtons buttons, bool autoSize)
        {
            // Runs the real implementation synchronously on the dispatcher; Invoke returns object,
            // hence the cast back to MessageBoxButtons.
            return (MessageBoxButtons)DispatcherCache.CachedDispatcher.Invoke((WindowManagerShowMessageBoxDelegate)delegate(string uid,
                string contentRN, MessageBoxCaption caption, MessageBoxButtons buttons, bool autoSize)
            {
                return InternalShowMessageBoxReal(uid, contentRN, caption, buttons, autoSize);
            }, uid, contentRN, caption, buttons, autoSize);
        }

        private MessageBoxButtons InternalShowMessageBoxReal(string uid, string contentRN,
            MessageBoxCaption caption, MessageBoxButtons buttons, bool autoSize)
        {
            // Until the main window has loaded, no box is shown and Cancel is reported as the
            // answer.
            if (!mainDialogLoaded)
                return MessageBoxButtons.Cancel;

            Cursor currentCursor = null;
            // The current override cursor is saved and cleared, so the normal pointer shows over
            // the box; it is put back after the answer is known.
            DispatcherCache.CachedDispatcher.Invoke((Action)delegate()
                {
                    currentCursor = Mouse.OverrideCursor;
                    Mouse.OverrideCursor = null;
                });

            var message = new Message { Uid = uid, Buttons = buttons, Caption = caption, MessageResourceName = contentRN};

            var msgBox = new MessageBox(message);
            if (autoSize == true)
            {
                // Fixes both width and maximum width at 800 device-independent units.
                msgBox.Width = msgBox.MaxWidth = 800;
            }

            try
            {
                // The return value of ShowDialog is ignored; the answer is read from
                // message.Result afterwards.
                ShowDialog(msgBox);
            }
            catch
            {
                // A failure while showing counts as Cancel.
                return MessageBoxButtons.Cancel;
            }

            // User clicked the 'X'-Key
            if (message.Result == MessageBoxButtons.None)
            {
                // Maps a close without a button press to an answer by button set: OK gives OK,
                // OKCancel and YesNoCancel give Cancel, YesNo gives No. Cancel alone, OK|Yes|No
                // and any other combination keep None.
                switch (buttons)
                {
                    // The cancel will stay as the result
                    case MessageBoxButtons.Cancel:
                    case MessageBoxButtons.OK | MessageBoxButtons.Yes | MessageBoxButtons.No:
                        break;
                    case MessageBoxButtons.OK:
                        message.Result = MessageBoxButtons.OK;
                        break;
                    case MessageBoxButtons.OKCancel:
                        message.Result = MessageBoxButtons.Cancel;
                        break;
                    case MessageBoxButtons.YesNo:
                        message.Result = MessageBoxButtons.No;
                        break;
                    case MessageBoxButtons.YesNoCancel:
                        message.Result = MessageBoxButtons.Cancel;
                        break;
                }
            }
            // The saved cursor is put back after every answer, a close with the X included.
            DispatcherCache.CachedDispatcher.Invoke((Action)delegate()
                {
                    Mouse.OverrideCursor = currentCursor;
                });
            return message.Result;
        }

        /// <summary>
        /// The receive message.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        public void ReceiveMessage(IMediatorMessage message)
        {
            // A wait dialog is opened only when no modal dialog is active; it is owned by the top
            // of the stack and carries the message's Process. ShowDialog blocks this call until
            // the wait dialog closes.
            if (message is LaunchWaitDialog2Message && AnyModalDialogActive == false)
            {
                var Waitdialog = new WaitDialog()
                                 {
                                     Owner = m_Dialogs.Peek(),
                                     WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                     Process = (message as LaunchWaitDialog2Message).Process,
                                 };
                Waitdialog.ShowDialog();
            }
        }

        /// <summary>
        /// Runs MakeGrayReal synchronously on the dispatcher, so it can be called from any thread.
        /// </summary>
        public static void MakeGray()
        {
            DispatcherCache.CachedDispatcher.Invoke((Action)delegate()
            {
                MakeGrayReal();
            });
        }

        private static void MakeGrayReal()
        {
            Panel Overlay = GetGrayoutPanel();
            if (Overlay == null) { return; }

            // Check if the brush is frozen, in that case we can't use the animation, so we need
            // to replace it instead.
            if (Overlay.Background.IsFrozen || Overlay.Background.IsSealed)
            {
                Overlay.Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
                return;
            }

            // Fades the existing brush to black at alpha 64 over 200 ms, e.g. from fully
            // transparent to about 25 % opaque.
            Overlay.Background.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation
            {
                To = Color.FromArgb(64, 0, 0, 0),
                Duration = TimeSpan.FromMilliseconds(200)
            });
        }

        public static void MakeNormal()
        {
            DispatcherCache.CachedDispatcher.Invoke((Action)delegate()
            {
                MakeNormalReal();
            });
        }

        private static void MakeNormalReal()
        {
            // A disabled main window keeps its gray overlay. A null MainWindow passes this check,
            // because null is not equal to false, and GetGrayoutPanel then returns null.
            if (Application.Current.MainWindow?.IsEnabled == false) { return; }

            Panel Overlay = GetGrayoutPanel();
            if (Overlay == null) { return; }

            if (Overlay.Background.IsFrozen || Overlay.Background.IsSealed)
            {
                // A frozen or sealed brush cannot be animated, so it is replaced by a fully
                // transparent one.
                Overlay.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                return;
            }

            // Fades the overlay back to fully transparent over 200 ms.
            Overlay.Background.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation
            {
                To = Color.FromArgb(0, 0, 0, 0),
                Duration = TimeSpan.FromMilliseconds(200)
            });
        }

        /// <summary>
        /// Searches the main window's visual tree with VisualTreeHelperEx.FindVisualChild for a
        /// Grid named "_grayoutArea"; returns null when there is no main window.
        /// </summary>
        public static Panel GetGrayoutPanel()
        {
            Window MainWindow = Application.Current.MainWindow;

            if (MainWindow == null)
                return null;

            return VisualTreeHelperEx.FindVisualChild<Grid>(MainWindow, x => (x as Grid).Name == "_grayoutArea");
        }
        #endregion Methods

    }

    #region interface

    /// <summary>
    /// Implemented by WindowManager, which passes itself to Mediator.Subscribe and handles the
    /// messages it gets in ReceiveMessage.
    /// </summary>
    public interface ISubscriber
    {
        #region Methods (1)

        // Public Methods (1) 

        void ReceiveMessage(IMediatorMessage message);

        #endregion Methods
    }

    #endregion interface

    #region enums

    /// <summary>
    /// The message box buttons.
    /// </summary>
    [FlagsAttribute]
    public enum MessageBoxButtons
    {
        /// <summary>
        /// The none.
        /// </summary>
        None = 0,

        /// <summary>
        /// The ok.
        /// </summary>
        OK = 1,

        /// <summary>
        /// The cancel.
        /// </summary>
        Cancel = 2,

        /// <summary>
        /// The yes.
        /// </summary>
        Yes = 4,

        /// <summary>
        /// The no.
        /// </summary>
        No = 8,

        /// <summary>
        /// The ok cancel.
        /// </summary>
        OKCancel = OK | Cancel,

        /// <summary>
        /// The yes no.
        /// </summary>
        YesNo = Yes | No,

        /// <summary>
        /// The yes no cancel.
        /// </summary>
        YesNoCancel = Yes | No | Cancel
    }

    /// <summary>
    /// The message box caption.
    /// </summary>
    public enum MessageBoxCaption
    {
        /// <summary>
        /// The information.
        /// </summary>
        Information = 0,

        /// <summary>
        /// The error.
        /// </summary>
        Error = 1,

        /// <summary>
        /// The warning.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// The question.
        /// </summary>
        Question = 3
    }

    #endregion enums
}
