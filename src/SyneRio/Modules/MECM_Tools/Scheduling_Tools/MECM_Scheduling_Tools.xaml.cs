/*
 * Builds a PowerShell script that deploys selected Configuration Manager applications and packages
 * to selected device and user collections, and copies it to the clipboard. Four list boxes are
 * filled from WQL queries: each Refresh_ method empties its box, spins its progress bar and starts
 * a BackgroundWorker whose DoWork fills one List_Info field, and the completion handler turns
 * those entries into ListBoxItems tagged with the entry, then reapplies the text filter. Filtering
 * only hides or shows items already in a box and never queries again. Generate_Script reads the
 * selected items' tags plus the date, time and option fields and writes one deployment command for
 * each item and collection pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BELBELIO.Modules.MECM_Tools;
using BELBELIO.RootObjects.Classes.Notifications_Controller;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace SyneRio.Modules.MECM_Tools.Scheduling_Tools
{
    public partial class MECM_Scheduling_Tools : UserControl
    {
        public MECM_Scheduling_Tools()
        {
            // Must run first: it creates the named controls that Reset_Deadlines writes to.
            InitializeComponent();
            // Fills the date and time boxes so Generate_Script has values to parse even if the
            // user never touches them.
            Reset_Deadlines();
        }

        /// <summary>
        /// Each list is filled by a DoWork handler on a worker thread and read by the matching
        /// completion handler on the UI thread. The progress-bar check in each Refresh_ method
        /// keeps a refresh from starting while another is running for the same list.
        /// </summary>
        private List<List_Info> Computer_CollectionList = [];
        private List<List_Info> User_CollectionList = [];
        private List<List_Info> ApplicationsList = [];
        private List<List_Info> PackagesList = [];
        private List<List_Info> ProgramsList = [];

        private void Application_Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Application_List();
        }

        private void Application_Search_Button_Click(object sender, RoutedEventArgs e)
        {
            Filter_Applications();
        }

        private void Package_Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Package_List();
        }

        private void Package_Search_Button_Click(object sender, RoutedEventArgs e)
        {
            Filter_Packages();
        }

        private void Computer_SearchRefresh_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Computer_Collection_List();
        }

        private void Computer_Search_Search_Button_Click(object sender, RoutedEventArgs e)
        {
            Filter_Computer_Collection();
        }

        private void User_Collection_Search_Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_User_Collection_List();
        }
        private void User_Collection_Search_Search_Button_Click(object sender, RoutedEventArgs e)
        {
            Filter_User_Collection();
        }

        private void Generate_Scripts_Button_Click(object sender, RoutedEventArgs e)
        {
            Generate_Script();
        }


        /// <summary>
        /// Result is apps × (device collections + user collections) plus packages × (device
        /// collections + user collections) command lines, then a closing Write-Host line. For
        /// example, 2 applications, 3 device collections and 1 user collection give 8
        /// New-CMApplicationDeployment lines. With nothing selected the script holds only the
        /// Write-Host line, and it is still copied.
        /// </summary>
        private void Generate_Script()
        {
            try
            {

                if (String.IsNullOrWhiteSpace(AvailableDate.Text))
                {
                    Notifications.NLA("Please enter the Available Date.", Alert_Objects.CE_Alert_Level.Alert_Error);
                    return;
                }

                // A blank deadline takes the available date, and the copy shows up in the form, so
                // the next run keeps it.
                if (String.IsNullOrWhiteSpace(DeadlineDate.Text))
                {
                    DeadlineDate.Text = AvailableDate.Text;
                }

                string Script = "";

                // Each selected item's Tag holds the List_Info that the completion handler stored,
                // so the cast below unboxes that copy.
                foreach (ListBoxItem Application in Application_Display_Listbox.SelectedItems)
                {
                    List_Info Selected_Application = (List_Info)Application.Tag;

                    foreach (ListBoxItem Computer_Collection in Computer_Collections_Display_Listbox.SelectedItems)
                    {
                        List_Info Selected_ComputerCollection = (List_Info)Computer_Collection.Tag;
                        // DateTime.Parse uses the current culture, the same culture
                        // Reset_Deadlines writes with. Text it cannot parse throws
                        // FormatException, which the catch below reports, and nothing is copied.
                        // Re-formatting with ToShortDateString drops any time part that was typed
                        // into the date box.
                        Script = Script + $"New-CMApplicationDeployment -Name '{PS_Quote(Selected_Application.Name)}' -AvailableDateTime '{DateTime.Parse(AvailableDate.Text).Date.ToShortDateString()} {AvailableTime.Text}' -TimeBaseOn {TimeBaseOn.Text} -DeadlineDateTime '{DateTime.Parse(DeadlineDate.Text).Date.ToShortDateString()} {DeadlineTime.Text}' -CollectionID '{Selected_ComputerCollection.ItemID}' -DeployAction {DeployAction.Text} -DeployPurpose {DeployPurpose.Text}" + Environment.NewLine;
                    }
                    foreach (ListBoxItem User_Collection in User_Collections_Display_Listbox.SelectedItems)
                    {
                        List_Info Selected_UserCollection = (List_Info)User_Collection.Tag;
                        Script = Script + $"New-CMApplicationDeployment -Name '{PS_Quote(Selected_Application.Name)}' -AvailableDateTime '{DateTime.Parse(AvailableDate.Text).Date.ToShortDateString()} {AvailableTime.Text}' -TimeBaseOn {TimeBaseOn.Text} -DeadlineDateTime '{DateTime.Parse(DeadlineDate.Text).Date.ToShortDateString()} {DeadlineTime.Text}' -CollectionID '{Selected_UserCollection.ItemID}' -DeployAction {DeployAction.Text} -DeployPurpose {DeployPurpose.Text}" + Environment.NewLine;
                    }

                }

                // Package entries come one per program, so selecting two programs of the same
                // package deploys each of them separately.
                foreach (ListBoxItem Package in Package_Display_Listbox.SelectedItems)
                {
                    List_Info Selected_Package = (List_Info)Package.Tag;

                    foreach (ListBoxItem Computer_Collection in Computer_Collections_Display_Listbox.SelectedItems)
                    {
                        List_Info Selected_ComputerCollection = (List_Info)Computer_Collection.Tag;
                        // Package deployments take their deadline as a one-time New-CMSchedule
                        // built from the deadline date and time. TimeBaseOn becomes a PowerShell
                        // boolean through UTC_Converter here, while the application commands above
                        // pass its text straight to -TimeBaseOn.
                        Script = Script + $"New-CMPackageDeployment -StandardProgram -PackageName '{PS_Quote(Selected_Package.Name)}' -ProgramName '{PS_Quote(Selected_Package.ProgramName)}' -AvailableDateTime '{DateTime.Parse(AvailableDate.Text).Date.ToShortDateString()} {AvailableTime.Text}' -UseUtcForAvailableSchedule {UTC_Converter(TimeBaseOn.Text)} -Schedule (New-CMSchedule -Start (Get-Date '{DateTime.Parse(DeadlineDate.Text).Date.ToShortDateString()} {DeadlineTime.Text}') -Nonrecurring) -CollectionID '{Selected_ComputerCollection.ItemID}' -DeployPurpose {DeployPurpose.Text} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally" + Environment.NewLine;
                    }
                    foreach (ListBoxItem User_Collection in User_Collections_Display_Listbox.SelectedItems)
                    {
                        List_Info Selected_UserCollection = (List_Info)User_Collection.Tag;
                        Script = Script + $"New-CMPackageDeployment -StandardProgram -PackageName '{PS_Quote(Selected_Package.Name)}' -ProgramName '{PS_Quote(Selected_Package.ProgramName)}' -AvailableDateTime '{DateTime.Parse(AvailableDate.Text).Date.ToShortDateString()} {AvailableTime.Text}' -UseUtcForAvailableSchedule {UTC_Converter(TimeBaseOn.Text)} -Schedule (New-CMSchedule -Start (Get-Date '{DateTime.Parse(DeadlineDate.Text).Date.ToShortDateString()} {DeadlineTime.Text}') -Nonrecurring) -CollectionID '{Selected_UserCollection.ItemID}' -DeployPurpose {DeployPurpose.Text} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally" + Environment.NewLine;
                    }

                }

                Script = Script + "Write-Host 'Scheduling Complete!'" + Environment.NewLine;

                // The clipboard is written only after every line is built, so a parse failure
                // partway through leaves the clipboard as it was.
                Clipboard.SetText(Script);
                Notifications.NLA("Script copied to the clipboard.");
            }
            catch (Exception ex)
            {
                Notifications.NLA("Script failed to copy." + Environment.NewLine + ex.Message, Alert_Objects.CE_Alert_Level.General_Error);
            }
        }

        /// <summary>
        /// Doubles each single quote, which is how a literal quote is written inside a PowerShell
        /// single-quoted string: It's Here becomes It''s Here. A null name becomes an empty string.
        /// </summary>
        private static string PS_Quote(string text)
        {
            return (text ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Any text other than exactly "UTC", including different case or an empty box, gives
        /// $false.
        /// </summary>
        private string UTC_Converter(string text)
        {
            if (text == "UTC")
            {
                return "$true";
            }
            return "$false";
        }

        /// <summary>
        /// Enter applies the filter. Escape empties the search box and filters again, which shows
        /// every item because an empty search matches all.
        /// </summary>
        private void Computer_Search_Textbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Filter_Computer_Collection();
            }
            if (e.Key == Key.Escape)
            {
                Computer_Collection_Search_Textbox.Text = "";
                Filter_Computer_Collection();
            }
        }

        private void User_Collection_Search_Textbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Filter_User_Collection();
            }
            if (e.Key == Key.Escape)
            {
                User_Collection_Search_Textbox.Text = "";
                Filter_User_Collection();
            }
        }

        private void Package_Search_Textbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Filter_Packages();
            }
            if (e.Key == Key.Escape)
            {
                Package_Search_Textbox.Text = "";
                Filter_Packages();
            }
        }

        private void Application_Search_Textbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Filter_Applications();
            }
            if (e.Key == Key.Escape)
            {
                Application_Search_Textbox.Text = "";
                Filter_Applications();
            }
        }

        /// <summary>
        /// Escape in a list removes its selection, so that list adds no lines to the next generated
        /// script.
        /// </summary>
        private void Computer_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
            }
        }

        private void User_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                User_Collections_Display_Listbox.SelectedItems.Clear();
            }
        }

        private void Package_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Package_Display_Listbox.SelectedItems.Clear();
            }
        }

        private void Application_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Application_Display_Listbox.SelectedItems.Clear();
            }
        }

        /* ========================================================
         * Refresh List Item Functionality
         * =======================================================*/
        #region Refresh List Item

        #region Filter Display List
        private void Filter_Computer_Collection()
        {
            // An empty search string gives IndexOf 0 for every item, so all items become Visible.
            // Matching runs against the displayed text, which includes the member count, so
            // searching "42" also finds a collection with 42 members.
            foreach (ListBoxItem LI in Computer_Collections_Display_Listbox.Items)
            {
                // Content is always the DisplayName string set in the completion handler, so
                // ToString returns that text.
                if (LI.Content.ToString().IndexOf(Computer_Collection_Search_Textbox.Text, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    // Collapsed items are hidden but stay in Items and can stay selected, so a
                    // hidden selection still goes into the generated script.
                    LI.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LI.Visibility = Visibility.Visible;
                }
            }
        }

        private void Filter_User_Collection()
        {

            foreach (ListBoxItem LI in User_Collections_Display_Listbox.Items)
            {
                if (LI.Content.ToString().IndexOf(User_Collection_Search_Textbox.Text, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    LI.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LI.Visibility = Visibility.Visible;
                }
            }
        }

        private void Filter_Applications()
        {
            foreach (ListBoxItem LI in Application_Display_Listbox.Items)
            {
                if (LI.Content.ToString().IndexOf(Application_Search_Textbox.Text, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    LI.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LI.Visibility = Visibility.Visible;
                }
            }
        }

        private void Filter_Packages()
        {
            foreach (ListBoxItem LI in Package_Display_Listbox.Items)
            {
                if (LI.Content.ToString().IndexOf(Package_Search_Textbox.Text, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    LI.Visibility = Visibility.Collapsed;
                }
                else 
                { 
                    LI.Visibility = Visibility.Visible; 
                }
            }
        }
        #endregion Filter Display List

        #region Computer Collection
        /// <summary>
        /// Starts an asynchronous reload of the device collection list. Only the progress bar marks
        /// a refresh as running; it is reset in the completion handler whether or not the query
        /// failed.
        /// </summary>
        private void Refresh_Computer_Collection_List()
        {
            // The bar spins while a refresh runs. A second one would fill the same list at once.
            if (Computer_Collection_ProgressBar.IsIndeterminate)
            {
                return;
            }
            // The search box is emptied first so the filter run at the end of the refresh shows
            // every loaded item, unless text is typed meanwhile.
            Computer_Collection_Search_Textbox.Text = "";
            // The completion handler only appends items, so the old ones must go here or they
            // would be listed twice.
            Computer_Collections_Display_Listbox.Items.Clear();

            Computer_Collection_ProgressBar.Visibility = Visibility.Visible;
            Computer_Collection_ProgressBar.IsIndeterminate = true;

            Notifications.NotificationWindow_Log_Add("Refreshing Computer Collection List");

            // BackgroundWorker is created on the UI thread, so RunWorkerCompleted is raised back
            // on it, where touching the controls is allowed.
            var Computer_CollectionRefresher = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            Computer_CollectionRefresher.DoWork += Computer_CollectionRefresher_DoWork;
            Computer_CollectionRefresher.RunWorkerCompleted += Computer_CollectionRefresher_RunWorkerCompleted;
            Computer_CollectionRefresher.RunWorkerAsync();

        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns or throws. On an error the message is shown
        /// but the list is still rebuilt from whatever Computer_CollectionList holds, including any
        /// entries added before the failure.
        /// </summary>
        private void Computer_CollectionRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Notifications.NLA("Refreshing the computer collection list failed." + Environment.NewLine + e.Error.Message, Alert_Objects.CE_Alert_Level.General_Error);
            }
            Computer_Collections_Display_Listbox.SelectedItems.Clear();

            // Each item shows the display text and keeps the full entry in Tag for Generate_Script
            // to read later.
            foreach (List_Info LI in Computer_CollectionList)
            {
                var item = new ListBoxItem
                {
                    Content = LI.DisplayName,
                    Tag = LI
                };

                Computer_Collections_Display_Listbox.Items.Add(item);
            }

            // Turning IsIndeterminate off here is what lets the next refresh start.
            Computer_Collection_ProgressBar.Visibility = Visibility.Collapsed;
            Computer_Collection_ProgressBar.IsIndeterminate = false;

            Filter_Computer_Collection();
        }

        /// <summary>
        /// Runs on a worker thread and must not touch controls. When there is no connection it
        /// returns before clearing, so the completion handler shows the previous results again.
        /// </summary>
        private void Computer_CollectionRefresher_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
            {
                return;
            }

            Computer_CollectionList.Clear();

            // In SMS_Collection, CollectionType 2 selects device collections. If the result is not
            // a WqlQueryResultsObject the cast gives null, the foreach throws, and the error
            // arrives in e.Error.
            var Results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection WHERE CollectionType = 2 ORDER BY Name") as WqlQueryResultsObject;

            foreach (WqlResultObject wri in Results)
            {
                // DisplayName reads "Name - (MemberCount)", for example "Servers - (42)"; ItemID
                // holds the CollectionID that Generate_Script passes to -CollectionID.
                List_Info LI = new List_Info
                {
                    Name = wri.PropertyList["Name"] ?? "",
                    DisplayName = wri.PropertyList["Name"] + " - (" + wri.PropertyList["MemberCount"] + ")",
                    ItemID = wri.PropertyList["CollectionID"] ?? "",
                    ToolTip = wri.PropertyList["Comment"] ?? "",
                };

                Computer_CollectionList.Add(LI);
            }
        }

        #endregion Computer Collection

        #region User Collection
        /// <summary>
        /// Same flow as the device collection refresh, with the user list, box and progress bar;
        /// the bar again doubles as the running flag.
        /// </summary>
        private void Refresh_User_Collection_List()
        {
            if (User_Collection_ProgressBar.IsIndeterminate)
            {
                return;
            }
            User_Collection_Search_Textbox.Text = "";
            User_Collections_Display_Listbox.Items.Clear();

            User_Collection_ProgressBar.Visibility = Visibility.Visible;
            User_Collection_ProgressBar.IsIndeterminate = true;

            Notifications.NotificationWindow_Log_Add("Refreshing User Collection List");

            var User_CollectionRefresher = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            User_CollectionRefresher.DoWork += User_CollectionRefresher_DoWork;
            User_CollectionRefresher.RunWorkerCompleted += User_CollectionRefresher_RunWorkerCompleted;
            User_CollectionRefresher.RunWorkerAsync();

        }

        /// <summary>
        /// Rebuilds the user collection box from User_CollectionList even after an error, then
        /// reapplies the current search text.
        /// </summary>
        private void User_CollectionRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Notifications.NLA("Refreshing the user collection list failed." + Environment.NewLine + e.Error.Message, Alert_Objects.CE_Alert_Level.General_Error);
            }
            User_Collections_Display_Listbox.SelectedItems.Clear();

            foreach (List_Info LI in User_CollectionList)
            {
                var item = new ListBoxItem
                {
                    Content = LI.DisplayName,
                    Tag = LI
                };

                User_Collections_Display_Listbox.Items.Add(item);
            }

            User_Collection_ProgressBar.Visibility = Visibility.Collapsed;
            User_Collection_ProgressBar.IsIndeterminate = false;

            Filter_User_Collection();
        }

        /// <summary>
        /// Worker-thread query. Without a connection the earlier list is left as is, and the
        /// completion handler shows it again.
        /// </summary>
        private void User_CollectionRefresher_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
            {
                return;
            }

            User_CollectionList.Clear();

            // CollectionType 1 selects user collections in SMS_Collection; the entries are built
            // the same way as for device collections.
            var Results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection WHERE CollectionType = 1 ORDER BY Name") as WqlQueryResultsObject;

            foreach (WqlResultObject wri in Results)
            {
                List_Info LI = new List_Info
                {
                    Name = wri.PropertyList["Name"] ?? "",
                    DisplayName = wri.PropertyList["Name"] + " - (" + wri.PropertyList["MemberCount"] + ")",
                    ItemID = wri.PropertyList["CollectionID"] ?? "",
                    ToolTip = wri.PropertyList["Comment"] ?? "",
                };

                User_CollectionList.Add(LI);
            }
        }

        #endregion User Collection

        #region Application
        /// <summary>
        /// Reloads the application list with the same busy check, clearing and worker pattern as
        /// the collection refreshes.
        /// </summary>
        private void Refresh_Application_List()
        {
            if (Applications_ProgressBar.IsIndeterminate)
            {
                return;
            }
            Application_Search_Textbox.Text = "";
            Application_Display_Listbox.Items.Clear();

            Applications_ProgressBar.Visibility = Visibility.Visible;
            Applications_ProgressBar.IsIndeterminate = true;

            Notifications.NotificationWindow_Log_Add("Refreshing Applications List");

            var ApplicationRefresher = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            ApplicationRefresher.DoWork += ApplicationRefresher_DoWork;
            ApplicationRefresher.RunWorkerCompleted += ApplicationRefresher_RunWorkerCompleted;
            ApplicationRefresher.RunWorkerAsync();

        }

        /// <summary>
        /// Shows any query error, then lists every entry in ApplicationsList and reapplies the
        /// application filter.
        /// </summary>
        private void ApplicationRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Notifications.NLA("Refreshing the application list failed." + Environment.NewLine + e.Error.Message, Alert_Objects.CE_Alert_Level.General_Error);
            }
            Application_Display_Listbox.SelectedItems.Clear();

            foreach (List_Info LI in ApplicationsList)
            {
                var item = new ListBoxItem
                {
                    Content = LI.DisplayName,
                    Tag = LI
                };

                Application_Display_Listbox.Items.Add(item);
            }

            Applications_ProgressBar.Visibility = Visibility.Collapsed;
            Applications_ProgressBar.IsIndeterminate = false;

            Filter_Applications();
        }

        /// <summary>
        /// Worker-thread query for applications; an unconnected session keeps the previous list.
        /// </summary>
        private void ApplicationRefresher_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
            {
                return;
            }

            ApplicationsList.Clear();

            // SMS_ApplicationLatest holds the newest revision of each application. In WQL LIKE, _
            // matches any single character, so the pattern drops names that contain DECOM with at
            // least one character on each side.
            var Results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_ApplicationLatest WHERE LocalizedDisplayName NOT LIKE '%_DECOM_%' ORDER BY LocalizedDisplayName") as WqlQueryResultsObject;

            foreach (WqlResultObject wri in Results)
            {
                // Name is the localized display name, which New-CMApplicationDeployment receives
                // as -Name; DisplayName adds the software version in brackets.
                List_Info LI = new List_Info
                {
                    Name = wri.PropertyList["LocalizedDisplayName"] ?? "",
                    DisplayName = wri.PropertyList["LocalizedDisplayName"] + " - (" + wri.PropertyList["SoftwareVersion"] + ")",
                    ItemID = wri.PropertyList["CI_UniqueID"] ?? "",
                    ToolTip = wri.PropertyList["LocalizedDescription"] ?? "",
                };

                ApplicationsList.Add(LI);
            }
        }

        #endregion Application

        #region Package
        /// <summary>
        /// Reloads the package list with the same busy check, clearing and worker pattern as the
        /// other refreshes.
        /// </summary>
        private void Refresh_Package_List()
        {
            if (Packages_ProgressBar.IsIndeterminate)
            {
                return;
            }
            Package_Search_Textbox.Text = "";
            Package_Display_Listbox.Items.Clear();

            Packages_ProgressBar.Visibility = Visibility.Visible;
            Packages_ProgressBar.IsIndeterminate = true;

            Notifications.NotificationWindow_Log_Add("Refreshing Packages List");

            var PackageRefresher = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            PackageRefresher.DoWork += PackageRefresher_DoWork;
            PackageRefresher.RunWorkerCompleted += PackageRefresher_RunWorkerCompleted;
            PackageRefresher.RunWorkerAsync();

        }

        /// <summary>
        /// Shows any query error, then lists every entry in PackagesList and reapplies the package
        /// filter.
        /// </summary>
        private void PackageRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Notifications.NLA("Refreshing the package list failed." + Environment.NewLine + e.Error.Message, Alert_Objects.CE_Alert_Level.General_Error);
            }
            Package_Display_Listbox.SelectedItems.Clear();

            foreach (List_Info LI in PackagesList)
            {
                var item = new ListBoxItem
                {
                    Content = LI.DisplayName,
                    Tag = LI
                };

                Package_Display_Listbox.Items.Add(item);

            }

            Packages_ProgressBar.Visibility = Visibility.Collapsed;
            Packages_ProgressBar.IsIndeterminate = false;

            Filter_Packages();
        }

        /// <summary>
        /// Worker-thread query for package programs; an unconnected session keeps the previous
        /// list.
        /// </summary>
        private void PackageRefresher_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
            {
                return;
            }

            PackagesList.Clear();

            // SMS_Program returns one row per program, so a package with two programs gives two
            // entries sharing the PackageID. The DECOM pattern works as in the application query,
            // but on PackageName.
            var Results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Program WHERE PackageName NOT LIKE '%_DECOM_%' ORDER BY PackageName") as WqlQueryResultsObject;

            foreach (WqlResultObject wri in Results)
            {
                // DisplayName reads "Package:Program - (Version)"; ProgramName is set only for
                // these entries and supplies -ProgramName in the package commands.
                List_Info LI = new List_Info
                {
                    Name = wri.PropertyList["PackageName"] ?? "",
                    DisplayName = $"{wri.PropertyList["PackageName"]}:{wri.PropertyList["ProgramName"]} - ({wri.PropertyList["PackageVersion"]})",
                    ItemID = wri.PropertyList["PackageID"] ?? "",
                    ProgramName = wri.PropertyList["ProgramName"] ?? "",
                    ToolTip = wri.PropertyList["Description"] ?? "",
                };

                PackagesList.Add(LI);
            }
        }

        #endregion Package

        #endregion Refresh List Item


        /// <summary>
        /// Empties the search boxes and all four lists, then restores the default schedule. The
        /// backing lists keep their data until the next refresh, but nothing is shown again until a
        /// refresh runs.
        /// </summary>
        private void Clear_Form_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            Reset_Deadlines();
        }

        /// <summary>
        /// Keeps the loaded lists and only drops selections, so a new set of deployments can be
        /// picked without querying again.
        /// </summary>
        private void Clear_Selected_Click(object sender, RoutedEventArgs e)
        {
            ClearSelected();
            Reset_Deadlines();
        }

        /// <summary>
        /// Items.Clear also drops the selections, so a script generated after this contains only
        /// the Write-Host line.
        /// </summary>
        private void ClearForm()
        {
            Application_Search_Textbox.Text = "";
            Computer_Collection_Search_Textbox.Text = "";
            Package_Search_Textbox.Text = "";
            User_Collection_Search_Textbox.Text = "";

            Application_Display_Listbox.Items.Clear();
            Package_Display_Listbox.Items.Clear();
            Computer_Collections_Display_Listbox.Items.Clear();
            User_Collections_Display_Listbox.Items.Clear();
        }

        private void ClearSelected()
        {
            Application_Display_Listbox.SelectedItems.Clear();
            Package_Display_Listbox.SelectedItems.Clear();
            Computer_Collections_Display_Listbox.SelectedItems.Clear();
            User_Collections_Display_Listbox.SelectedItems.Clear();
        }

        /// <summary>
        /// Default schedule is today at 6:00 PM for both availability and deadline. The date is
        /// written as the current culture's short date, which is how Generate_Script parses it.
        /// </summary>
        private void Reset_Deadlines()
        {
            AvailableDate.Text = DateTime.Today.ToShortDateString();
            AvailableTime.Text = "6:00 PM";
            DeadlineDate.Text = DateTime.Today.ToShortDateString();
            DeadlineTime.Text = "6:00 PM";
        }

        /// <summary>
        /// A value type: each ListBoxItem Tag holds a boxed copy, and Generate_Script unboxes a
        /// copy, so changes there never reach the stored lists. ItemID holds a CollectionID for
        /// collections, a CI_UniqueID for applications and a PackageID for packages.
        /// </summary>
        private struct List_Info
        {
            public string DisplayName { get; set; }
            public string Name { get; set; }
            public string ProgramName { get; set; }
            public string ItemID { get; set; }
            public string ToolTip { get; set; }
            public string Version { get; set; }
            public string Path { get; set; }
        }
    }
}
