namespace BELBELIO.RootObjects.Classes.Notifications_Controller
{
    public class Alert_Objects
    {
        /// <summary>
        /// How serious a notification is; it is written into the log line.
        /// </summary>
        public enum CE_Alert_Level
        {
            General,
            General_Error,
            Alert_Error
        }
    }
}
