using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Sync.Library;

namespace WindowsFormsApplication6
{
    /// <summary>
    /// Sync provider over the main database. Each table's adapter calls stored procedures named
    /// after the table. Table and column name mappings come from the SyncTables passed in, and
    /// parameter types, sizes and the key come from the stored scope configuration.
    /// </summary>
    public class CustomProvider : DbSyncProvider
    {
        private SqlSyncProviderScopeConfiguration _configuration;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CustomProvider(string scopeName, SyncTables tables)
        {
            //  Connection to the main SQL Server database.
            this.Connection =
                new SqlConnection(Settings.ConnStringMain);

            //  Set the scope name.
            this.ScopeName = scopeName;

            //  Load scope configuration.
            this.LoadScopeConfig(scopeName);


            // Adapters are built only after LoadScopeConfig because CreateAdapter reads
            // _configuration. Each table passed in needs a matching entry in that configuration.
            foreach (SyncTable table in tables)
            {
                this.SyncAdapters.Add(this.CreateAdapter(table));
            }

            // Scope-level commands that all table adapters share.
            this.LoadSelectNewTimestampCommand();
            this.LoadSelectOverlappingScopesCommand();
            this.LoadSelectScopeInfoCommand();
            this.LoadSelectTableMaxTimestampsCommand();
            this.LoadUpdateScopeCleanupTimestampCommand();
            this.LoadUpdateScopeInfoCommand();
        }

        /// <summary>
        /// Initialize SELECT command used for getting information about a scope.
        /// </summary>
        private void LoadSelectScopeInfoCommand()
        {
            // The returned scope_timestamp is the value UpdateScopeInfoCommand later compares when
            // it checks concurrency.
            var command = new SqlCommand();
            command.CommandType = CommandType.Text;
            command.CommandText =
                "SELECT scope_id, scope_local_id, scope_sync_knowledge, scope_tombstone_cleanup_knowledge, scope_timestamp " +
                "FROM scope_info WHERE scope_name = @sync_scope_name";
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);

            this.SelectScopeInfoCommand = command;
        }

        /// <summary>
        /// Initialize UPDATE command used for updating information about cleanup timestamp in scope info table.
        /// </summary>
        private void LoadUpdateScopeCleanupTimestampCommand()
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.Text;
            // Only moves the cleanup timestamp forward: the row is updated when the stored value
            // is null or smaller. For example, stored 500 and new 400 gives @sync_row_count 0;
            // stored 400 and new 500 gives 1.
            command.CommandText =
                "UPDATE  scope_info " +
                "set  scope_cleanup_timestamp = @sync_scope_cleanup_timestamp " +
                "WHERE scope_name = @sync_scope_name " +
                "AND(scope_cleanup_timestamp is null " +
                "or scope_cleanup_timestamp <  @sync_scope_cleanup_timestamp); " +
                "SET @sync_row_count = @@rowcount";
            command.Parameters.Add("@sync_scope_cleanup_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;

            this.UpdateScopeCleanupTimestampCommand = command;
        }

        /// <summary>
        /// Initialize UPDATE command used for updating informatin about the scope in the scope info table.
        /// </summary>
        private void LoadUpdateScopeInfoCommand()
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.Text;
            // With @sync_check_concurrency at 0 the update always applies. Otherwise it applies
            // only while scope_timestamp still equals the value read earlier, and a change in
            // between leaves @sync_row_count at 0.
            command.CommandText =
                "UPDATE  scope_info " +
                "SET scope_sync_knowledge = @sync_scope_knowledge, " +
                "scope_tombstone_cleanup_knowledge = @sync_scope_cleanup_knowledge " +
                "WHERE scope_name = @sync_scope_name " +
                "AND  ( @sync_check_concurrency = 0 or scope_timestamp = @sync_scope_timestamp); " +
                "SET @sync_row_count = @@rowcount";
            command.Parameters.Add("@sync_scope_knowledge", SqlDbType.VarBinary, 10000);
            command.Parameters.Add("@sync_scope_cleanup_knowledge", SqlDbType.VarBinary, 10000);
            command.Parameters.Add("@sync_scope_name", SqlDbType.NVarChar, 100);
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;

            this.UpdateScopeInfoCommand = command;
        }

        /// <summary>
        /// Initialize command used for selecting overlapping scopes.
        /// </summary>
        private void LoadSelectOverlappingScopesCommand()
        { 

        }

        /// <summary>
        /// Initialize SELECT command for getting a new timestamp for synchronization.
        /// </summary>
        private void LoadSelectNewTimestampCommand()
        {
            var command = new SqlCommand();            
            var parameterName = "@sync_new_timestamp";
            // min_active_rowversion() is the lowest rowversion still held by an open transaction.
            // Subtracting 1 keeps the new timestamp below every uncommitted change, so those rows
            // are picked up in a later pass. For example, active minimum 1001 gives 1000.
            command.CommandText =
                "SELECT " + parameterName + " = min_active_rowversion() - 1";
            
            // Returned as an 8-byte rowversion value, not a bigint.
            command.Parameters.Add(parameterName, SqlDbType.Timestamp);
            command.Parameters[parameterName].Direction = ParameterDirection.Output;

            this.SelectNewTimestampCommand = command;
        }

        /// <summary>
        /// Initialize SELECT command used for getting table max timestamps.
        /// </summary>
        private void LoadSelectTableMaxTimestampsCommand()
        {

        }

        /// <summary>
        /// Loads a scope configuration from a blob in the scope_config table.
        /// </summary>
        /// <param name="scopeName"></param>
        private void LoadScopeConfig(string scopeName)
        {
            // Uses its own short-lived connection, separate from this.Connection. If no scope row
            // matches, _configuration is left unset.
            using (var conn = new SqlConnection(Settings.ConnStringMain))
            {
                conn.Open();
                var selectConfigCMD = conn.CreateCommand();

                
                selectConfigCMD.CommandType = CommandType.Text;
                // The configuration is reached through scope_info.scope_config_id, and only the
                // first matching row is read.
                selectConfigCMD.CommandText =
                    @" SELECT config_data
                                       FROM scope_info
                                         INNER JOIN scope_config
                                         ON scope_info.scope_config_id = scope_config.config_id
                                       WHERE scope_name = @ScopeName";

                selectConfigCMD.Parameters.AddWithValue("@ScopeName", scopeName);

                using (var reader = selectConfigCMD.ExecuteReader())
                {
                    // deserialize the config info into the _configuration obj
                    if (reader.Read())
                    {
                        // config_data must hold the configuration as XML text that XmlSerializer
                        // can read into SqlSyncProviderScopeConfiguration.
                        System.IO.StringReader strreader = new System.IO.StringReader(reader.GetString(0));
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(SqlSyncProviderScopeConfiguration));

                        _configuration = (SqlSyncProviderScopeConfiguration)serializer.Deserialize(strreader);
                        strreader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Create a DbSyncAdapter for a specified table by parsing the scope configuration file.
        /// </summary>
        /// <param name="table">The table to create a DbSyncAdapter for</param>
        /// <returns>DbSyncAdapter for the specified table</returns>
        private DbSyncAdapter CreateAdapter(SyncTable table)
        {
            // The adapter pairs the local table name with RemoteTableName, and each column mapping
            // pairs a local with a remote column name.
            var mappedTable = new DbSyncAdapter(table.TableName, table.RemoteTableName);

            foreach (SyncColumn c in table.SyncColumns)
            {
                DbSyncColumnMapping col = new DbSyncColumnMapping(c.ColumnName, c.RemoteColumnName);
                mappedTable.ColumnMappings.Add(col);
            }
            // The configuration is looked up by the local table name, not the remote one.
            var adapter = GetAdapter(_configuration.AdapterConfigurations, table.TableName);

            // Only the first key column is used, so a composite key contributes a single row-id
            // column.
            var primaryKey = GetPrimaryKey(adapter.Columns);

            if (primaryKey != null)
                mappedTable.RowIdColumns.Add(primaryKey.UnquotedName);

            mappedTable.SelectIncrementalChangesCommand = GetSelectIncrementalChangesCommand(adapter);
            mappedTable.InsertCommand = GetInsertCommand(adapter);
            mappedTable.UpdateCommand = GetUpdateCommand(adapter);
            mappedTable.DeleteCommand = GetDeleteCommand(adapter, primaryKey);
            mappedTable.SelectRowCommand = GetSelectRowCommand(adapter, primaryKey);
            mappedTable.InsertMetadataCommand = GetInsertMetadataCommand(adapter, primaryKey);
            mappedTable.UpdateMetadataCommand = GetUpdateMetadataCommand(adapter, primaryKey);
            mappedTable.DeleteMetadataCommand = GetDeleteMetadataCommand(adapter, primaryKey);
            return mappedTable;
        }

        /// <summary>
        /// Return the first column whose "IsPrimaryKey" is true.
        /// </summary>
        private DbSyncColumnDescription GetPrimaryKey(System.Collections.ObjectModel.Collection<DbSyncColumnDescription> columns)
        {
            // Returns null when no column is marked as key.
            return columns.Where(i => i.IsPrimaryKey).FirstOrDefault();
        }

        /// <summary>
        /// Configuration table names are bracketed, so the plain name is wrapped before comparing,
        /// and both sides are lower-cased. For example, "Orders" matches "[orders]" or "[ORDERS]"
        /// but not "[dbo].[Orders]". Returns null when nothing matches.
        /// </summary>
        private SqlSyncProviderAdapterConfiguration GetAdapter(System.Collections.ObjectModel.Collection<SqlSyncProviderAdapterConfiguration> adapters, string tableName)
        {
            tableName = "[" + tableName.ToLower() + "]";
            foreach (SqlSyncProviderAdapterConfiguration adapter in adapters)
            {
                if (adapter.TableName.ToLower() == tableName)
                    return adapter;
            }

            return null;
        }

        /// <summary>
        /// Create the INSERT command for a table's corresponding sp_ins procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this sp_ins for</param>
        /// <returns>SqlCommand that will call the sp_ins procedure</returns>
        private SqlCommand GetInsertCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            // Every procedure name drops the brackets around the configured name and adds a
            // suffix. For example, "[Orders]" becomes "[dbo].Orders_insert". The same rule gives
            // _update, _delete, _selectchanges, _selectrow and the metadata procedures.
            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_insert";

            foreach (DbSyncColumnDescription clientColumn in adapter.Columns)
            {
                // Each configured column becomes a parameter bound to its source column by
                // UnquotedName, so the row being applied supplies the values.
                command.Parameters.Add(clientColumn.ParameterName, GetColumnType(clientColumn), GetColumnSize(clientColumn), clientColumn.UnquotedName);
            }

            // The sync runtime reads @sync_row_count to learn whether the row was applied.
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Create the SELCT command for a table's corresponding sp_selch procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this sp_selch for</param>
        /// <returns>SqlCommmand that will call the sp_selch procedure</returns>
        private SqlCommand GetSelectIncrementalChangesCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_selectchanges";

            // Takes no column parameters; the procedure returns the changed rows itself, and the
            // runtime supplies these scope and timestamp values.
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_restore_count", SqlDbType.Int);

            return command;
        }

        /// <summary>
        /// Create the UPDATE command for a table's corresponding sp_upd procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this command for</param>
        /// <returns>SqlCommand that will call the sp_upd procedure</returns>
        private SqlCommand GetUpdateCommand(SqlSyncProviderAdapterConfiguration adapter)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_update";

            foreach (DbSyncColumnDescription clientColumn in adapter.Columns)
            {
                command.Parameters.Add(clientColumn.ParameterName, GetColumnType(clientColumn), GetColumnSize(clientColumn), clientColumn.UnquotedName);
            }

            // The sync runtime fills the @sync_ parameters; @sync_force_write is used when a
            // conflicting change is applied anyway.
            command.Parameters.Add("@sync_force_write", SqlDbType.Int);
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;
            return command;
        }

        /// <summary>
        /// Create the DELETE command for a table's corresponding sp_del procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this command for</param>
        /// <returns>SqlCommand that will call the sp_del procedure></returns>
        private SqlCommand GetDeleteCommand(SqlSyncProviderAdapterConfiguration adapter, DbSyncColumnDescription primaryKey)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_delete";

            // Only the key column identifies the row to delete; no other column values are sent.
            command.Parameters.Add(primaryKey.ParameterName, GetColumnType(primaryKey), GetColumnSize(primaryKey), primaryKey.UnquotedName);
            command.Parameters.Add("@sync_force_write", SqlDbType.Int);
            command.Parameters.Add("@sync_min_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;

            return command;
        }

        /// <summary>
        /// Create the SELCT command for a table's corresponding sp_selrow procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this sp_selrow for</param>
        /// <returns>SqlCommmand that will call the sp_selrow procedure</returns>
        private SqlCommand GetSelectRowCommand(SqlSyncProviderAdapterConfiguration adapter, DbSyncColumnDescription primaryKey)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_selectrow";

            command.Parameters.Add("@" + primaryKey.ParameterName, GetColumnType(primaryKey), GetColumnSize(primaryKey), primaryKey.UnquotedName);
            command.Parameters.Add("@sync_scope_local_id", SqlDbType.Int);
            command.Parameters.Add("@sync_scope_restore_count", SqlDbType.Int);

            return command;
        }

        /// <summary>
        /// Create the INSERT command for a table's corresponding sp_InsMetadata procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this command for</param>
        /// <returns>SqlCommand that will call sp_InsMetadata</returns>
        private SqlCommand GetInsertMetadataCommand(SqlSyncProviderAdapterConfiguration adapter, DbSyncColumnDescription primaryKey)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_insertmetadata";

            // Metadata procedures take the key plus the peer keys and timestamps the runtime fills
            // for each row; no data columns are passed.
            command.Parameters.Add("@" + primaryKey.ParameterName, GetColumnType(primaryKey), GetColumnSize(primaryKey), primaryKey.UnquotedName);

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
        /// Create the UPDATE command for a table's corresponding sp_UpdMetadata procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this command for</param>
        /// <returns>SqlCommand that will call sp_UpdMetadata</returns>
        private SqlCommand GetUpdateMetadataCommand(SqlSyncProviderAdapterConfiguration adapter, DbSyncColumnDescription primaryKey)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_updatemetadata";
            // Same parameter set as the insert-metadata command, so both procedures must accept
            // identical parameters.
            command.Parameters.Add("@" + primaryKey.ParameterName, GetColumnType(primaryKey), GetColumnSize(primaryKey), primaryKey.UnquotedName);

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
        /// Create the DELETE command for a table's corresponding sp_DelMetadata procedure.
        /// </summary>
        /// <param name="adapter">Adapter to create this command for</param>
        /// <returns>SqlCommand that will call sp_DelMetadata</returns>
        private SqlCommand GetDeleteMetadataCommand(SqlSyncProviderAdapterConfiguration adapter, DbSyncColumnDescription primaryKey)
        {
            var command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;

            command.CommandText = "[dbo]." + adapter.TableName.Trim(new char[] { '[', ']' }) + "_deletemetadata";

            // Deleting metadata needs only the key, the concurrency flag and the row timestamp.
            command.Parameters.Add("@" + primaryKey.ParameterName, GetColumnType(primaryKey), GetColumnSize(primaryKey), primaryKey.UnquotedName);
            command.Parameters.Add("@sync_check_concurrency", SqlDbType.Int);
            command.Parameters.Add("@sync_row_timestamp", SqlDbType.BigInt);
            command.Parameters.Add("@sync_row_count", SqlDbType.Int).Direction = ParameterDirection.Output;

            return command;
        }

        private SqlDbType GetColumnType(DbSyncColumnDescription column)
        {
            // Configured type names are parsed case-insensitively into SqlDbType, for example
            // "nvarchar" to NVarChar. A name with no matching member throws ArgumentException.
            return (SqlDbType)System.Enum.Parse(typeof(SqlDbType), column.Type, true);
        }

        private int GetColumnSize(DbSyncColumnDescription column)
        {
            // A missing size becomes 0, which lets ADO.NET infer the size from the value, and
            // "max" (nvarchar(max), varbinary(max)) becomes -1, ADO.NET's size for those.
            return string.Equals(column.Size, "max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(column.Size ?? "0");
        }
    }

}
