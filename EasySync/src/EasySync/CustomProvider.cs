/*
 * Builds a Sync Framework DbSyncProvider for one provisioned scope in a SQL Server database, with
 * every table and scope command set up in code. The constructor first reads the scope's stored XML
 * configuration over its own short-lived connection. It then makes one DbSyncAdapter per
 * Sync.Library table, looking up that table's column descriptions in the configuration to bind its
 * stored procedures. Last, it sets the scope-level text commands against scope_info and the
 * *_tracking tables. An isRemote flag picks which of each table's two names this database uses,
 * and the order in which names are paired.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Sync.Library;

namespace EasySync
{
    /// <summary>
    /// Each instance serves one scope on one database. All commands are built once in the
    /// constructor and none are rebuilt afterwards, so a changed scope configuration needs a new
    /// instance.
    /// </summary>
    public class CustomProvider : DbSyncProvider
    {
        /// <summary>
        /// The scope configuration deserialized by LoadScopeConfig. CreateAdapter reads it once for
        /// each table. It stays null if the scope row is not found.
        /// </summary>
        SqlSyncProviderScopeConfiguration _configuration;

        public CustomProvider(string sqlConnString, string scopeName, Tables tables, bool isRemote)
        {
            // Set first, because LoadSelectTableMaxTimestampsCommand reads SyncProviderPosition to
            // choose table names.
            if (!isRemote)
                SyncProviderPosition = Microsoft.Synchronization.SyncProviderPosition.Local;
            else
                SyncProviderPosition = Microsoft.Synchronization.SyncProviderPosition.Remote;
            // The provider's own connection is only created here. The configuration query below
            // opens a separate one.
            Connection = new SqlConnection(sqlConnString);
            ScopeName = scopeName;
            // Must run before the adapter loop, since CreateAdapter reads _configuration. A
            // scopeName with no scope_info row leaves it null, and the loop then cannot look up
            // any table.
            LoadScopeConfig(sqlConnString, scopeName);
            foreach (var table in tables)
            {
                // Adapters are added in the order the Tables collection enumerates.
                SyncAdapters.Add(CreateAdapter(table, isRemote));
            }
            // These scope-level commands don't depend on each other. Only the max-timestamps
            // command needs the table list.
            LoadSelectNewTimestampCommand();
            LoadSelectOverlappingScopesCommand();
            LoadSelectScopeInfoCommand();
            LoadSelectTableMaxTimestampsCommand(tables);
            LoadUpdateScopeCleanupTimestampCommand();
            LoadUpdateScopeInfoCommand();
        }
        private void LoadSelectScopeInfoCommand()
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;
            command.CommandText =
            "SELECT scope_id, scope_local_id, scope_sync_knowledge, scope_tombstone_cleanup_knowledge, "
            + "scope_timestamp FROM scope_info WHERE scope_name = @sync_scope_name";
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);
            this.SelectScopeInfoCommand = command;
        }
        private void LoadUpdateScopeCleanupTimestampCommand()
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = "UPDATE  scope_info "
               + "set " +
            " scope_cleanup_timestamp = @sync_scope_cleanup_timestamp " +
            "WHERE scope_name = @sync_scope_name AND" + "(scope_cleanup_timestamp is null" +
            " or scope_cleanup_timestamp <  @sync_scope_cleanup_timestamp); SET @sync_row_count = @@rowcount";
            command.Parameters.Add("@sync_scope_cleanup_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);
            // Returned through SET @sync_row_count = @@rowcount, so the caller learns whether the
            // WHERE clause matched.
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            this.UpdateScopeCleanupTimestampCommand = command;
        }
        /// <summary>
        /// Writes new knowledge, cleanup knowledge and scope id for the named scope.
        /// </summary>
        private void LoadUpdateScopeInfoCommand()
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;
            // With @sync_check_concurrency nonzero, the row is updated only if scope_timestamp
            // still equals the value read earlier. A row count of 0 then means the scope changed
            // in between. With it 0, the update always applies.
            command.CommandText = "UPDATE  scope_info " + "SET scope_sync_knowledge = @sync_scope_knowledge, scope_id = @sync_scope_id, " + "scope_tombstone_cleanup_knowledge = @sync_scope_cleanup_knowledge " + "WHERE scope_name = @sync_scope_name AND  " + "( @sync_check_concurrency = 0 or scope_timestamp = @sync_scope_timestamp); SET @sync_row_count = @@rowcount";
            // Knowledge parameters are declared as VarBinary of 10000 bytes.
            command.Parameters.Add("@sync_scope_knowledge", SqlDbType.VarBinary, 10000);
            command.Parameters.Add("@sync_scope_cleanup_knowledge", SqlDbType.VarBinary, 10000);
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_id", SqlDbType.UniqueIdentifier);
            command.Parameters.Add("@sync_scope_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            this.UpdateScopeInfoCommand = command;
        }

        private void LoadSelectOverlappingScopesCommand()
        {
        }

        /// <summary>
        /// CommandType is left at its default, Text.
        /// </summary>
        private void LoadSelectNewTimestampCommand()
        {
            SqlCommand command = new SqlCommand();
            const string timestamp = "@sync_new_timestamp";

            // min_active_rowversion() gives the lowest rowversion still held by an open
            // transaction. One less is therefore a point at which every earlier change is
            // committed, e.g. 1001 active gives 1000.
            command.CommandText = "SELECT " + timestamp + " = min_active_rowversion() - 1";
            // Declared as SqlDbType.Timestamp, an 8-byte binary, while the other commands pass
            // timestamps as BigInt.
            command.Parameters.Add(timestamp, SqlDbType.Timestamp);
            command.Parameters[timestamp].Direction = ParameterDirection.Output;
            this.SelectNewTimestampCommand = command;
        }

        /// <summary>
        /// Concatenates one SELECT per table into a single UNION query that returns a table_name
        /// and max_timestamp row per table. For tables A and B the text is " SELECT 'A' AS
        /// table_name, MAX(local_update_peer_timestamp) AS max_timestamp FROM A_tracking  UNION
        /// SELECT 'B' ... FROM B_tracking ". An empty table list leaves CommandText empty.
        /// </summary>
        private void LoadSelectTableMaxTimestampsCommand(Tables tables)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;
            int i = 0;
            foreach (Sync.Library.Table table in tables)
            {
                i++;
                // The name is written as a string literal, so single quotes are doubled, e.g.
                // O'Brien becomes 'O''Brien'. The tracking table is the table name plus
                // "_tracking", e.g. Orders_tracking. A remote provider's tables, like its adapters,
                // go by RemoteName, or Name where that is empty.
                string tableName = (SyncProviderPosition == Microsoft.Synchronization.SyncProviderPosition.Remote && table.RemoteName != "") ? table.RemoteName : table.Name;
                command.CommandText +=
                    " SELECT '"
                    + tableName.Replace("'", "''") + "' AS table_name, MAX(local_update_peer_timestamp) AS max_timestamp FROM " + tableName +
                    "_tracking ";
                // i counts tables already written, so UNION goes between entries and never after
                // the last one.
                if (i < tables.Count)
                    command.CommandText += " UNION ";
            }
            this.SelectTableMaxTimestampsCommand = command;
        }

        /// <summary>
        /// Reads the config_data XML joined to the scope through scope_config_id and deserializes
        /// it into SqlSyncProviderScopeConfiguration. It uses its own connection, disposed at the
        /// end, and leaves the provider's Connection untouched.
        /// </summary>
        private void LoadScopeConfig(string sqlConnString, string scopeName)
        {
            using (SqlConnection conn = new SqlConnection(sqlConnString))
            {
                conn.Open();
                SqlCommand command = conn.CreateCommand();
                command.CommandType = CommandType.Text;
                command.CommandText =
                    @" SELECT config_data
                                       FROM scope_info
                                         INNER JOIN scope_config
                                         ON scope_info.scope_config_id = scope_config.config_id
                                       WHERE scope_name = @ScopeName";

                command.Parameters.AddWithValue("@ScopeName", scopeName);

                using (SqlDataReader sqlReader = command.ExecuteReader())
                {
                    // Only the first matching row is read. With none, _configuration is not
                    // assigned.
                    if (sqlReader.Read())
                    {
                        // Column 0 must be non-null text holding the serialized configuration.
                        // GetString cannot read a NULL.
                        StringReader sr = new StringReader(sqlReader.GetString(0));
                        XmlSerializer xs = new XmlSerializer(typeof(SqlSyncProviderScopeConfiguration));
                        this._configuration = (SqlSyncProviderScopeConfiguration)xs.Deserialize(sr);
                        sr.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds one table's adapter: name pairing, column mappings, row-id columns and eight
        /// stored-procedure commands taken from the scope configuration.
        /// </summary>
        private DbSyncAdapter CreateAdapter(Sync.Library.Table table, bool isRemote)
        {
            // The name this database uses, which is also the key for the configuration lookup.
            // Local is always Name; remote is RemoteName, or Name when RemoteName is empty.
            string tableName = table.Name;
            if (isRemote)
                tableName = (table.RemoteName == "") ? table.Name : table.RemoteName;


            DbSyncAdapter adapter;
            // Each side lists its own table name first and the other side's second. With Name
            // "Orders" and RemoteName "Orders2", a local adapter gets ("Orders", "Orders2") and a
            // remote one gets ("Orders2", "Orders"). An empty RemoteName gives the same name on
            // both sides.
            if(!isRemote)
                adapter = new DbSyncAdapter(table.Name, (table.RemoteName == "") ? table.Name : table.RemoteName);
            else
                adapter = new DbSyncAdapter((table.RemoteName == "") ? table.Name : table.RemoteName, table.Name);
            // Column mappings follow the same rule, pairing each column's Name and RemoteName in
            // an order that depends on the side.
            foreach (var col in table.Columns)
            {
                if(!isRemote)
                    adapter.ColumnMappings.Add(new DbSyncColumnMapping(col.Name, (col.RemoteName == "") ? col.Name : col.RemoteName)
                    );
                else
                    adapter.ColumnMappings.Add(new DbSyncColumnMapping((col.RemoteName == "") ? col.Name : col.RemoteName, col.Name)
                    );
            }
            // Every table passed in must appear in the scope configuration under this database's
            // name. Otherwise GetAdapter returns null and reading configuration.Columns fails.
            var configuration = GetAdapter(this._configuration.AdapterConfigurations, tableName);
            DbSyncColumnDescription[] primaryKeyColumns = GetPrimaryKey(configuration.Columns);
            // Key columns become the adapter's row id columns, in configuration order.
            if (primaryKeyColumns != null && primaryKeyColumns.Length > 0)
            {
                foreach (var primaryKeyColumn in primaryKeyColumns)
                    adapter.RowIdColumns.Add(primaryKeyColumn.UnquotedName);
            }
            // Insert and update bind every configured column. Delete, select-row and the three
            // metadata commands bind only the key columns.
            adapter.SelectIncrementalChangesCommand = GetSelectIncrementalChangesCommand(configuration);
            adapter.InsertCommand = GetInsertCommand(configuration);
            adapter.UpdateCommand = GetUpdateCommand(configuration);
            adapter.DeleteCommand = GetDeleteCommand(configuration, primaryKeyColumns);
            adapter.SelectRowCommand = GetSelectRowCommand(configuration, primaryKeyColumns);
            adapter.InsertMetadataCommand = GetInsertMetadataCommand(configuration, primaryKeyColumns);
            adapter.UpdateMetadataCommand = GetUpdateMetadataCommand(configuration, primaryKeyColumns);
            adapter.DeleteMetadataCommand = GetDeleteMetadataCommand(configuration, primaryKeyColumns);
            return adapter;
        }

        /// <summary>
        /// Returns the columns flagged IsPrimaryKey, in their configuration order. A table with no
        /// key gives an empty array, not null.
        /// </summary>
        DbSyncColumnDescription[] GetPrimaryKey(Collection<DbSyncColumnDescription> columns)
        {
            var pkeyColumns = from i in columns where i.IsPrimaryKey == true select i;
            return pkeyColumns.ToArray();
        }

        /// <summary>
        /// Helper method for accessing adapter configuration
        /// </summary>
        /// <param name="adapters">Configuration adapters</param>
        /// <param name="tableName">Specific adapter</param>
        /// <returns>Configuration adapter for specific table</returns>
        SqlSyncProviderAdapterConfiguration GetAdapter(Collection<SqlSyncProviderAdapterConfiguration> adapters,
                                                    string tableName)
        {
            // Configuration names are stored bracketed, so "Orders" becomes "[orders]" and matches
            // "[Orders]" in any case. A schema-qualified entry such as "[dbo].[Orders]" would not
            // match.
            tableName = "[" + tableName.ToLower() + "]";
            foreach (SqlSyncProviderAdapterConfiguration adapter in adapters)
            {
                // The first matching entry wins.
                if (adapter.TableName.ToLower() == tableName)
                    return adapter;
            }
            return null;
        }

        /// <summary>
        /// Calls the table's insert procedure. For "[Orders]", Trim drops the outer brackets and
        /// gives "[dbo].Orders_insert".
        /// </summary>
        private SqlCommand GetInsertCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;
            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_insert";

            // The fourth argument is the source column, so each parameter takes its value from the
            // row column of that unquoted name.
            foreach (DbSyncColumnDescription column in adapter.Columns)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }
            // Output parameter through which the procedure reports rows affected.
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Calls &lt;table&gt;_selectchanges with only the minimum timestamp, the scope's local id
        /// and its restore count, and no column parameters.
        /// </summary>
        private SqlCommand GetSelectIncrementalChangesCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_selectchanges";
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_restore_count", SqlDbType.Int);

            return command;
        }

        /// <summary>
        /// Calls &lt;table&gt;_update with every configured column.
        /// </summary>
        private SqlCommand GetUpdateCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_update";

            foreach (DbSyncColumnDescription column in adapter.Columns)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }
            // Adds a force-write flag and a minimum timestamp alongside the columns.
            command.Parameters.Add("@sync_force_write", SqlDbType.Int);
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Calls &lt;table&gt;_delete with the key columns plus the same force-write,
        /// minimum-timestamp and row-count parameters as update.
        /// </summary>
        private SqlCommand GetDeleteCommand(SqlSyncProviderAdapterConfiguration adapter,
          DbSyncColumnDescription[] primaryKeys)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_delete";

            // NOTE: For a delete action, typically you need to send only the key for a delete action
            foreach (DbSyncColumnDescription column in primaryKeys)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }

            command.Parameters.Add("@sync_force_write", SqlDbType.Int);
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Calls &lt;table&gt;_selectrow to read one row by key.
        /// </summary>
        private SqlCommand GetSelectRowCommand(SqlSyncProviderAdapterConfiguration adapter,
            DbSyncColumnDescription[] primaryKeys)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_selectrow";

            // NOTE: For a select action, typically you need to send only the key for a select action
            foreach (DbSyncColumnDescription column in primaryKeys)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }
            // Adds the scope's local id and restore count after the key columns.
            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_restore_count", SqlDbType.Int);

            return command;
        }

        private SqlCommand GetInsertMetadataCommand(SqlSyncProviderAdapterConfiguration adapter,
           DbSyncColumnDescription[] primaryKeys)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_insertmetadata";

            foreach (DbSyncColumnDescription column in primaryKeys)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }

            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_row_is_tombstone", SqlDbType.Int);
            command.Parameters.Add("@sync_create_peer_key", SqlDbType.Int);
            command.Parameters.Add("@sync_create_peer_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_update_peer_key", SqlDbType.Int);
            command.Parameters.Add("@sync_update_peer_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_row_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Takes the same parameter list as GetInsertMetadataCommand, but calls
        /// &lt;table&gt;_updatemetadata.
        /// </summary>
        private SqlCommand GetUpdateMetadataCommand(SqlSyncProviderAdapterConfiguration adapter,
           DbSyncColumnDescription[] primaryKeys)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_updatemetadata";

            foreach (DbSyncColumnDescription column in primaryKeys)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }

            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_row_is_tombstone", SqlDbType.Int);
            command.Parameters.Add("@sync_create_peer_key", SqlDbType.Int);
            command.Parameters.Add("@sync_create_peer_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_update_peer_key", SqlDbType.Int);
            command.Parameters.Add("@sync_update_peer_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_row_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Calls &lt;table&gt;_deletemetadata to drop a row's tracking entry by key.
        /// </summary>
        private SqlCommand GetDeleteMetadataCommand(SqlSyncProviderAdapterConfiguration adapter,
           DbSyncColumnDescription[] primaryKeys)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // NOTE: The correct owner name for stored procedures is *required*. The other parts (such as table names) are optional
            command.CommandText = "[dbo]." + adapter.TableName.Trim('[', ']') + "_deletemetadata";

            // NOTE: For a delete action, typically you need to send only the key for a delete action
            foreach (DbSyncColumnDescription column in primaryKeys)
            {
                command.Parameters.Add(column.ParameterName,
                    GetColumnType(column),
                    GetColumnSize(column),
                    column.UnquotedName);
            }
            // A nonzero @sync_check_concurrency asks the procedure to compare @sync_row_timestamp,
            // and the outcome is read from @sync_row_count.
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_row_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;

            return command;
        }

        /// <summary>
        /// Parses the configuration's type name as a SqlDbType member, ignoring case, so "nvarchar"
        /// gives NVarChar and "int" gives Int. A name with no matching member makes Enum.Parse
        /// throw ArgumentException.
        /// </summary>
        SqlDbType GetColumnType(DbSyncColumnDescription column)
        {
            return (SqlDbType)Enum.Parse(typeof(SqlDbType), column.Type, true);
        }

        /// <summary>
        /// Any Size other than null, a number or "max" makes int.Parse throw FormatException.
        /// </summary>
        int GetColumnSize(DbSyncColumnDescription column)
        {
            // A null Size becomes 0, "50" becomes 50, and "max" (nvarchar(max), varbinary(max))
            // becomes -1, ADO.NET's size for those.
            return string.Equals(column.Size, "max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(column.Size ?? "0");
        }
    }
}
