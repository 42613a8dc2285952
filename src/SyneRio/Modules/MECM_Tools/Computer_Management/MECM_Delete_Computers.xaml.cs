/*
 * Deletes computers from the Configuration Manager site, reading one name per line from a text
 * box. The button handler resets the log and progress bar, then queues one thread-pool work item
 * per name. Each worker looks up the name in SMS_R_System, deletes the match, and marshals a log
 * line and a one-step progress increment back to the UI thread. When the progress value reaches
 * the maximum, the ValueChanged handler resets the bar and clears the name list.
 */
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using BELBELIO.Modules.MECM_Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
namespace SyneRio.Modules.MECM_Tools.Computer_Management
{
    public partial class MECM_Delete_Computers : Page
    {
        private List<string> CollectionList = new List<string>();
        public MECM_Delete_Computers()
        {
            InitializeComponent();
        }
        private void RemoveComputers_Button_Click(object sender, RoutedEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected()) return;
            //Reset log data
            OutPut_Log.Text = "";
            CollectionProgressBar.Minimum = 0;
            CollectionProgressBar.Value = 0;
            loga("Removing Computers");
            // Init progress bar
            CollectionProgressBar.Maximum = ComputerList_TextBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Count();
            CollectionDeleteDirectPrep(ComputerList_TextBox.Text);
        }
        public void CollectionDeleteDirectPrep(string ComputerList)
        {
            foreach (string computer in ComputerList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                Computer_Info Info = new Computer_Info();
                Info.ComputerName = computer;
                // The struct is boxed here and unboxed in CollectionDeleteDirect, so each worker
                // gets its own copy of the name.
                ThreadPool.QueueUserWorkItem(new WaitCallback(CollectionDeleteDirect), Info);
            }
        }
        public struct Computer_Info
        {
            public string ComputerName;
            public WqlResultObject CollectionObject;
            public string CollectionName;
        }
        /// <summary>
        /// These delegate types let the worker pass loga and pbUpdate to Dispatcher.Invoke, which
        /// runs them synchronously on the UI thread.
        /// </summary>
        private delegate void LogAcallback(string text);
        private delegate void pbUpdatecallback(int value);
        private void CollectionDeleteDirect(Object Info)
        {
            if (Info == null) return;
            Computer_Info cinfo = (Computer_Info)Info;
            LogAcallback log = new LogAcallback(loga);
            pbUpdatecallback pb_update = new pbUpdatecallback(pbUpdate);

            try
            {
                int resID = GetResourceId(cinfo.ComputerName);
                // The return inside the try skips the increment at the end, so this branch
                // advances the progress bar itself; either way each name adds exactly 1.
                if (resID == -1)
                {
                    this.Dispatcher.Invoke(log, "No ResourceID found for (" + cinfo.ComputerName + ")");
                    this.Dispatcher.Invoke(pb_update, 1);
                    return;
                }
                // DeleteResource runs its own lookup by name instead of using resID.
                if (DeleteResource(cinfo.ComputerName))
                {
                    this.Dispatcher.Invoke(log, "(" + cinfo.ComputerName + ") was deleted");
                }
                else
                {
                    this.Dispatcher.Invoke(log, "(" + cinfo.ComputerName + ") was not deleted");
                }
            }
            catch (Exception e)
            {
                // A failed query, or a ResourceID that Convert.ToInt32 cannot parse, lands here
                // and still falls through to the progress increment.
                this.Dispatcher.Invoke(log, "Error deleting computer (" + cinfo.ComputerName + ") " + e.Message);
            }
            this.Dispatcher.Invoke(pb_update, 1);
        }
        public int GetResourceId(string ComputerName)
        {
            // Stays -1 when no row matches; if several rows match, the last one read wins.
            int ResourceID = -1;
            var queryResults = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(ComputerName) + "'");
            foreach (IResultObject resource in queryResults)
            {
                ResourceID = Convert.ToInt32(resource["ResourceID"].StringValue);
            }
            return ResourceID;
        }

        public bool DeleteResource(string ComputerName)
        {
            var queryResults = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(ComputerName) + "'");
            foreach (IResultObject resource in queryResults)
            {
                resource.Delete();
                // Only the first matching resource is deleted.
                return true;
            }
            return false;
        }
        private static string EscapeWql(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Backslashes are doubled first so the backslash added before an apostrophe is not
            // doubled again; for example, O'Neil becomes O\'Neil.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        private void loga(string log)
        {
            OutPut_Log.Text += $"{DateTime.Now} {log}{Environment.NewLine}";
            // Keeps at most 5000 lines by dropping the oldest first line one at a time.
            while (OutPut_Log.LineCount > 5000)
            {
                OutPut_Log.Text = OutPut_Log.Text.Remove(0, OutPut_Log.GetLineLength(0));
            }
            OutPut_Log.ScrollToEnd();
        }
        private void pbUpdate(int value)
        {
            this.CollectionProgressBar.Value += value;
        }
        private void CollectionProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ProgressText.Text = $"{CollectionProgressBar.Value}:{CollectionProgressBar.Maximum}";
            // With 3 names, the third increment makes Value 3 equal to Maximum 3, which triggers
            // the reset. Setting Value to 0 inside Clear_Progressbar re-enters this handler while
            // Maximum is still 3, so it only rewrites the text.
            if (CollectionProgressBar.Value == CollectionProgressBar.Maximum)
            {
                Clear_Progressbar();
                try
                {
                    ComputerList_TextBox.Text = "";
                }
                catch (Exception exc)
                {
                    loga(exc.Message);
                }
            }
        }
        private void Clear_Button_Click(object sender, RoutedEventArgs e)
        {
            ComputerList_TextBox.Text = "";
            OutPut_Log.Text = "";
            ProgressText.Text = "";
            Clear_Progressbar();
        }
        private void Clear_Progressbar()
        {
            this.CollectionProgressBar.Value = 0;
            this.CollectionProgressBar.Minimum = 0;
            // A maximum of 1 keeps an idle bar from matching Value 0.
            this.CollectionProgressBar.Maximum = 1;
            this.CollectionProgressBar.IsIndeterminate = false;
        }
    }
}
