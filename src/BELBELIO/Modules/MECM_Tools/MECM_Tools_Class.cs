using System;
using System.Threading.Tasks;
using BELBELIO.RootObjects.Classes.Notifications_Controller;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace BELBELIO.Modules.MECM_Tools
{
    /// <summary>
    /// Holds the one connection to the MECM site that every tool queries through.
    /// </summary>
    public static class MECM_Tools_Class
    {
        /// <summary>
        /// The site server's name. Connections_Manager sets it before connecting.
        /// </summary>
        public static string MECMServer = "";

        /// <summary>
        /// Null until a connection succeeds.
        /// </summary>
        public static WqlConnectionManager MECMConnection;

        /// <summary>
        /// Called first by every page action, and from worker threads by the list refreshes.
        /// </summary>
        public static bool isMECM_Connected()
        {
            if (MECMConnection != null)
            {
                return true;
            }
            Notifications.NLA("No MECM site is connected. Connect to a site server on the Connections tab first.", Alert_Objects.CE_Alert_Level.Alert_Error);
            return false;
        }

        /// <summary>
        /// Connects to MECMServer off the UI thread and tells the user how it went. The name is
        /// read now, so typing on while it connects changes nothing.
        /// </summary>
        public static void MECM_Connect_Background()
        {
            string Server = MECMServer;
            Task.Run(() =>
            {
                WqlConnectionManager Connection = new WqlConnectionManager(new SmsNamedValuesDictionary());
                string Reason = "";
                try
                {
                    if (!Connection.Connect(Server))
                    {
                        Connection = null;
                    }
                }
                catch (Exception ex)
                {
                    Connection = null;
                    Reason = " " + ex.Message;
                }
                MECMConnection = Connection;
                if (Connection != null)
                {
                    Notifications.NLA("Connected to " + Server);
                }
                else
                {
                    Notifications.NLA("Could not connect to (" + Server + ")." + Reason, Alert_Objects.CE_Alert_Level.Alert_Error);
                }
            });
        }
    }
}
