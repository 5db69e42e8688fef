namespace WindowsFormsApplication6
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.btnSync = new System.Windows.Forms.Button();
            this.gridTables = new DevExpress.XtraGrid.GridControl();
            this.viewTables = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridColumns = new DevExpress.XtraGrid.GridControl();
            this.viewColumns = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnSave = new System.Windows.Forms.Button();
            this.gridServers = new DevExpress.XtraGrid.GridControl();
            this.viewServers = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnAddServer = new System.Windows.Forms.Button();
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
            this.button1.Location = new System.Drawing.Point(647, 386);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Configure Server";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // btnSync
            // 
            this.btnSync.Location = new System.Drawing.Point(728, 386);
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
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(566, 386);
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
            // 
            // btnAddServer
            // 
            this.btnAddServer.Location = new System.Drawing.Point(12, 386);
            this.btnAddServer.Name = "btnAddServer";
            this.btnAddServer.Size = new System.Drawing.Size(75, 23);
            this.btnAddServer.TabIndex = 13;
            this.btnAddServer.Text = "Add server";
            this.btnAddServer.UseVisualStyleBackColor = true;
            this.btnAddServer.Click += new System.EventHandler(this.btnAddServer_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(833, 471);
            this.Controls.Add(this.btnAddServer);
            this.Controls.Add(this.gridServers);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.gridColumns);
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

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnSync;
        private DevExpress.XtraGrid.GridControl gridTables;
        private DevExpress.XtraGrid.Views.Grid.GridView viewTables;
        private DevExpress.XtraGrid.GridControl gridColumns;
        private DevExpress.XtraGrid.Views.Grid.GridView viewColumns;
        private System.Windows.Forms.Button btnSave;
        private DevExpress.XtraGrid.GridControl gridServers;
        private DevExpress.XtraGrid.Views.Grid.GridView viewServers;
        private System.Windows.Forms.Button btnAddServer;
    }
}
