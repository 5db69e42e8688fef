using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DALRetail
{
    /// <summary>
    /// One row of the SyncInfo table. A text field is null where its column is NULL.
    /// </summary>
    public class SyncInfo
    {
        public int ID { get; set; }
        public string XML { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// There is no user, password or database name here, so those Server settings have no column in
    /// this row.
    /// </summary>
    public class SyncServer
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public string IP { get; set; }
        public string Port { get; set; }
        public string InstanceName { get; set; }
        /// <summary>
        /// The query runs again on each enumeration, on this context's connection.
        /// </summary>
        public IEnumerable<SyncTable> SyncTables { get; set; }
    }

    public class SyncTable
    {
        public int ID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null when the column is NULL.
        /// </summary>
        public int? SyncServerID { get; set; }
        public string TableName { get; set; }
        public string RemoteTableName { get; set; }
        public IEnumerable<SyncColumn> SyncColumns { get; set; }
    }

    public class SyncColumn
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public int? TableID { get; set; }
        public string ColumnName { get; set; }
        public string RemoteColumnName { get; set; }
    }

    /// <summary>
    /// The sync setup in the main database (schema: RetailSchema.sql). Each table property reads
    /// its rows when it is read; SyncServer.SyncTables and SyncTable.SyncColumns read theirs when
    /// they are enumerated, so the context must still be open then. The Add methods hand back the
    /// new key through their ref argument.
    /// </summary>
    public class RetailDataContext : IDisposable
    {
        /// <summary>
        /// One connection, opened in the constructor, serves every query and stays open until
        /// Dispose.
        /// </summary>
        private readonly SqlConnection connection;

        /// <summary>
        /// Because the connection opens here, building the context fails at once on a bad
        /// connection string or an unreachable server.
        /// </summary>
        public RetailDataContext(string connectionString)
        {
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        public IEnumerable<SyncInfo> SyncInfos
        {
            // ORDER BY ID puts the lowest ID first, and that is the row SyncInfo.DataPortal_Fetch
            // takes.
            get { return Query("SELECT ID, XML, Description FROM SyncInfo ORDER BY ID", r => new SyncInfo { ID = r.GetInt32(0), XML = Text(r, 1), Description = Text(r, 2) }); }
        }

        public IEnumerable<SyncServer> SyncServers
        {
            get
            {
                return Query("SELECT ID, Description, IP, Port, InstanceName FROM SyncServer ORDER BY ID", r =>
                {
                    int id = r.GetInt32(0);
                    return new SyncServer
                    {
                        ID = id, Description = Text(r, 1), IP = Text(r, 2), Port = Text(r, 3), InstanceName = Text(r, 4),
                        SyncTables = Deferred(() => Tables("WHERE SyncServerID = @ID", "@ID", id))
                    };
                });
            }
        }

        public IEnumerable<SyncTable> SyncTables
        {
            // An empty filter returns every table of every server.
            get { return Tables(""); }
        }

        public IEnumerable<SyncColumn> SyncColumns
        {
            get { return Columns(""); }
        }

        /// <summary>
        /// where is joined into the SQL text as it stands, so it must be a fixed fragment. Values
        /// go only through namesAndValues.
        /// </summary>
        private List<SyncTable> Tables(string where, params object[] namesAndValues)
        {
            return Query("SELECT ID, Description, SyncServerID, TableName, RemoteTableName FROM SyncTable " + where + " ORDER BY ID", r =>
            {
                int id = r.GetInt32(0);
                return new SyncTable
                {
                    ID = id, Description = Text(r, 1), SyncServerID = Number(r, 2), TableName = Text(r, 3), RemoteTableName = Text(r, 4),
                    SyncColumns = Deferred(() => Columns("WHERE TableID = @ID", "@ID", id))
                };
            }, namesAndValues);
        }

        private List<SyncColumn> Columns(string where, params object[] namesAndValues)
        {
            return Query("SELECT ID, Description, TableID, ColumnName, RemoteColumnName FROM SyncColumn " + where + " ORDER BY ID", r => new SyncColumn
            {
                ID = r.GetInt32(0), Description = Text(r, 1), TableID = Number(r, 2), ColumnName = Text(r, 3), RemoteColumnName = Text(r, 4)
            }, namesAndValues);
        }

        /// <summary>
        /// iD becomes null when SCOPE_IDENTITY yields no value.
        /// </summary>
        public void AddSyncInfo(string xML, string description, ref int? iD)
        {
            iD = Insert("INSERT INTO SyncInfo (XML, Description) VALUES (@XML, @Description)", "@XML", xML, "@Description", description);
        }

        public void UpdateSyncInfo(int? iD, string xML, string description)
        {
            // Parameters are matched by name, so passing @ID first does not matter.
            Execute("UPDATE SyncInfo SET XML = @XML, Description = @Description WHERE ID = @ID", "@ID", iD, "@XML", xML, "@Description", description);
        }

        public void AddSyncServer(string description, string iP, string port, string instanceName, ref int? iD)
        {
            iD = Insert("INSERT INTO SyncServer (Description, IP, Port, InstanceName) VALUES (@Description, @IP, @Port, @InstanceName)",
                "@Description", description, "@IP", iP, "@Port", port, "@InstanceName", instanceName);
        }

        public void UpdateSyncServer(int? iD, string description, string iP, string port, string instanceName)
        {
            Execute("UPDATE SyncServer SET Description = @Description, IP = @IP, Port = @Port, InstanceName = @InstanceName WHERE ID = @ID",
                "@ID", iD, "@Description", description, "@IP", iP, "@Port", port, "@InstanceName", instanceName);
        }

        /// <summary>
        /// This statement deletes no SyncTable rows.
        /// </summary>
        public void DeleteSyncServer(int? iD)
        {
            Execute("DELETE FROM SyncServer WHERE ID = @ID", "@ID", iD);
        }

        public void AddSyncTable(string description, int? syncServerID, string tableName, string remoteTableName, ref int? iD)
        {
            iD = Insert("INSERT INTO SyncTable (Description, SyncServerID, TableName, RemoteTableName) VALUES (@Description, @SyncServerID, @TableName, @RemoteTableName)",
                "@Description", description, "@SyncServerID", syncServerID, "@TableName", tableName, "@RemoteTableName", remoteTableName);
        }

        public void UpdateSyncTable(int? iD, string description, int? syncServerID, string tableName, string remoteTableName)
        {
            Execute("UPDATE SyncTable SET Description = @Description, SyncServerID = @SyncServerID, TableName = @TableName, RemoteTableName = @RemoteTableName WHERE ID = @ID",
                "@ID", iD, "@Description", description, "@SyncServerID", syncServerID, "@TableName", tableName, "@RemoteTableName", remoteTableName);
        }

        public void DeleteSyncTable(int? iD)
        {
            Execute("DELETE FROM SyncTable WHERE ID = @ID", "@ID", iD);
        }

        public void AddSyncColumn(string description, int? tableID, string columnName, string remoteColumnName, ref int? iD)
        {
            iD = Insert("INSERT INTO SyncColumn (Description, TableID, ColumnName, RemoteColumnName) VALUES (@Description, @TableID, @ColumnName, @RemoteColumnName)",
                "@Description", description, "@TableID", tableID, "@ColumnName", columnName, "@RemoteColumnName", remoteColumnName);
        }

        public void UpdateSyncColumn(int? iD, string description, int? tableID, string columnName, string remoteColumnName)
        {
            Execute("UPDATE SyncColumn SET Description = @Description, TableID = @TableID, ColumnName = @ColumnName, RemoteColumnName = @RemoteColumnName WHERE ID = @ID",
                "@ID", iD, "@Description", description, "@TableID", tableID, "@ColumnName", columnName, "@RemoteColumnName", remoteColumnName);
        }

        public void DeleteSyncColumn(int? iD)
        {
            Execute("DELETE FROM SyncColumn WHERE ID = @ID", "@ID", iD);
        }

        private SqlCommand Command(string sql, object[] namesAndValues)
        {
            SqlCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            // namesAndValues alternates name and value: element 0 is a name and element 1 its
            // value, and so on. An odd count throws on the last index, and a null value is sent as
            // DBNull so the parameter goes as NULL.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                cmd.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1] ?? DBNull.Value);
            return cmd;
        }

        private void Execute(string sql, params object[] namesAndValues)
        {
            Command(sql, namesAndValues).ExecuteNonQuery();
        }

        private int? Insert(string sql, params object[] namesAndValues)
        {
            // SCOPE_IDENTITY returns the identity made by this insert in this scope, not one made
            // by a trigger. The CAST turns it from decimal into int.
            object id = Command(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", namesAndValues).ExecuteScalar();
            // Convert.ToInt32 accepts whatever numeric type the scalar arrives as.
            return id == null || id is DBNull ? (int?)null : Convert.ToInt32(id);
        }

        /// <summary>
        /// Reads all rows before returning, so that a row's associations can query on the same
        /// connection afterwards.
        /// </summary>
        private List<T> Query<T>(string sql, Func<SqlDataReader, T> row, params object[] namesAndValues)
        {
            var rows = new List<T>();
            // The reader is disposed before this returns. SQL Server allows one open reader per
            // connection unless MARS is on, so a Deferred query can run only after this one
            // closes.
            using (SqlDataReader r = Command(sql, namesAndValues).ExecuteReader())
            {
                while (r.Read())
                    rows.Add(row(r));
            }
            return rows;
        }

        /// <summary>
        /// The iterator does not call query until enumeration starts, and calls it again on every
        /// enumeration, so each pass goes to the database.
        /// </summary>
        private static IEnumerable<T> Deferred<T>(Func<List<T>> query)
        {
            foreach (T item in query())
                yield return item;
        }

        /// <summary>
        /// A NULL column becomes null, not an empty string.
        /// </summary>
        private static string Text(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        private static int? Number(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? (int?)null : r.GetInt32(i);
        }
    }
}
