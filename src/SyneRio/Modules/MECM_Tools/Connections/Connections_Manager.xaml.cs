/*
 * A WPF page where the user enters an MECM server name and starts a connection. On load, the text
 * box gets focus and is filled from the saved setting. Enter or the button both call Connect,
 * which saves the name, shows a toast, sets it on MECM_Tools_Class, then starts the background
 * connect.
 */
using System.Windows;
using System.Windows.Controls;
using BELBELIO.Modules.MECM_Tools;
using BELBELIO.RootObjects.Classes.Notifications_Controller;
using SyneRio.Properties;

namespace SyneRio.Modules.MECM_Tools.Connections
{
    /// <summary>
    /// Interaction logic for Connections_Manager.xaml
    /// </summary>
    public partial class Connections_Manager : Page
    {
        public Connections_Manager()
        {
            InitializeComponent();
        }

        #region Private Functions
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _ = MECM_ConnectServer.Focus();
            MECM_ConnectServer.Text = Settings.Default.MECMServer;
        }
        private void Connect()
        {
            // The name is saved before connecting, so the next page load restores it whatever the
            // connection result.
            Settings.Default.MECMServer = MECM_ConnectServer.Text;
            Settings.Default.Save();
            Notifications.NLA("Checking connection status.", Alert_Objects.CE_Alert_Level.General,
                "BELBELIO Notification Toast", null, false, true);

            // Set before MECM_Connect_Background is called, so the value is in place when that
            // call starts.
            MECM_Tools_Class.MECMServer = MECM_ConnectServer.Text;

            MECM_Tools_Class.MECM_Connect_Background();

        }
        #endregion
        #region Events        
        private void MECM_ConnectServer_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter triggers Connect; other keys just edit the text.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Connect();
            }

        }
        private void Button_Click(object sender, RoutedEventArgs e) => Connect();
        #endregion

    }
}
