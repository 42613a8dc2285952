/*
 * Builds the main window: after the XAML loads, each tool tab's frame is sent to its page and the
 * log list is tied to the shared notification log.
 */
using System.Windows;
using BELBELIO.RootObjects.Classes.Notifications_Controller;
using SyneRio.Modules.MECM_Tools.Collections.Computer;
using SyneRio.Modules.MECM_Tools.Collections.User;
using SyneRio.Modules.MECM_Tools.Computer_Management;
using SyneRio.Modules.MECM_Tools.Connections;

namespace BELBELIO
{
    /// <summary>
    /// One tab per tool, each page in its own uc_Tab_Module, and the notification log below.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Runs first, because the named tabs exist only after it.
            InitializeComponent();
            Connections_Tab.NavFrame.Navigate(new Connections_Manager());
            Computer_Collections_Tab.NavFrame.Navigate(new MECM_Computer_Collection_Module());
            User_Collections_Tab.NavFrame.Navigate(new MECM_User_Collection_Module());
            Delete_Computers_Tab.NavFrame.Navigate(new MECM_Delete_Computers());
            // Each line that Notifications adds later shows up here, since the list watches that
            // ObservableCollection.
            Notification_Log.ItemsSource = Notifications.Notification_Log;
        }
    }
}
