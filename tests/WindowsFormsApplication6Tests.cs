/*
 * Drives Form1 of the W6-aliased assembly, which keeps its setup as Sync.Library server, table and
 * column rows rather than XML. It checks the grids, the add-server dialog and saving. It also
 * checks that configuring creates the scope Areas1 in both syncmain and syncremote, and that
 * syncing moves rows of items both ways. Tests prepare tables with Db.Items and records with
 * RecordServer, then act through named controls of the opened form. ClickAnswering's result tells
 * whether a dialog came up, so true marks an expected message box. The last tests call W6's own
 * SyncInfo and a second Sync namespace directly.
 */
extern alias W6;
using System.Linq;
using System.Windows.Forms;
using Sync.Library;
using Xunit;
using Form1 = W6::WindowsFormsApplication6.Form1;

public class WindowsFormsApplication6Tests
{
    public WindowsFormsApplication6Tests() { Db.Reset(); }

    /// <summary>Records a server with table items and the given columns, as a saved setup holds them.</summary>
    static void RecordServer(string description, params string[] columns)
    {
        // The remote names equal the local ones, so the record maps items onto a table of the same
        // name.
        SyncServer server = SyncServer.NewSyncServer();
        server.Description = description;
        server = server.Save();
        SyncTable table = SyncTable.NewSyncTable();
        table.SyncServerID = server.ID;
        table.TableName = "items";
        table.RemoteTableName = "items";
        table = table.Save();
        foreach (string name in columns)
        {
            SyncColumn column = SyncColumn.NewSyncColumn();
            column.TableID = table.ID;
            column.ColumnName = name;
            column.RemoteColumnName = name;
            column.Save();
        }
    }

    [Fact]
    public void Open_shows_servers_tables_recorded_ticks_and_the_selected_tables_columns()
    {
        Db.Items("syncmain", "items", "");
        Db.Items("syncmain", "parts", "");
        // Only items is recorded, with note as its sole column.
        RecordServer("Shop", "note");
        using (Form1 form = Ui.Open(new Form1()))
        {
            Assert.Equal("Shop", Ui.Grid(form, "gridServers").Rows[0].Cells[0].Value);
            DataGridView tables = Ui.Grid(form, "gridTables"), columns = Ui.Grid(form, "gridColumns");
            Assert.True(Ui.Ticked(tables, "items"));
            Assert.False(Ui.Ticked(tables, "parts"));

            Ui.Select(tables, Ui.Row(tables, "items"));
            // The columns grid lists every column of the selected table, not just the recorded
            // ones.
            Assert.Equal(new[] { "id", "name", "note" }, Enumerable.Range(0, columns.RowCount).Select(r => (string)columns.Rows[r].Cells["colName"].Value));
            Assert.True(Ui.Ticked(columns, "note"));
            // parts has no record, so its ticks are the defaults: name ticked and note not, unlike
            // items' recorded ticks.
            Ui.Select(tables, Ui.Row(tables, "parts"));
            Assert.False(Ui.Ticked(columns, "note"));
            Assert.True(Ui.Ticked(columns, "name"));
        }
    }

    [Fact]
    public void Add_server_adds_on_OK_and_nothing_on_Cancel()
    {
        using (Form1 form = Ui.Open(new Form1()))
        {
            // True here means the dialog opened.
            Assert.True(Ui.ClickAnswering(form, "btnAddServer", d => { Ui.Fill(d, "Description", "Added"); Ui.Click(d, "btnOK"); }));
            Ui.ClickAnswering(form, "btnAddServer", d => { Ui.Fill(d, "Description", "Dropped"); Ui.Click(d, "btnCancel"); });
            DataGridView servers = Ui.Grid(form, "gridServers");
            Assert.Equal(1, servers.RowCount);
            Assert.Equal("Added", servers.Rows[0].Cells[0].Value);
        }
    }

    [Fact]
    public void Save_keeps_added_servers_for_the_next_start()
    {
        using (Form1 form = Ui.Open(new Form1()))
        {
            Ui.ClickAnswering(form, "btnAddServer", d =>
            {
                Ui.Fill(d, "Description", "Saved");
                Ui.Fill(d, "IP", "127.0.0.1");
                Ui.Fill(d, "InstanceName", "SQLEXPRESS");
                Ui.Click(d, "btnOK");
            });
            // Two saves must still leave a single syncserver row, as the exact array below
            // requires.
            Ui.Click(form, "btnSave");
            Ui.Click(form, "btnSave");
        }
        // Port was left blank and comes back empty, between the IP and the instance name.
        Assert.Equal(new[] { "Saved|127.0.0.1||SQLEXPRESS" }, Db.Rows("syncmain", "SELECT description, ip, port, instancename FROM syncserver"));
        using (Form1 form = Ui.Open(new Form1()))
            Assert.Equal("Saved", Ui.Grid(form, "gridServers").Rows[0].Cells[0].Value);
    }

    /// <summary>Opens Form1 with table items and its note column ticked.</summary>
    static Form1 OpenWithItemsTicked()
    {
        Form1 form = Ui.Open(new Form1());
        DataGridView tables = Ui.Grid(form, "gridTables"), columns = Ui.Grid(form, "gridColumns");
        // items is ticked before it is selected, and note is then ticked on top of any default
        // ticks.
        Ui.Tick(tables, Ui.Row(tables, "items"), "colSelected", true);
        Ui.Select(tables, Ui.Row(tables, "items"));
        Ui.Tick(columns, Ui.Row(columns, "note"), "colSelected", true);
        return form;
    }

    [Fact]
    public void Configure_server_provisions_both_databases_and_merges_their_rows()
    {
        // Main holds rows 1 and 2 and the remote holds row 3; afterwards both hold all three, so
        // configuring also merges the data.
        Db.Items("syncmain", "items", "(1, 'one', 'main'), (2, 'two', NULL)");
        Db.Items("syncremote", "items", "(3, 'three', 'remote')");
        using (Form1 form = OpenWithItemsTicked())
            Assert.False(Ui.ClickAnswering(form, "button1", d => d.Close()));

        foreach (string db in new[] { "syncmain", "syncremote" })
        {
            // Row 2's NULL note reads back as an empty field.
            Assert.Equal(new[] { "1|one|main", "2|two|", "3|three|remote" }, Db.Rows(db, "SELECT * FROM items ORDER BY id"));
            Assert.Equal(new[] { "Areas1" }, Db.Rows(db, "SELECT scope_name FROM scope_info"));
        }
    }

    [Fact]
    public void Configure_again_replaces_the_scope_with_the_new_ticks()
    {
        Db.Items("syncmain", "items", "");
        Db.Items("syncremote", "items", "");
        using (Form1 form = OpenWithItemsTicked())
        {
            // The scope is configured twice, the second time without note, and each database must
            // end with one scope_config holding name but not note.
            Ui.Click(form, "button1");
            DataGridView columns = Ui.Grid(form, "gridColumns");
            Ui.Tick(columns, Ui.Row(columns, "note"), "colSelected", false);
            Ui.Click(form, "button1");
        }
        foreach (string db in new[] { "syncmain", "syncremote" })
        {
            string config = Db.Rows(db, "SELECT config_data FROM scope_info JOIN scope_config ON config_id = scope_config_id").Single();
            Assert.Contains("<UnquotedName>name</UnquotedName>", config);
            Assert.DoesNotContain("<UnquotedName>note</UnquotedName>", config);
            Assert.Single(Db.Rows(db, "SELECT config_id FROM scope_config"));
        }
    }

    [Fact]
    public void Configure_server_shows_errors_in_a_message_box()
    {
        Db.Items("syncmain", "items", "");
        // Pointing the remote connection at a missing database makes configuring fail, and the
        // failure must surface as a dialog.
        Settings.ConnStringRemote = Db.Remote.Replace("syncremote", "nosuchdatabase");
        using (Form1 form = OpenWithItemsTicked())
            Assert.True(Ui.ClickAnswering(form, "button1", d => d.Close()));
    }

    [Fact]
    public void Sync_merges_the_first_servers_recorded_tables_through_the_databases_procedures()
    {
        Db.Items("syncmain", "items", "(1, 'one', 'main')");
        Db.Items("syncremote", "items", "(2, 'two', 'remote')");
        // The recorded server lists all three columns of items for the sync to use.
        RecordServer("Shop", "id", "name", "note");
        using (Form1 form = OpenWithItemsTicked())
        {
            Assert.False(Ui.ClickAnswering(form, "button1", d => d.Close()));
            // Both sides rename row 1 and each adds a row; after the sync, row 1 reads eins from
            // main, and rows 3 and 4 reach both sides.
            Db.Exec("syncmain", "INSERT INTO items VALUES (3, 'three', 'main'); UPDATE items SET name = 'eins' WHERE id = 1");
            Db.Exec("syncremote", "INSERT INTO items VALUES (4, 'four', 'remote'); UPDATE items SET name = 'uno' WHERE id = 1");
            Assert.False(Ui.ClickAnswering(form, "btnSync", d => d.Close()));
            // Upload runs first, so main's change of row 1 wins over the remote's.
            foreach (string db in new[] { "syncmain", "syncremote" })
                Assert.Equal(new[] { "1|eins|main", "2|two|remote", "3|three|main", "4|four|remote" }, Db.Rows(db, "SELECT * FROM items ORDER BY id"));

            // Main deletes row 2 while the remote updates 3, inserts 5 and deletes 4; both sides
            // end with rows 1, 3 and 5, so deletes travel both ways.
            Db.Exec("syncmain", "DELETE FROM items WHERE id = 2");
            Db.Exec("syncremote", "UPDATE items SET name = 'tres' WHERE id = 3; INSERT INTO items VALUES (5, 'five', 'remote'); DELETE FROM items WHERE id = 4");
            Assert.False(Ui.ClickAnswering(form, "btnSync", d => d.Close()));
        }
        foreach (string db in new[] { "syncmain", "syncremote" })
            Assert.Equal(new[] { "1|eins|main", "3|tres|main", "5|five|remote" }, Db.Rows(db, "SELECT * FROM items ORDER BY id"));
    }

    [Fact]
    public void Sync_with_no_saved_server_shows_a_message_box()
    {
        // With no server saved, Sync must report through a message box.
        using (Form1 form = Ui.Open(new Form1()))
            Assert.True(Ui.ClickAnswering(form, "btnSync", d => d.Close()));
    }

    [Fact]
    public void Own_SyncInfo_inserts_on_first_save_and_updates_after_a_get()
    {
        var info = W6::Sync.Library.SyncInfo.GetSyncInfo();
        // A fresh SyncInfo has ID 0 until its first Save inserts it.
        Assert.Equal(0, info.ID);
        info.Xml = "<Servers />";
        info.Save();
        Assert.True(info.ID > 0);

        // This Save follows a Get, so it updates the same row, and Xml keeps its first saved
        // value.
        info = W6::Sync.Library.SyncInfo.GetSyncInfo();
        info.Description = "changed";
        info.Save();
        Assert.Equal(new[] { info.ID + "|<Servers />|changed" }, Db.Rows("syncmain", "SELECT id, xml, description FROM syncinfo"));
    }

    [Fact]
    public void Wellato_tables_columns_and_sync_info()
    {
        // This namespace has its own ConnStringMain, set to Db.Main before any of its calls.
        W6::Wellato.Sync.Settings.ConnStringMain = Db.Main;
        Db.Items("syncmain", "items", "");
        var items = W6::Wellato.Sync.Tables.GetTables().Single(t => t.Name == "items");
        // Columns come back in table order, with Selected true for id and name and false for note,
        // and an unknown table yields no columns.
        Assert.Equal(new[] { "id:True", "name:True", "note:False" }, items.Columns.Select(c => c.Name + ":" + c.Selected));
        Assert.Equal(new[] { "id", "name", "note" }, W6::Wellato.Sync.Column.GetColumns("items"));
        Assert.Empty(W6::Wellato.Sync.Column.GetColumns("nosuchtable"));

        var info = W6::Wellato.Sync.SyncInfo.GetSyncInfo();
        info.Xml = "<a />";
        info.Save();
        info = W6::Wellato.Sync.SyncInfo.GetSyncInfo();
        info.Xml = "<b />";
        info.Save();
        // Two get-and-save rounds leave one row holding the latest Xml.
        Assert.Equal(new[] { info.ID + "|<b />" }, Db.Rows("syncmain", "SELECT id, xml FROM syncinfo"));
    }
}
