/*
 * Manages Configuration Manager collections of CollectionType 2 from a WPF page: it lists and
 * filters them, creates one on demand, adds or removes computers by name, deletes collections and
 * shows deployment details. A BackgroundWorker fills CollectionList, and Search_Collection filters
 * it into the list view. The exact name in Search_Textbox picks the target collection for adds,
 * removes and the final refresh. Up to 50 plain names become direct rules queued on the thread
 * pool, and larger lists or SELECT text become one query rule. The progress bar counts finished
 * names, and when Value reaches Maximum, CollectionProgressBar_ValueChanged requests the
 * collection refresh.
 */
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using BELBELIO.RootObjects.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static BELBELIO.Modules.MECM_Tools.MECM_Tools_Class;


namespace SyneRio.Modules.MECM_Tools.Collections.Computer
{
    public partial class MECM_Computer_Collection_Module : Page
    {
        /// <summary>
        /// Bundles one computer name with its target collection object and display name, because
        /// ThreadPool.QueueUserWorkItem hands its callback a single object.
        /// </summary>
        public struct Computer_Info
        {
            public String ComputerName;
            public WqlResultObject CollectionObject;
            public String CollectionName;
        }
        /// <summary>
        /// One row of the collection list view; MemberCount stays a string, and ToolTip holds every
        /// WQL property of the row as "Key: Value" lines.
        /// </summary>
        private struct Collection_Info
        {
            public string Name { get; set; }
            public string MemberCount { get; set; }
            public String ToolTip { get; set; }
		}
		/// <summary>
		/// The full, unfiltered list; the refresh worker replaces it whole, and Search_Collection
		/// only filters it.
		/// </summary>
		List<Collection_Info> CollectionList = new List<Collection_Info>();

		/// <summary>
		/// Restores the parent folder and limiting collection IDs that the TextChanged handlers
		/// saved to user settings.
		/// </summary>
		public MECM_Computer_Collection_Module()
        {
            InitializeComponent();

            ParentFolderID_TextBlock.Text = Properties.Settings.Default.ComputerParentFolderID;
            LimitingCollectionID_TextBlock.Text = Properties.Settings.Default.ComputerLimitingCollectionID;
        }

		/// <summary>
		/// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
		/// not doubled again: O'Brien\x becomes O\'Brien\\x. Null becomes an empty string.
		/// </summary>
		private static String EscapeWql(String Value)
		{
			return (Value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
		}

        /// <summary>
        /// Clears the search first so that the completed handler shows the whole new list.
        /// </summary>
        private void Refresh_Collection_List(object sender, RoutedEventArgs e)
        {
			Search_Textbox.Text = "";
			loga("Refreshing Collection List");
			var worker = new BackgroundWorker
			{
				WorkerReportsProgress = true
			};
			worker.DoWork += CollectionRefresher_DoWork;
			worker.RunWorkerCompleted += CollectionRefresher_RunWorkerCompleted;
			worker.RunWorkerAsync();
		}
		/// <summary>
		/// Runs on the UI thread; an exception from DoWork arrives as e.Error, and the list is
		/// filtered again even then, so the previous list stays visible.
		/// </summary>
		private void CollectionRefresher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				loga("Error refreshing collection list. " + e.Error.Message);
			}
			Search_Collection();
		}
		private void CollectionRefresher_DoWork(object sender, DoWorkEventArgs e)
		{
			if (!isMECM_Connected())
			{
				return;
			}
			// Filled into a new list on the worker thread and swapped in whole when done, so a
			// search or a second refresh meanwhile never sees it half filled. The filtered view is
			// only rebuilt in RunWorkerCompleted, on the UI thread. When not connected, the
			// previous list is kept and searched again.
			List<Collection_Info> NewCollectionList = new List<Collection_Info>();
			var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection WHERE CollectionType = 2") as WqlQueryResultsObject;
			if (CollectionListResult != null)
			{
				foreach (WqlResultObject row in CollectionListResult)
				{
					String properties = "";
					// Each property is prefixed with a newline, so the tooltip text starts with an
					// empty line.
					for (int i = 0; i < row.PropertyList.Count; i++)
					{
						properties += Environment.NewLine + row.PropertyList.ElementAt(i).Key + ": " + row.PropertyList.ElementAt(i).Value;
					}
					// Name falls back to an empty string so that ToUpper in Search_Collection
					// cannot fail on a null name.
					Collection_Info Cinfo = new Collection_Info()
					{
						Name = row.PropertyList["Name"] ?? "",
						MemberCount = row.PropertyList["MemberCount"] ?? "",
						ToolTip = properties
					};
					NewCollectionList.Add(Cinfo);
				}
			}
			CollectionList = NewCollectionList;
			return;
		}
		/// <summary>
		/// Looks up the collection's ID by name, then lists the ApplicationName of each
		/// SMS_ApplicationAssignment that targets it; when no collection is found, the
		/// null-conditional leaves the ID in the query empty.
		/// </summary>
		private String ListDeployments(String CollectionName)
		{
			String DeploymentList = "Deployments: ******************************" + Environment.NewLine;
			String DeploymentQuery = String.Format("SELECT * FROM SMS_ApplicationAssignment Where TargetCollectionID = '" + GetCollectionByName(CollectionName)?.PropertyList["CollectionID"] + "'", CultureInfo.InvariantCulture);

			var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery(DeploymentQuery) as WqlQueryResultsObject;
			if (CollectionListResult != null)
			{
				foreach (WqlResultObject row in CollectionListResult)
				{
					DeploymentList = DeploymentList + row.Properties["ApplicationName"].ObjectValue + Environment.NewLine;
				}
			}
			return DeploymentList;
		}
		/// <summary>
		/// Enter filters the list; Escape only empties the box and does not filter again.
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
		/// <summary>
		/// Upper-casing both sides makes the match case-insensitive, and an empty search box
		/// matches every item because Contains("") is true.
		/// </summary>
		private void Search_Collection()
		{
			Collection_List.ItemsSource = CollectionList.FindAll(delegate (Collection_Info Cinfo)
			{
				return Cinfo.Name.ToUpper().Contains(Search_Textbox.Text.ToUpper());
			});
		}
		/// <summary>
		/// Copying the clicked name into the search box is what makes that collection the target of
		/// add, remove and refresh.
		/// </summary>
		private void Collection_List_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (Collection_List.SelectedItem != null)
			{
				Search_Textbox.Text = ((Collection_Info)Collection_List.SelectedItem).Name;
			}
		}
		/// <summary>
		/// The collection is resolved by the exact search box text; it is created only while left
		/// shift is held, and otherwise the click stops with a log line.
		/// </summary>
		private void AddComputers_Button_Click(object sender, RoutedEventArgs e)
		{
			OutPut_Log.Text = "";

			CollectionProgressBar.Minimum = 0;
			CollectionProgressBar.Value = 0;
			WqlResultObject UpdateCollection = GetCollectionByName(Search_Textbox.Text);
			if (UpdateCollection != null)
			{
				loga("(" + Search_Textbox.Text + ") Collection Found");
			}
			else if (Keyboard.IsKeyDown(Key.LeftShift))
			{
				loga("Collection not found. Creating (" + Search_Textbox.Text + ")");
				try
				{
					UpdateCollection = CreateCollection(Search_Textbox.Text);

					if (ParentFolderID_TextBlock.Text != "")
					{
						loga("Moving collection into selected folder.");
						// Int32.Parse throws on a non-numeric folder ID, and MoveConsoleFolderItem
						// rethrows SmsException; both land in the catch below and end the click.
						MoveConsoleFolderItem(MECMConnection, UpdateCollection["CollectionID"].StringValue, 5000, 0, Int32.Parse(ParentFolderID_TextBlock.Text));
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
				loga("Collection not found. AutoGen is not enabled. (To enable AutoGen hold left shift while clicking Add Computers.)");
				return;
			}
			// Maximum is the number of non-empty lines; for example, 30 names give 30 queued
			// direct adds, while 120 names or any text containing SELECT (any case) go to a single
			// query rule.
			CollectionProgressBar.Maximum = ComputerList_TextBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
			if (CollectionProgressBar.Maximum <= 50 && !ComputerList_TextBox.Text.ToUpper().Contains("SELECT"))
			{
				CollectionAddDirectPrep(ComputerList_TextBox.Text, UpdateCollection);
			}
			else
			{
				CollectionAddQueryPrep(ComputerList_TextBox.Text, UpdateCollection);
			}
			// Empty input leaves Maximum at 0; resetting the bar gives it Maximum 1 again.
			if (CollectionProgressBar.Maximum == 0)
			{
				Clear_Progressbar();
			}
		}
		/// <summary>
		/// Returns the first matching row, or null when isMECM_Connected is false, the query gives
		/// no results object or no row matches.
		/// </summary>
		private WqlResultObject GetCollectionByName(String CollectionName)
		{
			if (!isMECM_Connected()) { return null; }
			String CollectionQuery = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 2", EscapeWql(CollectionName));

			var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery(CollectionQuery) as WqlQueryResultsObject;
			if (CollectionListResult == null) { return null; }
			WqlResultObject Collection = null;
			foreach (WqlResultObject row in CollectionListResult)
			{
				Collection = row;
				break;
			}
			return Collection;
		}
		/// <summary>
		/// Same lookup by CollectionID; CreateCollection uses it to check the limiting collection.
		/// </summary>
		private WqlResultObject GetCollectionById(String CollectionId)
		{
			if (!isMECM_Connected()) { return null; }
			String CollectionQuery = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM SMS_Collection Where CollectionID = '{0}' AND CollectionType = 2", EscapeWql(CollectionId));

			var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery(CollectionQuery) as WqlQueryResultsObject;
			if (CollectionListResult == null) { return null; }
			WqlResultObject Collection = null;
			foreach (WqlResultObject row in CollectionListResult)
			{
				Collection = row;
				break;
			}
			return Collection;
		}
		/// <summary>
		/// Queues one work item per line with the name untrimmed. The search box text is read here
		/// on the UI thread, because the pool threads cannot touch controls.
		/// </summary>
		public void CollectionAddDirectPrep(String ComputerList, WqlResultObject UpdateCollection)
		{
			this.loga("Adding Computers to Collection");

			string[] ComputerArray = ComputerList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			foreach (String Non_Trimmed_ComputerName in ComputerArray)
			{
				Computer_Info ComputerInfo = new Computer_Info()
				{
					ComputerName = Non_Trimmed_ComputerName,
					CollectionObject = UpdateCollection,
					CollectionName = Search_Textbox.Text,
				};
				ThreadPool.QueueUserWorkItem(new WaitCallback(CollectionAddDirect), ComputerInfo);
			}
		}
		/// <summary>
		/// Runs on the UI thread. A name list becomes one WQL "in" clause, and text containing
		/// SELECT is used as the query as it is. The computer list box is emptied afterwards
		/// whether or not the rule was added.
		/// </summary>
		public void CollectionAddQueryPrep(String ComputerList, WqlResultObject UpdateCollection)
		{
			String QueryName = "";
			String Query = "";
			if (!ComputerList.ToUpper().Contains("SELECT"))
			{
				// Build Query
				this.loga("Adding SQL Query Computers to Collection ");
				// The rule name is the hash of the current UTC time plus the line count, e.g.
				// "123456 - 120".
				QueryName = DateTime.UtcNow.GetHashCode() + " - " + ComputerList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
				Query = "select *  from  SMS_R_System where SMS_R_System.Name in (";
				string[] ComputerArray = ComputerList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
				foreach (String Non_Trimmed_ComputerName in ComputerArray)
				{
					CollectionProgressBar.Value = CollectionProgressBar.Value + 1;
					// Lets the window repaint the progress bar between names, since this loop
					// blocks the UI thread.
					System.Windows.Forms.Application.DoEvents();
					Query += "\"" + Non_Trimmed_ComputerName + "\"," + Environment.NewLine;
				}
				// Clean Up Query
				Query = Query.Substring(0, Query.Length - 3);
				Query += ")";
			}
			else
			{
				this.loga("Adding SQL Query Collection");
				QueryName = DateTime.UtcNow.GetHashCode() + " - Custom SQL String";
				Query = ComputerList;
			}
			// Add to Collection
			CollectionAddQuery(MECMConnection, UpdateCollection, Query, QueryName);

			//Update TextBox
			ComputerList_TextBox.Text = "";
		}
		/// <summary>
		/// Validates the WQL with the static SMS_CollectionRuleQuery.ValidateQuery method, adds a
		/// query rule with that expression to the collection, then requests a refresh without
		/// subcollections. Only SmsException is caught by the outer handler.
		/// </summary>
		public void CollectionAddQuery(WqlConnectionManager connection, WqlResultObject CollectionObject, String query, String ruleName)
		{
			try
			{
				Dictionary<string, object> inParams = new Dictionary<string, object>
				{
					{ "WQLQuery", query }
				};

				// Check Query First
				IResultObject wqlResultObject = connection.ExecuteMethod("SMS_CollectionRuleQuery", "ValidateQuery", inParams);

				// A false ReturnValue stops here, so no rule is created for a query that the
				// provider rejects.
				if (wqlResultObject.Properties["ReturnValue"].BooleanValue == false)
				{
					this.loga("Invalid Query String.");
					return;
				}

				// Create the query rule object, configure its properties, then create a dictionary of parameters and execute the method
				IResultObject collectionQueryRule = connection.CreateInstance("SMS_CollectionRuleQuery");
				collectionQueryRule["QueryExpression"].StringValue = query;
				collectionQueryRule["RuleName"].StringValue = ruleName;

				Dictionary<string, object> Collectioninparams = new Dictionary<string, object>
				{
					{ "collectionRule", collectionQueryRule }
				};

				CollectionObject.ExecuteMethod("AddMembershipRule", Collectioninparams);

				Dictionary<string, object> inParams2 = new Dictionary<string, object>
				{
					{ "IncludeSubCollections" , false }
				};
				// The refresh has its own catch, so a failed refresh is logged without reporting
				// the rule as failed.
				try
				{
					this.loga("Execute Collection Refresh");
					CollectionObject.ExecuteMethod("RequestRefresh", inParams2);
				}
				catch (Exception ex)
				{
					loga("Error refreshing collection. " + ex.Message);
				}
			}
			catch (SmsException e)
			{
				this.loga("Failed to create collection. Error: " + e.Message);
			}
		}
		/// <summary>
		/// Runs on a thread-pool thread, so every log line and progress step goes through
		/// Dispatcher.Invoke. Every path past the null check adds exactly 1 to the bar: the
		/// not-found path returns after its own step and the others reach the final one. The bar
		/// therefore reaches Maximum only after all queued names finish.
		/// </summary>
		private void CollectionAddDirect(Object Info)
		{
			if (Info == null)
			{
				return;
			}
			Computer_Info ComputerInfo = (Computer_Info)Info;
			LogAcallback LogAC = new LogAcallback(this.loga);
			pbUpdatecallback PBUc = new pbUpdatecallback(this.pbUpdate);

			try
			{
				int ResourceId = GetResourceId(ComputerInfo.ComputerName);
				// GetResourceId returns -1 when no SMS_R_System row has this name.
				if (ResourceId == -1)
				{
					this.Dispatcher.Invoke(LogAC, "No ResourceID found for (" + ComputerInfo.ComputerName + ")");
					this.Dispatcher.Invoke(PBUc, 1);
					return;
				}
				IResultObject CollectionRule = MECMConnection.CreateInstance("SMS_CollectionRuleDirect");

				// Setting the properties
				CollectionRule["ResourceClassName"].StringValue = "SMS_R_System";
				CollectionRule["ResourceID"].IntegerValue = ResourceId;

				// Adding the rule - using the WqlResultObject
				Dictionary<string, object> inParams = new Dictionary<string, object>
				{
					{ "collectionRule", CollectionRule }
				};

				ComputerInfo.CollectionObject.ExecuteMethod("AddMembershipRule", inParams);
				this.Dispatcher.Invoke(LogAC, "(" + ComputerInfo.ComputerName + ") was added to the collection (" + ComputerInfo.CollectionName + ")");
			}
			catch (Exception e)
			{
				this.Dispatcher.Invoke(LogAC, "Error adding computer (" + ComputerInfo.ComputerName + ") to collection (" + ComputerInfo.CollectionName + "). " + e.Message);
			}
			this.Dispatcher.Invoke(PBUc, 1);
		}
		/// <summary>
		/// Put saves the new instance and Get reloads it, so that the CollectionID assigned on the
		/// server is readable for the folder move. An unknown limiting ID is cleared, and the
		/// collection falls back to SMS00001.
		/// </summary>
		private WqlResultObject CreateCollection(String Collection_Name)
		{
			WqlResultObject Collection = (WqlResultObject)MECMConnection.CreateInstance("SMS_Collection");
			Collection["Name"].StringValue = Collection_Name;
			Collection["Comment"].StringValue = "";

			Collection["OwnedByThisSite"].BooleanValue = true;

			// Refresh Type
			// Manual = 1
			// Periodic = 2
			// Continuous = 4
			Collection["RefreshType"].StringValue = "1";

			if (LimitingCollectionID_TextBlock.Text != "")
			{
				if (GetCollectionById(LimitingCollectionID_TextBlock.Text) == null)
				{
					// Check against item and reset to null
					LimitingCollectionID_TextBlock.Text = "";
					this.loga("Limiting Collection was not found. Setting to Default.");
				}
			}
			if (LimitingCollectionID_TextBlock.Text != "")
			{
				Collection["LimitToCollectionID"].StringValue = LimitingCollectionID_TextBlock.Text;
			}
			else
			{
				Collection["LimitToCollectionID"].StringValue = "SMS00001";
			}
			Collection["CollectionType"].IntegerValue = 2;
			Collection.Put();
			Collection.Get();
			this.loga("(" + Search_Textbox.Text + ") Collection Created");
			return Collection;
		}
		/// <summary>
		/// Runs synchronously on the UI thread, with DoEvents per name to keep the bar painting. It
		/// deletes the same direct rule shape that CollectionAddDirect adds. A failure for one name
		/// is logged and the loop goes on, and the collection is refreshed once at the end.
		/// </summary>
		private void RemoveComputers_Button_Click(object sender, RoutedEventArgs e)
		{
			OutPut_Log.Text = "";

			CollectionProgressBar.Minimum = 0;
			CollectionProgressBar.Value = 0;

			String CollectionQuery = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 2", EscapeWql(Search_Textbox.Text));
			WqlResultObject UpdateCollection = null;

			var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery(CollectionQuery) as WqlQueryResultsObject;
			if (CollectionListResult != null)
			{
				// The loop does not break, so the last matching row becomes the target.
				foreach (WqlResultObject row in CollectionListResult)
				{
					UpdateCollection = row;
				}
			}
			if (UpdateCollection == null)
			{
				return;
			}

			this.loga("Removing Computers From Collection");

			CollectionProgressBar.Maximum = ComputerList_TextBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length;
			string[] ComputerArray = ComputerList_TextBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			foreach (String Non_Trimmed_ComputerName in ComputerArray)
			{
				try
				{
					// Value is raised before the lookup, so the last name brings Value to Maximum
					// and ValueChanged also requests a refresh and empties the computer list;
					// ComputerArray was split beforehand, so the loop is unaffected.
					CollectionProgressBar.Value = CollectionProgressBar.Value + 1;
					System.Windows.Forms.Application.DoEvents();
					int ResourceId = GetResourceId(Non_Trimmed_ComputerName);
					if (ResourceId == -1)
					{
						this.loga("No ResourceID found for (" + Non_Trimmed_ComputerName + ")");
						continue;
					}
					IResultObject CollectionRule = MECMConnection.CreateInstance("SMS_CollectionRuleDirect");

					// Setting the properties
					CollectionRule["ResourceClassName"].StringValue = "SMS_R_System";
					CollectionRule["ResourceID"].IntegerValue = ResourceId;

					// Adding the rule - using the WqlResultObject
					Dictionary<string, object> inParams = new Dictionary<string, object>
					{
						{ "collectionRule", CollectionRule }
					};

					UpdateCollection.ExecuteMethod("DeleteMemberShipRule", inParams);
					this.loga($"({Non_Trimmed_ComputerName}) was removed from the collection ({Search_Textbox.Text})");
				}
				catch (Exception ex)
				{
					this.loga($"Error removing computer ({Non_Trimmed_ComputerName}) from collection ({Search_Textbox.Text}). {ex.Message}");
				}
			}
			try
			{
				Dictionary<string, object> inParams = new Dictionary<string, object>
				{
					{ "IncludeSubCollections" , false }
				};
				UpdateCollection.ExecuteMethod("RequestRefresh", inParams);
			}
			catch (Exception ex)
			{
				loga("Error refreshing collection. " + ex.Message);
			}
		}
		/// <summary>
		/// The last matching row wins when names repeat, and -1 means no match.
		/// </summary>
		public int GetResourceId(String ComputerName)
		{
			int ResourceId = -1;
			foreach (IResultObject ComputerResult in MECMConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(ComputerName) + "'"))
			{
				ResourceId = Convert.ToInt32(ComputerResult["ResourceID"].StringValue);
			}
			return ResourceId;
		}
		/// <summary>
		/// Deletes every SMS_R_System row with this name and always returns -1.
		/// </summary>
		public int DeleteResource(String ComputerName)
		{
			foreach (IResultObject ComputerResult in MECMConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(ComputerName) + "'"))
			{
				ComputerResult.Delete();
			}
			return -1;
		}
		/// <summary>
		/// Calls SMS_ObjectContainerItem.MoveMembers with a one-element key array. SmsException is
		/// logged and rethrown so that the caller also stops.
		/// </summary>
		public void MoveConsoleFolderItem(WqlConnectionManager connection, string itemObjectID, int objectType, int sourceContainerID, int destinationContainerID)
		{
			try
			{
				Dictionary<string, object> inParams = new Dictionary<string, object>();

				string[] InstanceKeys = new string[1];
				InstanceKeys[0] = itemObjectID;

				inParams.Add("InstanceKeys", InstanceKeys);
				inParams.Add("ContainerNodeID", sourceContainerID);
				inParams.Add("TargetContainerNodeID", destinationContainerID);
				inParams.Add("ObjectType", objectType);

				connection.ExecuteMethod("SMS_ObjectContainerItem", "MoveMembers", inParams);
			}
			catch (SmsException e)
			{
				loga("Failed to move folder item. Error: " + e.Message);
				throw;
			}
		}

		/// <summary>
		/// Delegate types that let pool threads hand loga and pbUpdate to Dispatcher.Invoke.
		/// </summary>
		private delegate void LogAcallback(string text);
		private void loga(string log)
		{
			OutPut_Log.Text = OutPut_Log.Text + DateTime.Now + " " + log + Environment.NewLine;

			while (this.OutPut_Log.LineCount > 5000)
			{
				this.OutPut_Log.Text = this.OutPut_Log.Text.Remove(0, this.OutPut_Log.GetLineLength(0));
			}
			this.OutPut_Log.ScrollToEnd();
		}
		private delegate void pbUpdatecallback(int value);
		private void pbUpdate(int value)
		{
			this.CollectionProgressBar.Value = this.CollectionProgressBar.Value + value;
		}
		/// <summary>
		/// Shows "value:max". At completion the bar is reset first; the reset sets Value to 0,
		/// which enters this handler again with 0 against 1, so it does not repeat. Then the
		/// collection named in the search box is refreshed and the computer list emptied.
		/// </summary>
		private void CollectionProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			ProgressText.Text = CollectionProgressBar.Value + ":" + CollectionProgressBar.Maximum;
			if (CollectionProgressBar.Value == CollectionProgressBar.Maximum)
			{
				this.Clear_Progressbar();
				try
				{
					this.loga("Execute Collection Refresh");
					Dictionary<string, object> inParams = new Dictionary<string, object>
				{
					{ "IncludeSubCollections" , false }
				};
					WqlResultObject collection = GetCollectionByName(Search_Textbox.Text);
					collection?.ExecuteMethod("RequestRefresh", inParams);
					ComputerList_TextBox.Text = "";
				}
				catch (Exception ex)
				{
					loga("Error refreshing collection. " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Delete asks for confirmation, then deletes the last collection matching the selected
		/// name; the view is not rebuilt, so the log asks for a refresh.
		/// </summary>
		private void Collection_List_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				if (Collection_List.SelectedItem == null)
				{
					return;
				}
				try
				{
					MessageBoxResult Result = MessageBox.Show(
						"Are you sure you want to delete the selected collection?",
						"Delete collection?",
						MessageBoxButton.YesNo);
					if (Result == MessageBoxResult.No)
					{
						return;
					}

					String CollectionQuery = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM SMS_Collection Where Name = '{0}' AND CollectionType = 2", EscapeWql(((Collection_Info)Collection_List.SelectedItem).Name));
					WqlResultObject UpdateCollection = null;

					var CollectionListResult = MECMConnection.QueryProcessor.ExecuteQuery(CollectionQuery) as WqlQueryResultsObject;
					if (CollectionListResult != null)
					{
						foreach (WqlResultObject row in CollectionListResult)
						{
							UpdateCollection = row;
						}
						if (UpdateCollection != null)
						{
							UpdateCollection.Delete();
						}
						loga("Removed Collection (" + ((Collection_Info)Collection_List.SelectedItem).Name + ") This will take a moment to reflect in MECM. Please refresh to see the updates.");
					}
				}
				catch (Exception)
				{
					loga("Error Removing Collection (" + ((Collection_Info)Collection_List.SelectedItem).Name + ")");
				}
			}
		}
		/// <summary>
		/// Deletes by key path; the log lines cast SelectedItem to Collection_Info, so a collection
		/// row must be selected or the cast throws.
		/// </summary>
		public void DeleteCollection(WqlConnectionManager connection, string collectionIDToDelete)
		{
			loga($"Removing Collection ({((Collection_Info)Collection_List.SelectedItem).Name})");

			try
			{
				connection.GetInstance("SMS_Collection.CollectionID='" + EscapeWql(collectionIDToDelete) + "'").Delete();
				loga($"Removed Collection ({((Collection_Info)Collection_List.SelectedItem).Name})");
			}
			catch (SmsException e)
			{
				loga($"Error Removing Collection ({((Collection_Info)Collection_List.SelectedItem).Name}: {e.Message})");
			}
		}
		private void CollectionAddType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Checks Content for null so that ToString below cannot fail; choosing "SQL Query"
			// only logs a notice.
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
		/// The clicked Image's ToolTip is the shown text, and its Tag is used as the collection
		/// name for the deployment lookup.
		/// </summary>
		private void Info_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Message_Window Message_Window = new Message_Window();
			Message_Window.Message_Text.Text = ((Image)sender).ToolTip.ToString();
			Message_Window.Message_Text.Text = Message_Window.Message_Text.Text + Environment.NewLine + ListDeployments($"{((Image)sender).Tag}");
			Message_Window.Show();
		}
		/// <summary>
		/// Only detaches the view; CollectionList is kept, so the next search shows it again.
		/// </summary>
		private void Clear_Form(object sender, RoutedEventArgs e)
		{
			Collection_List.ItemsSource = null;
			Search_Textbox.Text = "";
			ComputerList_TextBox.Text = "";
			OutPut_Log.Text = "";
			Clear_Progressbar();
		}
		/// <summary>
		/// Maximum becomes 1 rather than 0, so the reset Value of 0 differs from Maximum and
		/// ValueChanged does not treat the bar as finished.
		/// </summary>
		private void Clear_Progressbar()
		{
			CollectionProgressBar.Value = 0;
			CollectionProgressBar.Minimum = 0;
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
		/// Each edit is saved at once and read back by the constructor.
		/// </summary>
		private void LimitingCollectionID_TextBlock_TextChanged(object sender, TextChangedEventArgs e)
		{
			Properties.Settings.Default.ComputerLimitingCollectionID = LimitingCollectionID_TextBlock.Text;
			Properties.Settings.Default.Save();
		}
		private void ParentFolderID_TextBlock_TextChanged(object sender, TextChangedEventArgs e)
		{
			Properties.Settings.Default.ComputerParentFolderID = ParentFolderID_TextBlock.Text;
			Properties.Settings.Default.Save();
		}
	}
}
