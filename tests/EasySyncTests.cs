/*
 * Drives the SyncForm window of the ES-aliased assembly through the Ui helpers and checks two
 * things: what it shows, and what it writes. The setup is kept as one XML document of Server
 * elements in the syncinfo table of syncmain. The sync results land in scopes and rows of syncmain
 * and syncremote. xUnit builds a new instance for every test, so the constructor prepares the
 * databases before each one. Tests seed a setup with SaveXml, open the form, act through named
 * grids and buttons, and then read back SavedXml or database rows once the form is disposed.
 */
extern alias ES;
using System.Linq;
using System.Windows.Forms;
using ES::EasySync;
using Xunit;

public class EasySyncTests
{
    /// <summary>
    /// Server attributes shared by every seeded server; DBName points them at syncremote, the
    /// database the sync tests read and write.
    /// </summary>
    const string Remote = "IP=\"127.0.0.1\" Port=\"\" InstanceName=\"\" UserID=\"postgres\" Password=\"postgres\" DBName=\"syncremote\"";

    public EasySyncTests()
    {
        // Reset comes first so each test sees only the two tables created next; later assertions
        // show items with the columns id, name and note.
        Db.Reset();
        Db.Items("syncmain", "items", "");
        Db.Items("syncmain", "parts", "");
    }

    static void SaveXml(string servers)
    {
        // Saves through the ES assembly's own SyncInfo so a test can seed a setup without the
        // form; the given Server elements are wrapped in one Servers root.
        var info = ES::Sync.Library.SyncInfo.GetSyncInfo();
        info.Xml = "<Servers>" + servers + "</Servers>";
        info.Save();
    }

    /// <summary>
    /// Single fails the test unless exactly one syncinfo row exists, which is how repeated saves
    /// are shown to update rather than insert.
    /// </summary>
    static string SavedXml() => Db.Rows("syncmain", "SELECT xml FROM syncinfo").Single();

    static void TwoServers()
    {
        // The two servers share the Remote attributes and differ only in their ticks: First ticks
        // items with its note column, and Second ticks only parts, renamed remote_parts.
        SaveXml("<Server Description=\"First\" " + Remote + "><Tables><Table Name=\"items\" RemoteName=\"\"><Column Name=\"note\" RemoteName=\"\" /></Table></Tables></Server>" +
            "<Server Description=\"Second\" " + Remote + "><Tables><Table Name=\"parts\" RemoteName=\"remote_parts\" /></Tables></Server>");
    }

    [Fact]
    public void Open_shows_saved_servers_tables_and_the_first_servers_ticks()
    {
        TwoServers();
        // The using block disposes the form when the test ends, even when an assertion throws.
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            DataGridView servers = Ui.Grid(form, "gridServers"), tables = Ui.Grid(form, "gridTables"), columns = Ui.Grid(form, "gridColumns");
            // Servers are listed in XML order, and on opening, the table ticks shown are First's.
            Assert.Equal(new object[] { "First", "Second" }, Enumerable.Range(0, servers.RowCount).Select(r => servers.Rows[r].Cells[0].Value));
            Assert.True(Ui.Ticked(tables, "items"));
            Assert.False(Ui.Ticked(tables, "parts"));
            // The columns grid shows the ticks of the selected table only, so items must be
            // selected before note is checked.
            Ui.Select(tables, Ui.Row(tables, "items"));
            Assert.True(Ui.Ticked(columns, "note"));
        }
    }

    [Fact]
    public void Selecting_a_server_shows_its_ticks_and_remote_names()
    {
        TwoServers();
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            DataGridView servers = Ui.Grid(form, "gridServers"), tables = Ui.Grid(form, "gridTables"), columns = Ui.Grid(form, "gridColumns");
            Ui.Select(tables, Ui.Row(tables, "parts"));
            // Switching to Second (row 1) must replace the table ticks and remote names with
            // Second's.
            Ui.Select(servers, 1);
            Assert.False(Ui.Ticked(tables, "items"));
            Assert.True(Ui.Ticked(tables, "parts"));
            Assert.Equal("remote_parts", tables.Rows[Ui.Row(tables, "parts")].Cells["colRemoteName"].Value);
            // Neither the first server's column ticks nor the second's remote names carry over.
            Ui.Select(tables, Ui.Row(tables, "items"));
            Assert.False(Ui.Ticked(columns, "note"));
            // Back on First, parts shows an empty remote name, so remote_parts belonged to Second
            // alone.
            Ui.Select(servers, 0);
            Assert.Equal("", tables.Rows[Ui.Row(tables, "parts")].Cells["colRemoteName"].Value);
        }
    }

    [Fact]
    public void Ticks_and_remote_names_change_the_selected_servers_setup()
    {
        // One server with no tables, so every tick and name saved below comes from the grid edits.
        SaveXml("<Server Description=\"Only\" " + Remote + "><Tables /></Server>");
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            DataGridView tables = Ui.Grid(form, "gridTables"), columns = Ui.Grid(form, "gridColumns");
            Ui.Tick(tables, Ui.Row(tables, "items"), "colSelected", true);
            Ui.Type(tables, Ui.Row(tables, "items"), "colRemoteName", "remote_items");
            Ui.Select(tables, Ui.Row(tables, "items"));
            // The saved XML later holds id although id is never ticked here, so ticking the table
            // leaves some columns ticked by default; name is unticked explicitly below.
            Ui.Tick(columns, Ui.Row(columns, "note"), "colSelected", true);
            Ui.Type(columns, Ui.Row(columns, "note"), "colRemoteName", "remark");
            Ui.Tick(columns, Ui.Row(columns, "name"), "colSelected", false);
            // Ticking and then unticking parts must leave no trace: the XML checked below may not
            // mention parts at all.
            Ui.Tick(tables, Ui.Row(tables, "parts"), "colSelected", true);
            Ui.Tick(tables, Ui.Row(tables, "parts"), "colSelected", false);
            Ui.Click(form, "btnSave");
        }
        string xml = SavedXml();
        Assert.Contains("<Table Name=\"items\" RemoteName=\"remote_items\">", xml);
        Assert.Contains("<Column Name=\"id\" RemoteName=\"\" />", xml);
        Assert.Contains("<Column Name=\"note\" RemoteName=\"remark\" />", xml);
        // Matching the quoted value avoids hits on the attribute spelled Name.
        Assert.DoesNotContain("\"name\"", xml);
        Assert.DoesNotContain("parts", xml);
    }

    [Fact]
    public void Save_inserts_once_then_updates_and_the_setup_comes_back()
    {
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            // ClickAnswering lets the callback work the dialog that the button opens; this server
            // gets only a description.
            Ui.ClickAnswering(form, "btnAddServer", d => { Ui.Fill(d, "Description", "Kept"); Ui.Click(d, "btnOK"); });
            // The first save inserts the syncinfo row, and the second must update it, as the
            // Single on the id query below requires.
            Ui.Click(form, "btnSave");
            DataGridView tables = Ui.Grid(form, "gridTables");
            Ui.Tick(tables, Ui.Row(tables, "items"), "colSelected", true);
            Ui.Click(form, "btnSave");
        }
        Assert.Single(Db.Rows("syncmain", "SELECT id FROM syncinfo"));
        Assert.Contains("items", SavedXml());
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            Assert.Equal("Kept", Ui.Grid(form, "gridServers").Rows[0].Cells[0].Value);
            Assert.True(Ui.Ticked(Ui.Grid(form, "gridTables"), "items"));
            // Saving the reloaded setup unchanged must still write the id column, so loading and
            // saving round-trips the columns.
            Ui.Click(form, "btnSave");
        }
        Assert.Contains("<Column Name=\"id\" RemoteName=\"\" />", SavedXml());
    }

    [Fact]
    public void Add_server_adds_on_OK_and_nothing_on_Cancel()
    {
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            Ui.ClickAnswering(form, "btnAddServer", d => { Ui.Fill(d, "Description", "Added"); Ui.Fill(d, "DBName", "syncremote"); Ui.Click(d, "btnOK"); });
            // Cancel must leave the grid untouched, so only Added is counted.
            Ui.ClickAnswering(form, "btnAddServer", d => { Ui.Fill(d, "Description", "Dropped"); Ui.Click(d, "btnCancel"); });
            Assert.Equal(1, Ui.Grid(form, "gridServers").RowCount);
            Ui.Click(form, "btnSave");
        }
        // Fields left blank in the dialog are saved as empty attributes, in this fixed attribute
        // order.
        Assert.Contains("Description=\"Added\" IP=\"\" Port=\"\" InstanceName=\"\" UserID=\"\" Password=\"\" DBName=\"syncremote\"", SavedXml());
    }

    [Fact]
    public void Del_server_removes_the_selected_server_and_its_ticks()
    {
        TwoServers();
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            // Nothing is selected first, so the delete acts on First, the server selected on
            // opening.
            Ui.Click(form, "btnDeleteServer");
            DataGridView servers = Ui.Grid(form, "gridServers");
            Assert.Equal(1, servers.RowCount);
            Assert.Equal("Second", servers.Rows[0].Cells[0].Value);
            // items was ticked only for First, so its tick goes with it and Second's ticks are
            // shown.
            Assert.False(Ui.Ticked(Ui.Grid(form, "gridTables"), "items"));
        }
    }

    /// <summary>One server whose database holds items as remote_items, with note as remark.</summary>
    static void RemoteItemsServer()
    {
        // The remote table has remark where main has note, so the checks below only pass if the
        // name mapping in the XML is applied.
        Db.Exec("syncremote", "CREATE TABLE remote_items (id int PRIMARY KEY, name varchar(50) NOT NULL, remark varchar(50))");
        SaveXml("<Server Description=\"Far\" " + Remote + "><Tables><Table Name=\"items\" RemoteName=\"remote_items\">" +
            "<Column Name=\"id\" RemoteName=\"\" /><Column Name=\"name\" RemoteName=\"\" /><Column Name=\"note\" RemoteName=\"remark\" /></Table></Tables></Server>");
    }

    [Fact]
    public void Configure_server_provisions_main_under_local_names_and_the_server_under_remote_names()
    {
        RemoteItemsServer();
        using (SyncForm form = Ui.Open(new SyncForm()))
            Assert.False(Ui.ClickAnswering(form, "button1", d => d.Close()));
        // Both databases get the scope Areas1: main's config uses the local names items and note,
        // and the remote's uses remote_items and remark.
        string main = Db.Rows("syncmain", "SELECT config_data FROM scope_info JOIN scope_config ON config_id = scope_config_id WHERE scope_name = 'Areas1'").Single();
        string remote = Db.Rows("syncremote", "SELECT config_data FROM scope_info JOIN scope_config ON config_id = scope_config_id WHERE scope_name = 'Areas1'").Single();
        Assert.Contains("<TableName>[items]</TableName>", main);
        Assert.Contains("<UnquotedName>note</UnquotedName>", main);
        Assert.Contains("<TableName>[remote_items]</TableName>", remote);
        Assert.Contains("<UnquotedName>remark</UnquotedName>", remote);
    }

    [Fact]
    public void Sync_downloads_each_servers_rows_into_main_and_shows_the_progress()
    {
        RemoteItemsServer();
        Db.ItemsProcedures();
        // Row 2 exists on both sides and row 3 only on the remote, so the first sync reports 2
        // changes (insert 3, update 2), and main-only row 1 stays.
        Db.Exec("syncmain", "INSERT INTO items VALUES (1, 'one', 'main'), (2, 'two', 'main')");
        Db.Exec("syncremote", "INSERT INTO remote_items VALUES (2, 'zwei', 'far'), (3, 'drei', 'far')");
        using (SyncForm form = Ui.Open(new SyncForm()))
        {
            // Each Sync opens a progress window of its own; the lines of the newest one, once one
            // begins with the given text.
            string[] SyncAndWait(string last = "Ready")
            {
                Ui.Click(form, "btnSync");
                // Last takes the newest progress window, since earlier ones may still be listed
                // among the open forms.
                ListBox status = (ListBox)Application.OpenForms.OfType<ProgressForm>().Last().Controls["lstStatus"];
                Ui.Pump(() => status.Items.Cast<string>().Any(s => s.StartsWith(last)));
                return status.Items.Cast<string>().ToArray();
            }
            // The scopes are configured first, because the sync fails without them, as the last
            // step of this test shows.
            Assert.False(Ui.ClickAnswering(form, "button1", d => d.Close()));
            Assert.Equal(new[] { "Downloading", "Table : items", "Change Applied : 2", "Inserts Applied : 1", "Updates Applied : 1", "Deletes Applied : 0", "Ready" },
                SyncAndWait());
            // Row 2 now carries the remote's values and row 1 is untouched, so this sync only
            // moves rows into main.
            Assert.Equal(new[] { "1|one|main", "2|zwei|far", "3|drei|far" }, Db.Rows("syncmain", "SELECT * FROM items ORDER BY id"));

            // Second round: one update (3), one insert (4) and one delete (2) on the remote give
            // Change Applied : 3, one of each kind.
            Db.Exec("syncremote", "UPDATE remote_items SET name = 'tri' WHERE id = 3; INSERT INTO remote_items VALUES (4, 'vier', 'far'); DELETE FROM remote_items WHERE id = 2");
            Assert.Equal(new[] { "Downloading", "Table : items", "Change Applied : 3", "Inserts Applied : 1", "Updates Applied : 1", "Deletes Applied : 1", "Ready" },
                SyncAndWait());

            // A server without the scope fails in its own window, and the program goes on.
            Db.Exec("syncremote", "DELETE FROM scope_info");
            // Deleting the remote's scope rows makes the third sync fail: its window ends with a
            // Sync Failed: line, and the main form stays open.
            Assert.StartsWith("Sync Failed: ", SyncAndWait("Sync Failed: ").Last());
            Assert.True(form.Visible);
        }
        // The failed sync changed nothing in main, and no round wrote to the remote, so it still
        // holds its own edits.
        Assert.Equal(new[] { "1|one|main", "3|tri|far", "4|vier|far" }, Db.Rows("syncmain", "SELECT * FROM items ORDER BY id"));
        Assert.Equal(new[] { "3|tri|far", "4|vier|far" }, Db.Rows("syncremote", "SELECT * FROM remote_items ORDER BY id"));
    }
}
