using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using BELBELIO.RootObjects.Forms;

namespace BELBELIO.RootObjects.Classes.Notifications_Controller
{
    /// <summary>
    /// Tells the user what happened: a line in the notification log that the main window shows,
    /// and a toast. Callable from any thread; the work is handed to the UI thread.
    /// </summary>
    public static class Notifications
    {
        /// <summary>
        /// The notification log, one line per notification, shown by the main window.
        /// </summary>
        public static ObservableCollection<string> Notification_Log { get; } = new ObservableCollection<string>();

        public static void NotificationWindow_Log_Add(string Message)
        {
            string Line = DateTime.Now + " " + Message;
            Application.Current.Dispatcher.BeginInvoke(() => Notification_Log.Add(Line));
        }

        /// <summary>
        /// Notifies the user: logs the message with its level and shows it in a toast titled
        /// Title over Owner, which closes itself after a few seconds unless Stay_Open.
        /// Write_To_Log false leaves the log out.
        /// </summary>
        public static void NLA(string Message, Alert_Objects.CE_Alert_Level Alert_Level = Alert_Objects.CE_Alert_Level.General,
            string Title = "BELBELIO Notification Toast", Window Owner = null, bool Stay_Open = false, bool Write_To_Log = true)
        {
            if (Write_To_Log)
            {
                NotificationWindow_Log_Add(Alert_Level + ": " + Message);
            }
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Message_Window Toast = new Message_Window
                {
                    Title = Title,
                    Owner = Owner,
                    Width = 360,
                    Height = 140,
                    Topmost = true,
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };
                Toast.Left = SystemParameters.WorkArea.Right - Toast.Width;
                Toast.Top = SystemParameters.WorkArea.Bottom - Toast.Height;
                Toast.Message_Text.Text = Message;
                Toast.Show();
                if (!Stay_Open)
                {
                    DispatcherTimer Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    Timer.Tick += (sender, e) =>
                    {
                        Timer.Stop();
                        Toast.Close();
                    };
                    Timer.Start();
                }
            });
        }
    }
}
