/*
 * Exercises SyncServer, SyncTable, SyncColumn and the SyncServers list from Sync.Library directly
 * against the syncserver, synctable and synccolumn tables of syncmain, with no form involved. Each
 * object is made with its New method and stored with Save, whose returned object the tests keep
 * using. Get methods reload by id, and Delete followed by Save removes the row. The tests check
 * inserts, updates and deletes, that an unchanged object is not written, and that saving a server
 * also saves its tables and their columns.
 */
using System.Linq;
using Sync.Library;
using Xunit;

public class SyncLibraryTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so Db.Reset runs before each one.
    /// </summary>
    public SyncLibraryTests() { Db.Reset(); }

    static SyncServer NewServer(string description)
    {
        // Returns the object that Save hands back, whose ID the callers use.
        SyncServer server = SyncServer.NewSyncServer();
        server.Description = description;
        server.IP = "127.0.0.1";
        return server.Save();
    }

    [Fact]
    public void SyncServer_is_inserted_got_updated_and_deleted()
    {
        SyncServer server = NewServer("first");
        // A positive ID and IsNew false show that the insert happened and the object now counts as
        // stored.
        Assert.True(server.ID > 0);
        Assert.False(server.IsNew);

        SyncServer got = SyncServer.GetSyncServer(server.ID);
        Assert.Equal("first|127.0.0.1", got.Description + "|" + got.IP);
        got.Port = "1433";
        got.Save();
        Assert.Equal(new[] { server.ID + "|first|127.0.0.1|1433" }, Db.Rows("syncmain", "SELECT id, description, ip, port FROM syncserver"));

        got.Delete();
        // Delete is followed by Save, and only after both is the row checked to be gone.
        got.Save();
        Assert.Empty(Db.Rows("syncmain", "SELECT id FROM syncserver"));
        // Getting a deleted id yields a new object rather than throwing.
        Assert.True(SyncServer.GetSyncServer(server.ID).IsNew);
    }

    [Fact]
    public void Clean_object_is_not_written_again()
    {
        SyncServer server = NewServer("first");
        // The row is changed behind the object's back, then Description is set to its current
        // value; Save leaving the row alone shows that an unchanged value does not make the object
        // dirty.
        Db.Exec("syncmain", "UPDATE syncserver SET description = 'changed elsewhere'");
        server.Description = "first";
        server.Save();
        Assert.Equal("changed elsewhere", Db.Rows("syncmain", "SELECT description FROM syncserver").Single());
    }

    [Fact]
    public void SyncTable_and_SyncColumn_are_inserted_updated_and_deleted()
    {
        SyncTable table = SyncTable.NewSyncTable();
        // No syncserver row with ID 7 is ever created, so saving a table needs no matching server
        // row.
        table.SyncServerID = 7;
        table.TableName = "items";
        table = table.Save();
        SyncColumn column = SyncColumn.NewSyncColumn();
        column.TableID = table.ID;
        column.ColumnName = "name";
        column = column.Save();

        // Reloading the table brings its columns along through SyncColumns.
        table = SyncTable.GetSyncTable(table.ID);
        Assert.Equal("name", table.SyncColumns.Single().ColumnName);
        table.RemoteTableName = "remote_items";
        table.Save();
        column = SyncColumn.GetSyncColumn(column.ID);
        column.RemoteColumnName = "remote_name";
        column.Save();
        Assert.Equal(new[] { "7|items|remote_items" }, Db.Rows("syncmain", "SELECT syncserverid, tablename, remotetablename FROM synctable"));
        Assert.Equal(new[] { table.ID + "|name|remote_name" }, Db.Rows("syncmain", "SELECT tableid, columnname, remotecolumnname FROM synccolumn"));

        column.Delete();
        column.Save();
        table.Delete();
        table.Save();
        Assert.Empty(Db.Rows("syncmain", "SELECT id FROM synctable UNION ALL SELECT id FROM synccolumn"));
    }

    [Fact]
    public void SyncServer_saves_its_tables_and_their_columns()
    {
        // Neither SyncServerID nor TableID is set here; saving the server must fill them in, as
        // the ids checked below show.
        SyncServer server = SyncServer.NewSyncServer();
        server.Description = "first";
        SyncTable table = SyncTable.NewSyncTable();
        table.TableName = "items";
        SyncColumn column = SyncColumn.NewSyncColumn();
        column.ColumnName = "name";
        table.SyncColumns.Add(column);
        server.SyncTables.Add(table);
        server.Save();

        // The server is read back fresh, so the second Save changes stored children instead of
        // inserting them.
        server = SyncServers.GetSyncServers().Single();
        server.SyncTables.Single().RemoteTableName = "remote_items";
        server.SyncTables.Single().SyncColumns.Single().RemoteColumnName = "remote_name";
        server.Save();
        Assert.Equal(new[] { server.ID + "|items|remote_items" }, Db.Rows("syncmain", "SELECT syncserverid, tablename, remotetablename FROM synctable"));
        Assert.Equal(new[] { table.ID + "|name|remote_name" }, Db.Rows("syncmain", "SELECT tableid, columnname, remotecolumnname FROM synccolumn"));
    }

    [Fact]
    public void SyncServers_come_with_their_own_tables_and_columns()
    {
        int[] ids = { NewServer("first").ID, NewServer("second").ID };
        foreach (int id in ids)
        {
            SyncTable table = SyncTable.NewSyncTable();
            table.SyncServerID = id;
            table.TableName = "table" + id;
            table = table.Save();
            SyncColumn column = SyncColumn.NewSyncColumn();
            column.TableID = table.ID;
            column.ColumnName = "column" + id;
            column.Save();
        }

        SyncServers servers = SyncServers.GetSyncServers();
        // Servers come back in the order they were created here, each with only its own table and
        // column.
        Assert.Equal(new[] { "first", "second" }, servers.Select(s => s.Description));
        Assert.Equal("table" + ids[1] + ":column" + ids[1],
            string.Join(",", servers[1].SyncTables.Select(t => t.TableName + ":" + string.Join(",", t.SyncColumns.Select(c => c.ColumnName)))));
        // Objects loaded by GetSyncServers start out neither new nor dirty.
        Assert.False(servers[0].IsNew || servers[0].IsDirty);
    }
}
