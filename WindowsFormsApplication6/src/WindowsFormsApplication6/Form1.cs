/*
 * Main window where a user picks servers, tables and columns and runs SQL Server syncs between the
 * main and remote databases. Form1_Load builds the grid columns in code and binds the server list
 * and the table list. It then links the column grid to the Columns of the current table and ticks
 * what the servers have recorded. The grids' DataSource objects are the working state, and each
 * button handler casts them back to SyncServers or Tables. Configure Server provisions scope
 * "Areas1" from the ticked tables and syncs, Sync runs a CustomProvider against the remote, Save
 * stores the servers and Add server appends one.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using Sync.Library;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using System.Data.SqlClient;

namespace WindowsFormsApplication6
{
    public partial class Form1 : Form
    {
        private string xmlSyncLayout = "";
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters here. gridTables.DataSource must be set before the binding on Columns
        /// reads it, and LoadCheckedTables runs last because it casts both grid sources. An
        /// exception stops the rest of the setup and is only shown in a message box, which leaves
        /// the grids partly built.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                SyncServers servers = SyncServers.GetSyncServers();

                // FieldName must match a property name of the bound items; the server grid shows
                // only the Description of each SyncServer.
                GridColumn colServerName = new GridColumn();
                colServerName.Visible = true;
                colServerName.VisibleIndex = 0;
                colServerName.Width = 40;
                colServerName.FieldName = "Description";
                colServerName.Name = "colServerName";
                viewServers.Columns.Add(colServerName);
                gridServers.DataSource = servers;

                GridColumn colSelected = new GridColumn();
                colSelected.Visible = true;
                colSelected.VisibleIndex = 0;
                colSelected.Width = 40;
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

                gridTables.DataSource = Tables.GetTables();

                // The variables are reused for new GridColumn objects, and the instances already
                // added to viewTables stay as they are.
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

                // Binding to the Columns member of the table list makes the column grid show the
                // columns of whichever table row is current, and it changes as the user moves
                // through gridTables.
                gridColumns.DataBindings.Add("DataSource", this.gridTables.DataSource, "Columns");

                LoadCheckedTables();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

         

        /// <summary>
        /// Rebuilds scope "Areas1" on both databases from the ticked tables and columns, then syncs
        /// with a plain SqlSyncProvider on each side. Any failure, including a failed provisioning,
        /// stops the remaining steps and is shown in a message box.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                string ScopeName = "Areas1";
                

                Provider prov = new Provider();

                // Where is deferred, so the ticks are read each time the sequence is enumerated.
                // RemoveScope and the provisioning loop in both ConfigureScope calls each see the
                // ticks as they stand at that moment.
                prov.TablesToSync = ((Sync.Library.Tables)this.gridTables.DataSource).Where(i => i.Selected == true);


                // Each call first drops the scope's objects and rows, so changed ticks take effect
                // on every click; main is provisioned before remote.
                prov.ConfigureScope(Sync.Library.Settings.ConnStringMain, ScopeName);
                prov.ConfigureScope(Sync.Library.Settings.ConnStringRemote, ScopeName);

                SqlSyncProvider localProvider;
                SqlSyncProvider remoteProvider;

                localProvider = prov.ConfigureSqlSyncProvider(Sync.Library.Settings.ConnStringMain, ScopeName);
                remoteProvider = prov.ConfigureSqlSyncProvider(Sync.Library.Settings.ConnStringRemote, ScopeName);


                SyncOrchestrator syncAgent = new SyncOrchestrator();

                syncAgent.LocalProvider = localProvider;
                syncAgent.RemoteProvider = remoteProvider;
                // Local changes are uploaded to remote first, then remote changes are downloaded
                // to local.
                syncAgent.Direction =
                    SyncDirectionOrder.UploadAndDownload;

                syncAgent.Synchronize();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Does not provision anything, so the remote database must already hold scope "Areas1".
        /// Any failure, such as an empty server list, is shown in a message box.
        /// </summary>
        private void btnSync_Click(object sender, EventArgs e)
        {
            try
            {
                Provider prov = new Provider();
                string ScopeName = "Areas1";

                SqlSyncProvider localProvider;
                SqlSyncProvider remoteProvider;

                localProvider = prov.ConfigureSqlSyncProvider(Sync.Library.Settings.ConnStringMain, ScopeName);
                remoteProvider = prov.ConfigureSqlSyncProvider(Sync.Library.Settings.ConnStringRemote, ScopeName);


                // The server list is loaded again here rather than taken from gridServers, so
                // servers added or edited in the grid but not saved are not used.
                SyncServers servers = SyncServers.GetSyncServers();

                // Only the first server's recorded tables are used.
                CustomProvider provider = new CustomProvider(ScopeName, servers[0].SyncTables);

                SyncOrchestrator syncAgent = new SyncOrchestrator();
                // CustomProvider takes the local side, while remoteProvider works on the remote
                // connection string.
                syncAgent.LocalProvider = provider;
                syncAgent.RemoteProvider = remoteProvider;
                syncAgent.Direction =
                    SyncDirectionOrder.UploadAndDownload;

                syncAgent.Synchronize();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void lbTableNames_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void button2_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Ticks every table and column recorded for any server, matching names exactly and with
        /// case; recorded names that main no longer has are passed over. Ticks are only set, never
        /// cleared, so the recorded tables and columns of all servers are merged.
        /// </summary>
        private void LoadCheckedTables()
        {
            // gridServers and gridTables must already hold the SyncServers and Tables set in
            // Form1_Load, or these casts fail.
            SyncServers servers = (SyncServers)gridServers.DataSource;
            foreach (SyncServer server in servers)
            {
                foreach (SyncTable syncTable in server.SyncTables)
                {
                    // Only the first table with a matching name is ticked, and the Tables list is
                    // cast again for each recorded table.
                    Table myTable = ((Tables)gridTables.DataSource).Where(i => i.Name == syncTable.TableName).FirstOrDefault();
                    if (myTable == null) continue;
                    myTable.Selected = true;

                    foreach (SyncColumn syncColumn in syncTable.SyncColumns)
                    {
                        Column myColumn = myTable.Columns.Where(i => i.Name == syncColumn.ColumnName).FirstOrDefault();
                        if (myColumn != null) myColumn.Selected = true;
                    }
                }
            }

        }

        /// <summary>
        /// Saves each server of the list, where Add server puts the new ones; servers that have
        /// not changed are left alone.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // No try block wraps this loop, so an exception from one Save leaves the servers after
            // it unsaved and leaves the handler.
            foreach (SyncServer server in (SyncServers)gridServers.DataSource)
            {
                server.Save();
            }
        }

        /// <summary>
        /// Only an OK result adds frm.Server, and it is added only to the list in memory; it is
        /// stored when Save is clicked.
        /// </summary>
        private void btnAddServer_Click(object sender, EventArgs e)
        {
            AddServerScreen frm = new AddServerScreen();
            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((SyncServers)this.gridServers.DataSource).Add(frm.Server);
            }
        }

        
    }
}
