/*
 * Lets a user keep a list of SQL Server databases, choose for each one which tables and columns
 * are synced and under which remote names, store that choice as XML, and sync each server against
 * the main database. The tables and columns grids show one shared list from Tables.GetTables, and
 * LoadCheckedTables paints the focused server's setup onto it. The two CellValueChanged handlers
 * copy edits to checks and remote names back into that server's own Table and Column objects. The
 * setup is stored only when Save runs. Sync starts one background thread per server, and those
 * threads reach the UI through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Sync.Library;

namespace EasySync
{
    /// <summary>
    /// The main window. Its work is driven by form events, starting with Form1_Load, which the
    /// designer code hooks to Load.
    /// </summary>
    public class SyncForm : Form
    {
        /// <summary>
        /// Reassigned for each server a Sync click starts, so the update methods write to the
        /// window opened last, whichever thread calls them.
        /// </summary>
        private ProgressForm progressForm;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnSync;
        private GridControl gridTables;
        private GridView viewTables;
        private GridControl gridColumns;
        private GridView viewColumns;
        private System.Windows.Forms.Button btnSave;
        private GridControl gridServers;
        private GridView viewServers;
        private System.Windows.Forms.Button btnAddServer;
        private System.Windows.Forms.Button btnDeleteServer;

        /// <summary>
        /// The configured servers, held in memory and bound to gridServers. Adding a server,
        /// deleting one or changing a tick changes only this list until Save writes it out.
        /// </summary>
        BindingList<Server> Servers = new BindingList<Server>();
        String xmlSyncLayout = "";

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Used with Invoke so that events raised on the sync threads run UpdateProgress and
        /// UpdateProgressText on the UI thread, which owns progressForm.
        /// </summary>
        private delegate void UpdateProgressDelegate(int percent);
        private delegate void UpdateProgressTextDelegate(string status);

        public SyncForm()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                // Servers is filled before it becomes the grid's data source. If parsing the
                // stored XML fails, the catch below is reached and the grids get no columns or
                // bindings.
                LoadServers();

                //Servers Grid Init
                GridColumn colServerName = new GridColumn();
                colServerName.Visible = true;
                // VisibleIndex orders the columns from left to right. FieldName must match a
                // property name of the row objects for a cell to show its value.
                colServerName.VisibleIndex = 0;
                colServerName.Width = 40;
                colServerName.FieldName = "Description";
                colServerName.Name = "colServerName";
                viewServers.Columns.Add(colServerName);

                gridServers.DataSource = Servers;

                //Tables
                GridColumn colSelected = new GridColumn();
                colSelected.Visible = true;
                colSelected.VisibleIndex = 0;
                colSelected.Width = 40;
                // The columns grid below reuses the same three field names, since its Column rows
                // expose Selected, Name and RemoteName just as Table rows do.
                colSelected.FieldName = "Selected";
                colSelected.Name = "colSelected";
                viewTables.Columns.Add(colSelected);

                GridColumn colName = new GridColumn();
                colName.Visible = true;
                colName.VisibleIndex = 1;
                colName.Width = 120;
                colName.FieldName = "Name";
                colName.Name = "colName";
                viewTables.Columns.Add(colName);

                GridColumn colRemoteName = new GridColumn();
                colRemoteName.Visible = true;
                colRemoteName.VisibleIndex = 2;
                colRemoteName.Width = 120;
                colRemoteName.FieldName = "RemoteName";
                colRemoteName.Name = "colRemoteName";
                viewTables.Columns.Add(colRemoteName);

                // The one shared list that every server's setup is painted onto. It is filled once
                // here and is not replaced later in this form.
                gridTables.DataSource = Sync.Library.Tables.GetTables();

                //Columns
                colSelected = new GridColumn();
                colSelected.Visible = true;
                colSelected.VisibleIndex = 0;
                colSelected.Width = 40;
                colSelected.FieldName = "Selected";
                colSelected.Name = "colSelected";
                viewColumns.Columns.Add(colSelected);

                colName = new GridColumn();
                colName.Visible = true;
                colName.VisibleIndex = 1;
                colName.Width = 120;
                colName.FieldName = "Name";
                colName.Name = "colName";
                viewColumns.Columns.Add(colName);

                colRemoteName = new GridColumn();
                colRemoteName.Visible = true;
                colRemoteName.VisibleIndex = 2;
                colRemoteName.Width = 120;
                colRemoteName.FieldName = "RemoteName";
                colRemoteName.Name = "colRemoteName";
                viewColumns.Columns.Add(colRemoteName);

                // Binds gridColumns to the Columns property of whichever table is current in the
                // tables list, so the column grid follows the focused table with no extra code.
                gridColumns.DataBindings.Add("DataSource", gridTables.DataSource, "Columns");


                // Hooked only after Servers is the grid's data source, because the binding context
                // entry is looked up by that object.
                gridServers.BindingContext[gridServers.DataSource].CurrentChanged += new System.EventHandler(Form1_CurrentChanged);
                viewTables.CellValueChanged += new CellValueChangedEventHandler(viewTables_CellValueChanged);
                viewColumns.CellValueChanged += new CellValueChangedEventHandler(viewColumns_CellValueChanged);

                // The first server's setup is applied here directly, so the grids show it at
                // start. Later changes of focus go through Form1_CurrentChanged.
                if (Servers.Count > 0)
                    LoadCheckedTables(Servers[0].Tables);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void LoadServers()
        {
            //Loads Servers from the stored sync info
            var syncInfo = Sync.Library.SyncInfo.GetSyncInfo();
            // An ID of 0 is the same case in which btnSave_Click creates a new record, so the
            // server list stays empty here.
            if (syncInfo.ID == 0) return;
            String serverXml = syncInfo.Xml;
            var doc = XDocument.Parse(serverXml);
            // Expects the shape btnSave_Click writes: Servers, then Server with seven attributes,
            // then a Tables child holding Table and Column elements. A missing attribute or Tables
            // element yields null, and the .Value or .Element call that follows throws.
            var serversInXML = from i in doc.Element("Servers").Descendants("Server") select i;

            foreach (var serverInXML in serversInXML)
            {
                Server serverToAdd = new Server();
                serverToAdd.Description = serverInXML.Attribute("Description").Value;
                serverToAdd.IP = serverInXML.Attribute("IP").Value;
                serverToAdd.Port = serverInXML.Attribute("Port").Value;
                serverToAdd.InstanceName = serverInXML.Attribute("InstanceName").Value;
                serverToAdd.UserID = serverInXML.Attribute("UserID").Value;
                serverToAdd.Password = serverInXML.Attribute("Password").Value;
                serverToAdd.DBName = serverInXML.Attribute("DBName").Value;
                var tablesInXML = from i in serverInXML.Element("Tables").Descendants("Table") select i;
                foreach (var tableInXML in tablesInXML)
                {
                    Table tableToAdd = new Table("");
                    tableToAdd.Name = tableInXML.Attribute("Name").Value;
                    tableToAdd.RemoteName = tableInXML.Attribute("RemoteName").Value;
                    var columnsInXML = from i in tableInXML.Descendants("Column") select i;
                    foreach (var columnInXML in columnsInXML)
                    {
                        Column columnToAdd = new Column("","");
                        columnToAdd.Name = columnInXML.Attribute("Name").Value;
                        columnToAdd.RemoteName = columnInXML.Attribute("RemoteName").Value;
                        // A stored column is a chosen one, and Save writes only those.
                        columnToAdd.Selected = true;
                        tableToAdd.Columns.Add(columnToAdd);
                    }

                    serverToAdd.Tables.Add(tableToAdd);
                }

                Servers.Add(serverToAdd);
            }
        }

        void viewColumns_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Maps a tick or rename in the columns grid onto the focused server's stored column,
            // matching the table and the column by Name. Example: ticking Price under Orders adds
            // a Price column only if Orders is configured and holds no Price yet, so a repeated
            // tick adds no duplicate.
            if (e.Column.FieldName == "Selected")
            {
                Server selectedServer = (Server)viewServers.GetRow(viewServers.FocusedRowHandle);
                Column selectedColumn = (Column)viewColumns.GetRow(e.RowHandle);
                Table selectedViewTable = (Table)viewTables.GetRow(viewTables.FocusedRowHandle);
                if ((Boolean)e.Value)
                {
                    // A column can only be stored once its table is configured for the focused
                    // server. tableToEdit is null otherwise, and the tick is not stored.
                    Table tableToEdit = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name).FirstOrDefault();
                    if (tableToEdit == null) return;

                    Column columnToEdit = tableToEdit.Columns.Where(i => i.Name == selectedColumn.Name).FirstOrDefault();
                    if (columnToEdit == null)
                    {
                        // A new Column is stored, not the grid's row object. LoadCheckedTables
                        // resets the shared rows when another server gains focus, and would
                        // otherwise change this server's setup too.
                        Column columnToAdd = new Column(selectedColumn.Name, "");
                        columnToAdd.Name = selectedColumn.Name;
                        columnToAdd.RemoteName = selectedColumn.RemoteName;
                        columnToAdd.Selected = true;
                        tableToEdit.Columns.Add(columnToAdd);
                    }
                }
                else
                {
                    Table tableToEdit = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name).FirstOrDefault();
                    if (tableToEdit == null) return;
                    Column columnToEdit = tableToEdit.Columns.Where(i => i.Name == selectedColumn.Name).FirstOrDefault();
                    if (columnToEdit != null)
                    {
                        // Unticking drops the stored column, so Save leaves it out. The shared row
                        // keeps its unticked state only until the next LoadCheckedTables.
                        tableToEdit.Columns.Remove(columnToEdit);
                    }
                }
            }
            else if (e.Column.FieldName == "RemoteName")
            {
                Server selectedServer = (Server)viewServers.GetRow(viewServers.FocusedRowHandle);
                Column selectedColumn = (Column)viewColumns.GetRow(e.RowHandle);
                Table selectedViewTable = (Table)viewTables.GetRow(viewTables.FocusedRowHandle);
                // The remote name is copied only when the column is configured, so renaming an
                // unchecked column, or a column of an unchecked table, is not stored.
                Table tableToEdit = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name)
                    .FirstOrDefault();
                if (tableToEdit == null) return;
                Column columnToEdit = tableToEdit.Columns
                    .Where(i => i.Name == selectedColumn.Name)
                    .FirstOrDefault();
                if (columnToEdit != null)
                {
                    columnToEdit.RemoteName = selectedColumn.RemoteName;
                }
            }
        }

        void viewTables_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "Selected")
            {
                Table selectedViewTable = (Table)viewTables.GetRow(e.RowHandle);
                Server selectedServer = (Server)viewServers.GetRow(viewServers.FocusedRowHandle);
                if ((Boolean)e.Value)
                {
                    // A table that is already configured for this server is left as it is, so
                    // ticking it again keeps its stored columns.
                    Table ConfiguredTable = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name).FirstOrDefault();
                    if (ConfiguredTable == null)
                    {

                        //Create New Configured Table
                        Table tableToAdd = new Table(selectedViewTable.Name);
                        tableToAdd.Name = selectedViewTable.Name;
                        tableToAdd.RemoteName = selectedViewTable.RemoteName;
                        tableToAdd.Selected = true;

                        // Copies the columns ticked in the shared list at this moment: the
                        // non-nullable ones set by LoadCheckedTables plus any the user has ticked.
                        // Example: for a table with a non-nullable Id and a nullable Note, ticking
                        // the table stores only Id.
                        var selectedViewColumns = selectedViewTable.Columns.Where(i => i.Selected == true);
                        if (selectedViewColumns.Count() > 0)
                        {
                            //Add Columns
                            foreach (Column column in selectedViewColumns)
                            {
                                Column columnToAdd = new Column(column.Name, "");
                                columnToAdd.Name = column.Name;
                                columnToAdd.RemoteName = column.RemoteName;
                                columnToAdd.Selected = true;
                                tableToAdd.Columns.Add(columnToAdd);
                            }
                        }
                        //Add Table
                        selectedServer.Tables.Add(tableToAdd);
                    }

                }
                else
                {
                    //Remove Configured Table
                    Table ConfiguredTable = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name).FirstOrDefault();
                    // Unticking removes the table together with all its stored columns. Ticking it
                    // again rebuilds them from the shared list's current ticks.
                    if (ConfiguredTable != null)
                    {
                        selectedServer.Tables.Remove(ConfiguredTable);
                    }
                }
            }
            else if (e.Column.FieldName == "RemoteName")
            {
                // Only a configured table keeps a remote name. A rename on an unticked table stays
                // in the shared row and is cleared by the next LoadCheckedTables.
                Server selectedServer = (Server)viewServers.GetRow(viewServers.FocusedRowHandle);
                Table selectedViewTable = (Table)viewTables.GetRow(viewTables.FocusedRowHandle);
                Table ConfiguredTable = selectedServer.Tables.Where(i => i.Name == selectedViewTable.Name).FirstOrDefault();
                if (ConfiguredTable != null)
                {
                    ConfiguredTable.RemoteName = selectedViewTable.RemoteName;
                }
            }
        }

        void Form1_CurrentChanged(object sender, EventArgs e)
        {
            Server server = ((Server)gridServers.BindingContext[gridServers.DataSource].Current);
            // With no current server object, the grids keep what they show.
            if (server == null) return;
            LoadCheckedTables(server.Tables);
            ((Tables)gridTables.DataSource).Server = server;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                // btnSync_Click uses the same scope name, so a sync runs against the scope set up
                // here. The server's table list shapes the scope on both sides, and main is
                // configured again for every server in the list. The last argument is true for
                // main and false for the server.
                String scopeName = "Areas1";
                foreach (var serverToModify in Servers)
                {
                    var svrConnStr = CreateConnectionString(serverToModify);
                    Provider provider = new Provider();
                    provider.TablesToSync = serverToModify.Tables;
                    provider.ConfigureScope(Sync.Library.Settings.ConnStringMain, scopeName, true);
                    provider.ConfigureScope(svrConnStr, scopeName, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private String CreateConnectionString(Server server)
        {
            // The builder quotes values that contain separators such as ';', so a password holding
            // one still gives a single connection string. Logon uses the stored SQL user and
            // password.
            var scb = new SqlConnectionStringBuilder();
            scb.UserID = server.UserID;
            scb.Password = server.Password;
            scb.InitialCatalog = server.DBName;
            // An empty Port leaves the port off. For example IP "host", instance "SQLEXPRESS" and
            // port "1433" give "host\SQLEXPRESS,1433"; without a port this becomes
            // "host\SQLEXPRESS". An empty InstanceName (the default instance) leaves the \ off too.
            string instance = server.InstanceName != "" ? "\\" + server.InstanceName : "";
            if (server.Port != "")
                scb.DataSource = server.IP + instance + "," + server.Port;
            else
                scb.DataSource = server.IP + instance;
            return scb.ToString();
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            Provider provider = new Provider();
            String scopeName = "Areas1";
            // A failure here, such as a scope that main does not hold, is shown in a message box.
            try
            {
                foreach (var server in Servers)
                {
                    // Main is the local side, wrapped with this server's tables. The server's
                    // database is the remote side.
                    CustomProvider prov = new CustomProvider(Sync.Library.Settings.ConnStringMain, scopeName, server.Tables, false);
                    SqlSyncProvider provRemote = provider.ConfigureSqlSyncProvider(CreateConnectionString(server), scopeName);

                    SyncOrchestrator sync = new SyncOrchestrator();
                    sync.LocalProvider = prov;
                    sync.RemoteProvider = provRemote;
                    // Download applies changes from the remote provider to the local one, here
                    // from the server's database into the main database.
                    sync.Direction = SyncDirectionOrder.Download;

                    //Subscriptions
                    prov.ApplyChangeFailed += new EventHandler<DbApplyChangeFailedEventArgs>(prov_ApplyChangeFailed);
                    provRemote.ApplyChangeFailed += new EventHandler<DbApplyChangeFailedEventArgs>(providerRemote_ApplyChangeFailed);
                    provRemote.SyncProgress += new EventHandler<DbSyncProgressEventArgs>(providerRemote_SyncProgress);
                    // Both providers report table progress through the same handler, so the window
                    // gets lines from either side.
                    prov.SyncProgress += new EventHandler<DbSyncProgressEventArgs>(providerRemote_SyncProgress);

                    // A new progress window is opened for each server. The field now points at
                    // this one, so updates from threads started earlier show up here too.
                    progressForm = new ProgressForm();
                    progressForm.Show();

                    //Start the sync
                    Thread myThread = new Thread(StartSync);
                    // Each server syncs on its own thread, so the click returns at once and the
                    // syncs of several servers run at the same time. The catch below sees only
                    // errors from setting up, not those raised by Synchronize.
                    myThread.Start(sync);

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void StartSync(object data)
        {
            SyncOrchestrator sync = (SyncOrchestrator)data;
            // The handlers are attached on the worker thread before Synchronize, which blocks this
            // thread until the session ends.
            sync.SessionProgress += new EventHandler<SyncStagedProgressEventArgs>(orchestrator_SessionProgress);
            sync.StateChanged += new EventHandler<SyncOrchestratorStateChangedEventArgs>(orchestrator_StateChanged);
            // Nothing catches an exception on this thread, so a failure is shown in the progress
            // window instead of ending the program.
            try
            {
                sync.Synchronize();
            }
            catch (Exception ex)
            {
                // Invoke waits until the UI thread has added the line.
                this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Sync Failed: " + ex.Message });
            }
        }

        #region Event Handlers

        void orchestrator_SessionProgress(object sender, SyncStagedProgressEventArgs e)
        {
            // The cast to double keeps the fraction. For 3 of 8 work units, 0.375 becomes 37,
            // because the int cast drops the remainder.
            double percent = (double)e.CompletedWork / e.TotalWork;
            int pctDone = (int)(percent * 100);
            // Invoke blocks the sync thread until the UI thread has set the bar.
            this.Invoke(new UpdateProgressDelegate(this.UpdateProgress), new object[] { pctDone });

        }

        /// <summary>
        /// Runs on the UI thread through Invoke and writes to whichever window the field holds at
        /// that moment.
        /// </summary>
        private void UpdateProgress(int percent)
        {
            progressForm.ProgressValue = percent;
        }

        private void UpdateProgressText(string status)
        {
            progressForm.AddStatus(status);
        }

        void orchestrator_StateChanged(object sender, SyncOrchestratorStateChangedEventArgs e)
        {
            // Adds one line per orchestrator state change, showing the state's enum name.
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { e.NewState.ToString() });
        }

        void prov_ApplyChangeFailed(object sender, DbApplyChangeFailedEventArgs e)
        {
        }

        void providerRemote_ApplyChangeFailed(object sender, DbApplyChangeFailedEventArgs e)
        {
            // Adds the conflict's error message to the progress window of the server that was
            // started last.
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Change Failed: " + e.Conflict.ErrorMessage });
        }

        void providerRemote_SyncProgress(object sender, DbSyncProgressEventArgs e)
        {
            // Adds five status lines per progress event, each through its own blocking Invoke: the
            // table name, then the changes, inserts, updates and deletes applied.
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Table : " + e.TableProgress.TableName });
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Change Applied : " + e.TableProgress.ChangesApplied.ToString() });
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Inserts Applied : " + e.TableProgress.Inserts.ToString() });
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Updates Applied : " + e.TableProgress.Updates.ToString() });
            this.Invoke(new UpdateProgressTextDelegate(this.UpdateProgressText), new object[] { "Deletes Applied : " + e.TableProgress.Deletes.ToString() });
        }


        #endregion

        #region Grid

        /// <summary>
        /// Puts the checks and remote names of one server's setup onto the shared tables and
        /// columns lists. Everything is reset first and then only the configured entries are
        /// marked, so no checks or remote names carry over from the previous server.
        /// </summary>
        private void LoadCheckedTables(Tables tables)
        {
            //Clean all
            foreach (Table tableSelected in (Tables)gridTables.DataSource)
            {
                tableSelected.Selected = false;
                tableSelected.RemoteName = "";
            }
            // The columns of every table are reset, not only those of the focused table that
            // gridColumns shows. Non-nullable columns start checked.
            foreach (Column columnSelected in ((Tables)gridTables.DataSource).SelectMany(i => i.Columns))
            {
                columnSelected.Selected = columnSelected.IsNullable == false;
                columnSelected.RemoteName = "";
            }

            // Each configured table and column is looked up in the shared list by Name. One that
            // is missing there gives null from FirstOrDefault, and the assignment below throws. An
            // empty list, as btnDeleteServer_Click passes, leaves only the reset state.
            foreach (Table table in tables)
            {
                //Check and edit tables
                Table tableToEdit = ((Tables)gridTables.DataSource).Where(i => i.Name == table.Name).FirstOrDefault();
                tableToEdit.Selected = true;
                tableToEdit.RemoteName = table.RemoteName;
                foreach (Column column in table.Columns)
                {
                    //Check and Edit Columns
                    Column changeColumn = tableToEdit.Columns.Where(i => i.Name == column.Name).FirstOrDefault();
                    changeColumn.Selected = true;
                    changeColumn.RemoteName = column.RemoteName;
                }

            }
            // Repaints both grids, since the values were changed on the row objects directly
            // rather than through the grid.
            gridTables.RefreshDataSource();
            gridColumns.RefreshDataSource();
        }
        #endregion

        private void btnSave_Click(object sender, EventArgs e)
        {
            //Generate new string
            var doc = new XDocument();
            // Writes the shape that LoadServers reads back. Every configured table is written, but
            // a column only if it is ticked. Values come straight from the objects, and a null
            // value makes the XAttribute constructor throw.
            doc.Add(new XElement("Servers"));
            foreach (Server server in Servers)
            {
                XElement serverElement = new XElement("Server");
                serverElement.Add(new XAttribute("Description", server.Description));
                serverElement.Add(new XAttribute("IP", server.IP));
                serverElement.Add(new XAttribute("Port", server.Port));
                serverElement.Add(new XAttribute("InstanceName", server.InstanceName));
                serverElement.Add(new XAttribute("UserID", server.UserID));
                serverElement.Add(new XAttribute("Password", server.Password));
                serverElement.Add(new XAttribute("DBName", server.DBName));
                serverElement.Add(new XElement("Tables"));
                foreach (Table table in server.Tables)
                {
                    XElement tableElement = new XElement("Table");
                    tableElement.Add(new XAttribute("Name", table.Name));
                    tableElement.Add(new XAttribute("RemoteName", table.RemoteName));
                    foreach (Column column in table.Columns)
                    {
                        if (!column.Selected)
                            continue;

                        XElement columnElement = new XElement("Column");
                        columnElement.Add(new XAttribute("Name", column.Name));
                        columnElement.Add(new XAttribute("RemoteName", column.RemoteName));

                        tableElement.Add(columnElement);
                    }
                    serverElement.Element("Tables").Add(tableElement);
                }
                doc.Element("Servers").Add(serverElement);
            }

            var xmlText = doc.ToString();
            var syncInfo = Sync.Library.SyncInfo.GetSyncInfo();
            // If no record is stored yet, a new one is created. Otherwise the record's XML is
            // replaced as a whole, so servers removed from the list also disappear from the store.
            if (syncInfo.ID == 0) syncInfo = Sync.Library.SyncInfo.NewSyncInfo();
            syncInfo.Xml = xmlText;
            syncInfo.Save();
        }

        private void btnAddServer_Click(object sender, EventArgs e)
        {
            AddServerScreen addServer = new AddServerScreen();
            // Only an OK result adds the dialog's server. The cast yields the same Servers list,
            // so btnSave_Click saves the new row too.
            if (addServer.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((BindingList<Server>)gridServers.DataSource).Add(addServer.Server);
            }
        }

        private void btnDeleteServer_Click(object sender, EventArgs e)
        {
            Server server = ((Server)viewServers.GetRow(viewServers.FocusedRowHandle));
            // The removal exists only in memory until Save. Passing an empty Tables to
            // LoadCheckedTables then clears every check and remote name left by the deleted
            // server.
            Servers.Remove(server);
            gridServers.RefreshDataSource();
            LoadCheckedTables(new Sync.Library.Tables());
        }

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this form, so the check fails, and base.Dispose
            // releases the form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the grids and buttons, and wires the click handlers and Load.
        /// BeginInit and EndInit bracket the grid setup, and SuspendLayout defers layout until all
        /// controls are added. The grid columns are created in Form1_Load, not here.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.btnSync = new System.Windows.Forms.Button();
            this.gridTables = new GridControl();
            this.viewTables = new GridView();
            this.gridColumns = new GridControl();
            this.viewColumns = new GridView();
            this.btnSave = new System.Windows.Forms.Button();
            this.gridServers = new GridControl();
            this.viewServers = new GridView();
            this.btnAddServer = new System.Windows.Forms.Button();
            this.btnDeleteServer = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.gridTables)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewTables)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridColumns)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewColumns)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridServers)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewServers)).BeginInit();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(645, 386);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Configure Server";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // btnSync
            // 
            this.btnSync.Location = new System.Drawing.Point(726, 386);
            this.btnSync.Name = "btnSync";
            this.btnSync.Size = new System.Drawing.Size(90, 23);
            this.btnSync.TabIndex = 6;
            this.btnSync.Text = "Sync";
            this.btnSync.UseVisualStyleBackColor = true;
            this.btnSync.Click += new System.EventHandler(this.btnSync_Click);
            // 
            // gridTables
            // 
            this.gridTables.Location = new System.Drawing.Point(276, 12);
            this.gridTables.MainView = this.viewTables;
            this.gridTables.Name = "gridTables";
            this.gridTables.Size = new System.Drawing.Size(246, 368);
            this.gridTables.TabIndex = 9;
            this.gridTables.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewTables});
            // 
            // viewTables
            // 
            this.viewTables.GridControl = this.gridTables;
            this.viewTables.Name = "viewTables";
            this.viewTables.OptionsView.ShowGroupPanel = false;
            this.viewTables.OptionsView.ShowIndicator = false;
            // 
            // gridColumns
            // 
            this.gridColumns.Location = new System.Drawing.Point(528, 12);
            this.gridColumns.MainView = this.viewColumns;
            this.gridColumns.Name = "gridColumns";
            this.gridColumns.Size = new System.Drawing.Size(290, 368);
            this.gridColumns.TabIndex = 10;
            this.gridColumns.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewColumns});
            // 
            // viewColumns
            // 
            this.viewColumns.GridControl = this.gridColumns;
            this.viewColumns.Name = "viewColumns";
            this.viewColumns.OptionsView.ShowGroupPanel = false;
            this.viewColumns.OptionsView.ShowIndicator = false;
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(564, 386);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 11;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // gridServers
            // 
            this.gridServers.Location = new System.Drawing.Point(12, 12);
            this.gridServers.MainView = this.viewServers;
            this.gridServers.Name = "gridServers";
            this.gridServers.Size = new System.Drawing.Size(258, 368);
            this.gridServers.TabIndex = 12;
            this.gridServers.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewServers});
            // 
            // viewServers
            // 
            this.viewServers.GridControl = this.gridServers;
            this.viewServers.Name = "viewServers";
            this.viewServers.OptionsView.ShowGroupPanel = false;
            this.viewServers.OptionsView.ShowIndicator = false;
            // 
            // btnAddServer
            // 
            this.btnAddServer.Location = new System.Drawing.Point(10, 386);
            this.btnAddServer.Name = "btnAddServer";
            this.btnAddServer.Size = new System.Drawing.Size(75, 23);
            this.btnAddServer.TabIndex = 13;
            this.btnAddServer.Text = "Add server";
            this.btnAddServer.UseVisualStyleBackColor = true;
            this.btnAddServer.Click += new System.EventHandler(this.btnAddServer_Click);
            // 
            // btnDeleteServer
            // 
            this.btnDeleteServer.Location = new System.Drawing.Point(193, 386);
            this.btnDeleteServer.Name = "btnDeleteServer";
            this.btnDeleteServer.Size = new System.Drawing.Size(75, 23);
            this.btnDeleteServer.TabIndex = 14;
            this.btnDeleteServer.Text = "Del server";
            this.btnDeleteServer.UseVisualStyleBackColor = true;
            this.btnDeleteServer.Click += new System.EventHandler(this.btnDeleteServer_Click);
            // 
            // SyncForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(833, 416);
            this.Controls.Add(this.btnDeleteServer);
            this.Controls.Add(this.gridColumns);
            this.Controls.Add(this.btnAddServer);
            this.Controls.Add(this.gridServers);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.gridTables);
            this.Controls.Add(this.btnSync);
            this.Controls.Add(this.button1);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridTables)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewTables)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridColumns)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewColumns)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridServers)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewServers)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
