/*
 * Manages user collections (CollectionType = 1) on a Configuration Manager site through the SMS
 * provider connection held in the statically imported MECMConnection. A BackgroundWorker loads the
 * collection list, and typed text filters it. The text in Search_Textbox names the target
 * collection for adding users, removing users and the final refresh. Adding uses one direct
 * membership rule per user, each queued on the thread pool, when the list is short; otherwise it
 * adds a single query rule. Progress is counted against the number of entered lines, and once it
 * reaches Maximum the ValueChanged handler requests a collection refresh and empties the user box.
 * Every log write touches the UI, so pool threads reach it through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using static BELBELIO.Modules.MECM_Tools.MECM_Tools_Class;
using SyneRio.Properties;
using System.ComponentModel;
using BELBELIO.RootObjects.Forms;

namespace SyneRio.Modules.MECM_Tools.Collections.User
{
    public partial class MECM_User_Collection_Module : Page
    {
        /// <summary>
        /// One row of the collection list; Search_Collection filters on Name and the list's
        /// selected item is cast back to this type.
        /// </summary>
        private struct Collection_Info
        {
            public string Name { get; set; }
            /// <summary>
            /// Kept as the provider's string value rather than parsed, since it is only displayed.
            /// </summary>
            public string MemberCount { get; set; }
            /// <summary>
            /// Holds every provider property of the collection, each on its own line starting with
            /// a newline.
            /// </summary>
            public string ToolTip { get; set; }
        }

        /// <summary>
        /// Carries everything one pool work item needs, so CollectionAddDirect never reads UI
        /// controls from its worker thread; it is boxed when queued and unboxed there.
        /// </summary>
        public struct User_Info
        {
            public string UserName;
            public WqlResultObject CollectionObject;
            /// <summary>
            /// Captured from the search box at queue time, so log lines keep the name even if the
            /// box changes while work is pending.
            /// </summary>
            public string CollectionName;
        }

        /// <summary>
        /// Swapped for a new list by each refresh instead of being filled in place;
        /// Search_Collection reads whatever instance is current.
        /// </summary>
        private List<Collection_Info> CollectionList = new List<Collection_Info>();
        public MECM_User_Collection_Module()
        {
            // The two ID boxes are filled from saved settings after the controls exist, restoring
            // the last limiting collection and folder.
            InitializeComponent();
            ParentFolderID_TextBlock.Text = Settings.Default.UserParentFolderID;
            LimitingCollectionID_TextBlock.Text = Settings.Default.UserLimitingCollectionID;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the reverse order would double the
        /// backslash added for each quote. Example: a\b'c becomes a\\b\'c.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Escapes quotes only, because user names reaching GetResourceId have had their
        /// backslashes doubled already by the callers.
        /// </summary>
        private static string EscapeWqlQuote(string value)
        {
            return (value ?? "").Replace("'", "\\'");
        }

        private void Refresh_Collection_List(object sender, RoutedEventArgs e)
        {
            // Clearing the filter first makes the completion handler show every collection after
            // the reload.
            Search_Textbox.Text = "";
            loga("Refreshing Collection List");
            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true };
            worker.DoWork += CollectionRefresher_DoWork;
            worker.RunWorkerCompleted += CollectionRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void CollectionRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // An error still falls through to Search_Collection, so the previous list stays on
                // screen.
                loga("Error refreshing collection list. " + e.Error.Message);
            }
            // Runs on the UI thread, where the worker was started, so it may set ItemsSource
            // directly.
            Search_Collection();
        }

        /// <summary>
        /// Runs on a worker thread. When not connected, the existing list is kept. The rows go into
        /// a new list that is swapped in whole when done, so a search or a second refresh meanwhile
        /// never sees it half filled.
        /// </summary>
        private void CollectionRefresher_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!isMECM_Connected()) return;
            List<Collection_Info> NewCollectionList = new List<Collection_Info>();
            if (MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_Collection WHERE CollectionType = 1") is WqlQueryResultsObject objQueryResults)
                foreach (WqlResultObject objResult in objQueryResults)
                {
                    string ToolTip = "";
                    // Concatenation places a newline before each Key: Value pair, so the tooltip
                    // starts with an empty line.
                    foreach (KeyValuePair<string, string> Str in objResult.PropertyList) ToolTip = ToolTip + Environment.NewLine + Str.Key + ": " + Str.Value;
                    Collection_Info info_collection = new Collection_Info()
                    {
                        Name = objResult.PropertyList["Name"]??"",
                        MemberCount = objResult.PropertyList["MemberCount"]??"",
                        ToolTip = ToolTip
                    };
                    NewCollectionList.Add(info_collection);
                }
            CollectionList = NewCollectionList;
        }

        /// <summary>
        /// Text block for Info_MouseUp that lists the ApplicationName of each application
        /// assignment targeting the named collection.
        /// </summary>
        private string ListDeployments(string CollectionName)
        {
            string Collection_Deployments = "Deployments: ******************************" + Environment.NewLine;
            // When the collection is not found, the ?. chain yields null and the query compares
            // TargetCollectionID with an empty string. No placeholder is present, so string.Format
            // returns the text unchanged.
            string strQuery =
                string.Format(
                    "SELECT * FROM SMS_ApplicationAssignment Where TargetCollectionID = '" +
                    GetCollectionByName(CollectionName)?.PropertyList["CollectionID"] + "'");
            if (MECMConnection.QueryProcessor.ExecuteQuery(
                strQuery) is WqlQueryResultsObject objQueryResults)
                foreach (WqlResultObject objResult in objQueryResults)
                    Collection_Deployments = Collection_Deployments + objResult.Properties["ApplicationName"].ObjectValue + Environment.NewLine;
            return Collection_Deployments;
        }

        /// <summary>
        /// Enter applies the filter. Escape only empties the box; the list keeps its current filter
        /// until the next search.
        /// </summary>
        private void Search_Keydown(object sender, KeyEventArgs e)
        {
            Search_Textbox.Tag = "";
            if (e.Key == Key.Enter)
            {
                Search_Collection();
            }

            if (e.Key == Key.Escape)
            {
                Search_Textbox.Text = "";
            }
        }

        private void Search_Collection()
        {
            Collection_List.ItemsSource =
                CollectionList.FindAll(Cinfo =>
                {
                    // Case-insensitive substring match through ToUpper. An empty search text
                    // matches every row, because Contains("") is true.
                    return Cinfo.Name.ToUpper().Contains(Search_Textbox.Text.ToUpper());
                });
        }

        private void Collection_List_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Copying the clicked name into the search box is what selects the target for Add,
            // Remove and the final refresh.
            if (Collection_List.SelectedItem != null) Search_Textbox.Text = ((Collection_Info)Collection_List.SelectedItem).Name;
        }

        /// <summary>
        /// Resolves or creates the target collection, then sends the entered lines either to
        /// per-user direct rules or to one query rule.
        /// </summary>
        private void AddUsers_Button_Click(object sender, RoutedEventArgs e)
        {
            OutPut_Log.Text = "";
            // Maximum is set later, after the lines are counted, so Value is reset here before any
            // worker can raise it.
            CollectionProgressBar.Minimum = 0;
            CollectionProgressBar.Value = 0;
            WqlResultObject resultCollection = GetCollectionByName(Search_Textbox.Text);
            WqlResultObject updateCollection;
            if (resultCollection != null)
            {
                loga("(" + Search_Textbox.Text + ") Collection Found");
                updateCollection = resultCollection;
            }
            else
            {
                // The creation branch is taken only while Left Shift is held during the click;
                // otherwise the handler logs a hint and stops.
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    loga("Collection not found. Creating (" + Search_Textbox.Text + ")");
                    // Any exception here ends the click without adding users. That includes the
                    // rethrow from MoveConsoleFolderItem and int.Parse on a non-numeric folder ID.
                    try
                    {
                        updateCollection = CreateCollection(Search_Textbox.Text);
                        if (ParentFolderID_TextBlock.Text != "")
                        {
                            loga("Moving collection into selected folder.");
                            // Passes 5001 as the object type and 0 as the source container, moving
                            // the new collection under the saved parent folder ID.
                            MoveConsoleFolderItem(
                                MECMConnection,
                                updateCollection["CollectionID"].StringValue, 5001, 0,
                                int.Parse(ParentFolderID_TextBlock.Text));
                        }
                    }
                    catch (Exception)
                    {
                        loga("Error creating (" + Search_Textbox.Text + ")");
                        return;
                    }
                }
                else
                {
                    loga("Collection not found. AutoGen is not enabled. (To enable AutoGen hold left shift while clicking Add Users.)");
                    return;
                }
            }

            // Non-empty lines only; this same count is the target that
            // CollectionProgressBar_ValueChanged waits for.
            CollectionProgressBar.Maximum = UserList_TextBox.Text
                .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Direct rules are used only for 50 lines or fewer with no SELECT anywhere in the
            // text. Example: 30 names go direct; 51 names, or any text containing select, go to
            // the query path.
            if (CollectionProgressBar.Maximum <= 50 && !UserList_TextBox.Text.ToUpper().Contains("SELECT"))
            {
                CollectionAddDirectPrep(UserList_TextBox.Text, updateCollection);
            }
            else
            {
                CollectionAddQueryPrep(UserList_TextBox.Text, updateCollection);
            }

            // An empty list leaves Maximum at 0, so the bar is reset to its idle state here.
            if (CollectionProgressBar.Maximum == 0)
                Clear_Progressbar();
        }

        /// <summary>
        /// Returns the first match, or null when disconnected or when nothing matches.
        /// </summary>
        private WqlResultObject GetCollectionByName(string CollectionName)
        {
            if (!isMECM_Connected()) return null;
            string strQuery = string.Format(
                "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 1", EscapeWql(CollectionName));
            WqlQueryResultsObject result_collection = MECMConnection.QueryProcessor.ExecuteQuery(strQuery)
                as WqlQueryResultsObject;
            if (result_collection == null) return null;
            WqlResultObject update_collection = null;
            // Only the first result is taken, and the loop stops there.
            foreach (WqlResultObject result in result_collection)
            {
                update_collection = result;
                break;
            }

            return update_collection;
        }

        /// <summary>
        /// Same lookup as GetCollectionByName but keyed on CollectionID; CreateCollection uses it
        /// to check the limiting collection.
        /// </summary>
        private WqlResultObject GetCollectionById(string CollectionId)
        {
            if (!isMECM_Connected()) return null;
            string strQuery = string.Format(
                "SELECT * FROM SMS_Collection Where CollectionID = '{0}' AND CollectionType = 1", EscapeWql(CollectionId));
            WqlQueryResultsObject result_collection = MECMConnection.QueryProcessor.ExecuteQuery(strQuery)
                as WqlQueryResultsObject;
            if (result_collection == null) return null;
            WqlResultObject update_collection = null;
            foreach (WqlResultObject result in result_collection)
            {
                update_collection = result;
                break;
            }

            return update_collection;
        }

        /// <summary>
        /// Queues one pool item per line and returns at once. Completion is seen only through
        /// pbUpdate calls from those items.
        /// </summary>
        public void CollectionAddDirectPrep(string UserList, WqlResultObject UpdateCollection)
        {
            loga("Adding Computers to Collection");
            foreach (string usr in UserList.Split(new[] { Environment.NewLine },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                string user = usr;
                User_Info info = new User_Info();
                if (user.IndexOf("\\\\") == -1) user = user.Replace("\\", "\\\\");
                info.UserName = user;
                info.CollectionObject = UpdateCollection;
                info.CollectionName = Search_Textbox.Text;
                // Items run in parallel on the thread pool, so their log lines can appear in any
                // order.
                ThreadPool.QueueUserWorkItem(new WaitCallback(CollectionAddDirect), info);
            }
        }

        /// <summary>
        /// Builds or takes a WQL query and adds it to the collection as one query membership rule,
        /// then empties the user box.
        /// </summary>
        public void CollectionAddQueryPrep(string UserList, WqlResultObject UpdateCollection)
        {
            string ruleName = "";
            string QueryStr = "";
            if (!UserList.ToUpper().Contains("SELECT"))
            {
                loga("Adding SQL Query Users to Collection ");
                // The rule name combines the hash of the current UTC time with the line count, for
                // example "-12345 - 120".
                ruleName =
                    DateTime.UtcNow.GetHashCode() + " - " + UserList
                        .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
                QueryStr = "SELECT * FROM SMS_R_User where SMS_R_User.UniqueUserName in (";

                foreach (string usr in UserList.Split(new[] { Environment.NewLine },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    // Advancing the bar per line makes it reach Maximum on the last line. The
                    // ValueChanged handler then resets the bar, requests a refresh and empties the
                    // box. The loop keeps going over the array it already split.
                    CollectionProgressBar.Value = CollectionProgressBar.Value + 1;
                    // Pumps pending window messages so the bar repaints during this synchronous
                    // loop on the UI thread.
                    System.Windows.Forms.Application.DoEvents();
                    QueryStr += "\"" + usr + "\"," +
                                Environment.NewLine;
                }

                // Drops the last comma and newline, which are three characters because
                // Environment.NewLine is two on Windows. Example: in ("A",<NL>"B",<NL> becomes in
                // ("A",<NL>"B" and then gets its closing parenthesis.
                QueryStr = QueryStr.Substring(0, QueryStr.Length - 3);
                QueryStr += ")";
                // Doubles every backslash in the finished query, so DOM\a in the list reaches WQL
                // as DOM\\a.
                QueryStr = QueryStr.Replace("\\", "\\\\");
            }
            else
            {
                // Text containing SELECT is used as the whole query expression. The bar is not
                // advanced here, so the refresh comes only from CollectionAddQuery.
                loga("Adding SQL Query Collection");
                ruleName = DateTime.UtcNow.GetHashCode() + " - Custom SQL String";
                QueryStr = UserList;
            }

            CollectionAddQuery(MECMConnection, UpdateCollection, QueryStr, ruleName);

            UserList_TextBox.Text = "";
        }

        /// <summary>
        /// Validates the query on the provider first and stops with a log line if it is rejected.
        /// Otherwise it adds a query rule and requests a refresh.
        /// </summary>
        public void CollectionAddQuery(WqlConnectionManager connection,
            WqlResultObject CollectionObject, string query, string ruleName)
        {
            try
            {
                Dictionary<String, Object> inParams = new Dictionary<string, object>();
                inParams["WQLQuery"] = query;
                if (!connection.ExecuteMethod("SMS_CollectionRuleQuery", "ValidateQuery", inParams)
                        .Properties["ReturnValue"].BooleanValue)
                {
                    loga("Invalid Query String.");
                    return;
                }

                IResultObject newQueryRule = connection.CreateInstance("SMS_CollectionRuleQuery");
                newQueryRule["QueryExpression"].StringValue = query;
                newQueryRule["RuleName"].StringValue = ruleName;

                Dictionary<String, Object> inParamsNewRule = new Dictionary<String, Object>();
                inParamsNewRule["collectionRule"] = newQueryRule;

                // A provider failure here, as an SmsException, skips the refresh and reaches the
                // outer catch.
                CollectionObject.ExecuteMethod("AddMembershipRule", inParamsNewRule);

                Dictionary<String, Object> inParamsUpdateRule = new Dictionary<String, Object>();
                inParamsUpdateRule["IncludeSubCollections"] = false;
                // The refresh has its own catch, so a failed refresh is logged without discarding
                // the rule already added.
                try
                {
                    loga("Execute Collection Refresh");
                    CollectionObject.ExecuteMethod("RequestRefresh", inParamsUpdateRule);
                }
                catch (Exception er)
                {
                    loga("Error refreshing collection. " + er.Message);
                }
            }
            catch (SmsException err)
            {
                loga("Failed to create collection. Error: " + err.Message);
            }
        }

        /// <summary>
        /// Runs on a pool thread. Every log write and progress step goes through Dispatcher.Invoke,
        /// because loga and pbUpdate touch WPF controls.
        /// </summary>
        private void CollectionAddDirect(object Info)
        {
            if (Info == null) return;
            User_Info info = (User_Info)Info;
            LogAcallback logA = new LogAcallback(loga);
            pbUpdatecallback pbUpdate = new pbUpdatecallback(this.pbUpdate);
            try
            {
                // Uses the shared MECMConnection from this worker thread; -1 means no SMS_R_User
                // matched.
                int resourceId = GetResourceId(info.UserName);
                if (resourceId == -1)
                {
                    Dispatcher.Invoke(logA, "No ResourceID found for (" + info.UserName + ")");
                    // A missing user still counts one step, so the bar can reach Maximum and
                    // trigger the final refresh.
                    Dispatcher.Invoke(pbUpdate, 1);
                    return;
                }

                IResultObject insertRule = MECMConnection.CreateInstance("SMS_CollectionRuleDirect");
                insertRule["ResourceClassName"].StringValue = "SMS_R_User";
                insertRule["ResourceID"].IntegerValue = resourceId;

                Dictionary<String, Object> inParams = new Dictionary<String, Object>();
                inParams["collectionRule"] = insertRule;
                info.CollectionObject.ExecuteMethod("AddMembershipRule", inParams);
                Dispatcher.Invoke(logA, $"({info.UserName}) was added to the collection ({info.CollectionName})");
            }
            catch (Exception er)
            {
                Dispatcher.Invoke(logA, $"Error adding User ({info.UserName}) to collection ({info.CollectionName}). {er.Message}");
            }

            // Reached after success and after a caught error, so each queued user adds exactly one
            // step except on the early null return.
            Dispatcher.Invoke(pbUpdate, 1);
        }

        /// <summary>
        /// Builds a user collection with RefreshType "1", limited to the saved limiting collection
        /// if it exists. Otherwise it falls back to SMS00002.
        /// </summary>
        private WqlResultObject CreateCollection(string Collection_Name)
        {
            WqlResultObject new_collection =
                (WqlResultObject)MECMConnection.CreateInstance(
                    "SMS_Collection");
            new_collection["Name"].StringValue = Collection_Name;
            new_collection["Comment"].StringValue = "";
            new_collection["OwnedByThisSite"].BooleanValue = true;
            new_collection["RefreshType"].StringValue = "1";
            if (LimitingCollectionID_TextBlock.Text != "")
            {
                // When the saved ID matches no user collection, the box is cleared. Its
                // TextChanged handler then saves the empty value to settings.
                if (GetCollectionById(LimitingCollectionID_TextBlock.Text) == null)
                {
                    LimitingCollectionID_TextBlock.Text = "";
                    loga("Limiting Collection was not found. Setting to Default.");
                }
            }

            if (LimitingCollectionID_TextBlock.Text != "")
            {
                new_collection["LimitToCollectionID"].StringValue = LimitingCollectionID_TextBlock.Text;
            }
            else new_collection["LimitToCollectionID"].StringValue = "SMS00002";

            new_collection["CollectionType"].IntegerValue = 1;
            // Get reloads the object after Put stores it, and the caller reads CollectionID from
            // the returned object next.
            new_collection.Put();
            new_collection.Get();
            loga("(" + Search_Textbox.Text + ") Collection Created");
            return new_collection;
        }

        /// <summary>
        /// Runs entirely on the UI thread. Each line's direct rule is deleted by ResourceID, then
        /// one refresh is requested at the end.
        /// </summary>
        private void RemoveUsers_Button_Click(object sender, RoutedEventArgs e)
        {
            OutPut_Log.Text = "";
            CollectionProgressBar.Minimum = 0;
            CollectionProgressBar.Value = 0;
            string strQuery =
                string.Format(
                    "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 1", EscapeWql(Search_Textbox.Text));
            WqlResultObject updateCollection = null;
            // Unlike GetCollectionByName, this loop keeps the last matching collection. If nothing
            // matches, the handler returns without logging.
            if (MECMConnection.QueryProcessor.ExecuteQuery(strQuery)
                is WqlQueryResultsObject wqlResults)
            {
                // Walk through the results.
                foreach (WqlResultObject queryObj in wqlResults)
                {
                    updateCollection = queryObj;
                }
            }

            if (updateCollection == null)
                return;

            loga("Removing User From Collection");
            CollectionProgressBar.Maximum = UserList_TextBox.Text
                .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
            foreach (string usr in UserList_TextBox.Text.Split(new[] { Environment.NewLine },
                         StringSplitOptions.RemoveEmptyEntries))
                try
                {
                    // As in the query path, the bar reaches Maximum on the last line, so the
                    // ValueChanged handler's refresh and box clearing run before that line's own
                    // removal.
                    CollectionProgressBar.Value = CollectionProgressBar.Value + 1;
                    System.Windows.Forms.Application.DoEvents();
                    //Get Resource Id, if it exists, remove it from collection. If not move to next user.
                    string user = usr;
                    // Same backslash doubling as CollectionAddDirectPrep, while the log lines keep
                    // the name as typed.
                    if (user.IndexOf("\\\\") == -1) user = user.Replace("\\", "\\\\");
                    int resourceId = GetResourceId(user);
                    if (resourceId == -1)
                    {
                        loga("No ResourceID found for (" + usr + ")");
                        continue;
                    }


                    // The rule to delete is rebuilt from class name and ResourceID, which is how
                    // it is matched against the collection's existing direct rule.
                    IResultObject insertRule = MECMConnection.CreateInstance("SMS_CollectionRuleDirect");
                    insertRule["ResourceClassName"].StringValue = "SMS_R_User";
                    insertRule["ResourceID"].IntegerValue = resourceId;

                    Dictionary<String, Object> inParams = new Dictionary<String, Object>();
                    inParams["collectionRule"] = insertRule;
                    updateCollection.ExecuteMethod("DeleteMemberShipRule", inParams);
                    loga($"({usr}) was removed from the collection ({Search_Textbox.Text})");
                }
                catch (Exception er)
                {
                    loga($"Error removing User ({usr}) from collection ({Search_Textbox.Text}). {er.Message}");
                }
            // This second refresh runs after all removals, including the one for the last line.
            try
            {
                Dictionary<String, Object> inParamsUpdateRule = new Dictionary<String, Object>();
                inParamsUpdateRule["IncludeSubCollections"] = false;
                updateCollection.ExecuteMethod("RequestRefresh", inParamsUpdateRule);
            }
            catch (Exception er)
            {
                loga("Error refreshing collection. " + er.Message);
            }
        }

        /// <summary>
        /// Keeps the ResourceID of the last result, returning -1 when the query yields none. The
        /// value is read as a string and converted, so a non-numeric value throws FormatException.
        /// </summary>
        public int GetResourceId(string UserName)
        {
            int result = -1;
            foreach (IResultObject instance in MECMConnection.QueryProcessor
                         .ExecuteQuery("Select ResourceID From SMS_R_User Where UniqueUserName ='" +
                                       EscapeWqlQuote(UserName) + "'"))
            {
                result = Convert.ToInt32(instance["ResourceID"].StringValue);
            }
            return result;
        }

        /// <summary>
        /// Deletes every SMS_R_User instance matching the name and returns -1 on every path that
        /// does not throw.
        /// </summary>
        public int DeleteResource(string UserName)
        {
            foreach (IResultObject instance in MECMConnection.QueryProcessor
                         .ExecuteQuery("Select ResourceID From SMS_R_User Where UniqueUserName ='" +
                                       EscapeWqlQuote(UserName) + "'"))
            {
                instance.Delete();
            }
            return -1;
        }

        public void MoveConsoleFolderItem(
            WqlConnectionManager connection,
            string itemObjectID,
            int objectType,
            int sourceContainerID,
            int destinationContainerID)
        {
            try
            {
                Dictionary<String, Object> inParams = new Dictionary<string, object>
                {
                    { "InstanceKeys", new string[] { itemObjectID } },
                    { "ContainerNodeID", sourceContainerID },
                    { "TargetContainerNodeID", destinationContainerID },
                    { "ObjectType", objectType }
                };

                // Moves the item with the given ID from the source container to the target
                // container for the given object type.
                connection.ExecuteMethod("SMS_ObjectContainerItem", "MoveMembers", inParams);
            }
            catch (SmsException err)
            {
                loga("Failed to move folder item. Error: " + err.Message);
                // Rethrows after logging, so the caller's catch also runs. Exceptions other than
                // SmsException pass through without this log line.
                throw;
            }
        }

        /// <summary>
        /// Must run on the UI thread. The log is capped at 5000 lines by removing whole first
        /// lines, oldest first, until the count fits.
        /// </summary>
        private void loga(string log)
        {
            OutPut_Log.Text += DateTime.Now + " " + log + Environment.NewLine;
            while (OutPut_Log.LineCount > 5000)
            {
                int lineLength = OutPut_Log.GetLineLength(0);
                OutPut_Log.Text = OutPut_Log.Text.Remove(0, lineLength);
            }
            OutPut_Log.ScrollToEnd();
        }

        delegate void LogAcallback(string text);

        delegate void pbUpdatecallback(int value);

        /// <summary>
        /// Adds to the current value. Each call raises ValueChanged, which completes the run once
        /// Value equals Maximum.
        /// </summary>
        private void pbUpdate(int value)
        {
            CollectionProgressBar.Value = CollectionProgressBar.Value + value;
        }

        private void CollectionProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ProgressText.Text = CollectionProgressBar.Value + ":" + CollectionProgressBar.Maximum;
            // The completion point for every run. Clear_Progressbar sets Value to 0, which raises
            // this handler again, but 0 no longer equals the old Maximum, so it stops there.
            if (CollectionProgressBar.Value == CollectionProgressBar.Maximum)
            {
                Clear_Progressbar();
                try
                {
                    loga("Execute Collection Refresh");
                    Dictionary<String, Object> inParamsUpdateRule = new Dictionary<String, Object>();
                    inParamsUpdateRule["IncludeSubCollections"] = false;
                    // Looks the collection up again by the current search text; if none matches,
                    // no refresh is requested and no error is logged.
                    GetCollectionByName(Search_Textbox.Text)?.ExecuteMethod("RequestRefresh", inParamsUpdateRule);
                    // Emptying the user box marks the batch as done.
                    UserList_TextBox.Text = "";
                }
                catch (Exception er)
                {
                    loga("Error refreshing collection. " + er.Message);
                }
            }
        }

        private void Collection_List_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Only Delete acts, only after a Yes answer, and only on the one selected row.
            if (e.Key == Key.Delete)
            {
                if (Collection_List.SelectedItem == null)
                {
                    return;
                }
                try
                {
                    if (MessageBox.Show("Are you sure you want to delete the selected collection(s)?", "Delete collection(s)", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        return;
                    string strQuery = string.Format(
                        "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 1", EscapeWql(((Collection_Info)Collection_List.SelectedItem).Name));
                    WqlResultObject collectionObject = default;
                    // The collection is found again by name, the last match is deleted, and the
                    // success line is logged even when no match was found.
                    if (MECMConnection.QueryProcessor.ExecuteQuery(strQuery)
                        is WqlQueryResultsObject wqlResults)
                    {
                        // Walk through the results.
                        foreach (WqlResultObject queryObj in wqlResults)
                        {
                            collectionObject = queryObj;
                        }

                        if (collectionObject != null)
                            collectionObject.Delete();
                    }

                    loga($"Removed Collection ({((Collection_Info)Collection_List.SelectedItem).Name}) This will take a moment to reflect in MECM. Please refresh to see the updates.");
                }
                catch (Exception er)
                {
                    loga($"Error Removing Collection ({((Collection_Info)Collection_List.SelectedItem).Name}): {er.Message}");
                }
            }
        }

        /// <summary>
        /// Deletes by object path built from the ID. The log text reads the list's selected item,
        /// so a row must be selected when this is called.
        /// </summary>
        public void DeleteCollection(WqlConnectionManager connection,
            string collectionIDToDelete)
        {
            loga($"Removing Collection ({((Collection_Info)Collection_List.SelectedItem).Name})");
            try
            {
                connection.GetInstance("SMS_Collection.CollectionID='" + collectionIDToDelete + "'").Delete();
                loga($"Removed Collection ({((Collection_Info)Collection_List.SelectedItem).Name})");
            }
            catch (SmsException err)
            {
                loga($"Error Removing Collection ({((Collection_Info)Collection_List.SelectedItem).Name}: {err.Message})");
            }
        }

        /// <summary>
        /// Only logs a notice when "SQL Query" is chosen; the add path is decided by
        /// AddUsers_Button_Click from line count and text.
        /// </summary>
        private void CollectionAddType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBoxItem)CollectionAddType.SelectedItem).Content == null)
            {
                return;
            }

            if (((ComboBoxItem)CollectionAddType.SelectedItem).Content.ToString() == "SQL Query")
            {
                loga("SQL Query objects cannot be removed with this program. Only Direct Add.");
            }
        }

        private void Search_Button_Click(object sender, RoutedEventArgs e)
        {
            Search_Collection();
        }

        /// <summary>
        /// Shows the image's tooltip text followed by the deployments of the collection whose name
        /// is in the image's Tag.
        /// </summary>
        private void Info_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var window = new Message_Window();
            window.Message_Text.Text = ((Image)sender).ToolTip.ToString();
            window.Message_Text.Text = window.Message_Text.Text + Environment.NewLine +
                                       ListDeployments($"{((Image)sender).Tag}");
            window.Show();
        }

        /// <summary>
        /// Clearing ItemsSource hides the list without touching CollectionList, so a search shows
        /// it again.
        /// </summary>
        private void Clear_Form(object sender, RoutedEventArgs e)
        {
            Collection_List.ItemsSource = null;
            Search_Textbox.Text = "";
            UserList_TextBox.Text = "";
            OutPut_Log.Text = "";
            Clear_Progressbar();
        }

        private void Clear_Progressbar()
        {
            CollectionProgressBar.Value = 0;
            CollectionProgressBar.Minimum = 0;
            // Resets the bar to 0 of 1, so a leftover Value cannot match Maximum until the next
            // run sets a real count.
            CollectionProgressBar.Maximum = 1;
            CollectionProgressBar.IsIndeterminate = false;
            ProgressText.Text = "";
        }

        private void CollectionOptions_Button_Click(object sender, RoutedEventArgs e)
        {
            if (CollectionOptionsGrid.Visibility == Visibility.Visible)
            {
                CollectionOptionsGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                CollectionOptionsGrid.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Saves on every text change, including clears made by CreateCollection.
        /// </summary>
        private void LimitingCollectionID_TextBlock_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.UserLimitingCollectionID = LimitingCollectionID_TextBlock.Text;
            Settings.Default.Save();
        }

        /// <summary>
        /// AddUsers_Button_Click parses this saved value with int.Parse when moving a new
        /// collection.
        /// </summary>
        private void ParentFolderID_TextBlock_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.UserParentFolderID = ParentFolderID_TextBlock.Text;
            Settings.Default.Save();
        }
    }
}
