// Stand-in for Microsoft's sync runtime (Microsoft.Synchronization.Data; not project code):
// providers, adapters and the scope description types. A provider reads rows through an adapter's
// SelectIncrementalChangesCommand and applies them through its UpdateCommand, then its
// InsertCommand where @sync_row_count (or the count of rows changed) says no row was updated.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace Microsoft.Synchronization.Data
{
    public enum DbSyncCreationOption { Skip, Create, CreateOrUseExisting }

    public class DbSyncColumnDescription
    {
        public string UnquotedName { get; set; }
        public string ParameterName { get; set; }
        /// <summary>A SqlDbType name.</summary>
        public string Type { get; set; }
        public string Size { get; set; }
        public bool IsPrimaryKey { get; set; }
    }

    public class DbSyncTableDescription
    {
        /// <summary>The bracketed name, such as [Orders].</summary>
        public string TableName { get; set; }
        public Collection<DbSyncColumnDescription> Columns { get; } = new Collection<DbSyncColumnDescription>();
    }

    public class DbSyncScopeDescription
    {
        public DbSyncScopeDescription(string scopeName) { ScopeName = scopeName; }

        public string ScopeName { get; }
        public Collection<DbSyncTableDescription> Tables { get; } = new Collection<DbSyncTableDescription>();
    }

    public class DbSyncColumnMapping
    {
        public DbSyncColumnMapping(string localName, string remoteName)
        {
            LocalName = localName;
            RemoteName = remoteName;
        }

        public string LocalName { get; }
        public string RemoteName { get; }
    }

    public class DbSyncAdapter
    {
        public DbSyncAdapter(string tableName, string remoteTableName)
        {
            TableName = tableName;
            RemoteTableName = remoteTableName;
        }

        public string TableName { get; }
        public string RemoteTableName { get; }
        public Collection<DbSyncColumnMapping> ColumnMappings { get; } = new Collection<DbSyncColumnMapping>();
        public Collection<string> RowIdColumns { get; } = new Collection<string>();
        public IDbCommand SelectIncrementalChangesCommand { get; set; }
        public IDbCommand InsertCommand { get; set; }
        public IDbCommand UpdateCommand { get; set; }
        public IDbCommand DeleteCommand { get; set; }
        public IDbCommand SelectRowCommand { get; set; }
        public IDbCommand InsertMetadataCommand { get; set; }
        public IDbCommand UpdateMetadataCommand { get; set; }
        public IDbCommand DeleteMetadataCommand { get; set; }
    }

    public class DbSyncTableProgress
    {
        internal DbSyncTableProgress(string tableName) { TableName = tableName; }

        public string TableName { get; }
        public int Inserts { get; internal set; }
        public int Updates { get; internal set; }
        public int Deletes { get; internal set; }
        public int ChangesApplied => Inserts + Updates + Deletes;
        public int ChangesFailed { get; internal set; }
    }

    public class DbSyncProgressEventArgs : EventArgs
    {
        internal DbSyncProgressEventArgs(DbSyncTableProgress tableProgress) { TableProgress = tableProgress; }

        public DbSyncTableProgress TableProgress { get; }
    }

    public class DbSyncConflict
    {
        internal DbSyncConflict(string errorMessage) { ErrorMessage = errorMessage; }

        public string ErrorMessage { get; }
    }

    public class DbApplyChangeFailedEventArgs : EventArgs
    {
        internal DbApplyChangeFailedEventArgs(DbSyncConflict conflict) { Conflict = conflict; }

        public DbSyncConflict Conflict { get; }
    }

    public class DbSyncProvider : SyncProvider
    {
        private bool opened;

        public IDbConnection Connection { get; set; }
        public string ScopeName { get; set; }
        public SyncProviderPosition SyncProviderPosition { get; set; }
        public Collection<DbSyncAdapter> SyncAdapters { get; } = new Collection<DbSyncAdapter>();
        public IDbCommand SelectNewTimestampCommand { get; set; }
        public IDbCommand SelectScopeInfoCommand { get; set; }
        public IDbCommand UpdateScopeInfoCommand { get; set; }
        public IDbCommand UpdateScopeCleanupTimestampCommand { get; set; }
        public IDbCommand SelectTableMaxTimestampsCommand { get; set; }

        public event EventHandler<DbApplyChangeFailedEventArgs> ApplyChangeFailed;
        public event EventHandler<DbSyncProgressEventArgs> SyncProgress;

        internal virtual void BeginSession()
        {
            opened = Connection.State != ConnectionState.Open;
            if (opened) Connection.Open();
        }

        internal void EndSession()
        {
            if (opened) Connection.Close();
            opened = false;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>This side's adapter for the table that another side's adapter names.</summary>
        internal DbSyncAdapter Match(DbSyncAdapter other) =>
            SyncAdapters.FirstOrDefault(a => Same(a.RemoteTableName, other.TableName) || Same(a.TableName, other.RemoteTableName));

        /// <summary>
        /// Runs a command on this side's connection. Parameters with a source column take the row's
        /// value, and the other @sync_ inputs 0: no sync knowledge is kept, so every session starts
        /// from timestamp 0 and forces no write.
        /// </summary>
        IDbCommand Prepare(IDbCommand command, IDictionary<string, object> row)
        {
            command.Connection = Connection;
            foreach (IDataParameter p in command.Parameters)
            {
                if (p.Direction != ParameterDirection.Input) continue;
                if (!string.IsNullOrEmpty(p.SourceColumn))
                    p.Value = row.TryGetValue(p.SourceColumn, out object value) ? value : DBNull.Value;
                else if (p.ParameterName.StartsWith("@sync_", StringComparison.OrdinalIgnoreCase))
                    p.Value = 0;
            }
            return command;
        }

        /// <summary>The rows of a table, named as the other side's mappings know them.</summary>
        internal List<Dictionary<string, object>> SelectChanges(DbSyncAdapter adapter)
        {
            var rows = new List<Dictionary<string, object>>();
            using (IDataReader reader = Prepare(adapter.SelectIncrementalChangesCommand, null).ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        DbSyncColumnMapping mapping = adapter.ColumnMappings.FirstOrDefault(m => Same(m.LocalName, name));
                        row[mapping != null ? mapping.RemoteName : name] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        internal DbSyncTableProgress ApplyChanges(DbSyncAdapter adapter, List<Dictionary<string, object>> rows)
        {
            var progress = new DbSyncTableProgress(adapter.TableName);
            foreach (Dictionary<string, object> sent in rows)
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> column in sent)
                {
                    DbSyncColumnMapping mapping = adapter.ColumnMappings.FirstOrDefault(m => Same(m.RemoteName, column.Key));
                    row[mapping != null ? mapping.LocalName : column.Key] = column.Value;
                }
                try
                {
                    if (Apply(adapter.UpdateCommand, row) > 0)
                        progress.Updates++;
                    else if (Apply(adapter.InsertCommand, row) > 0)
                        progress.Inserts++;
                    else
                        throw new DataException("No row was inserted into " + adapter.TableName + ".");
                }
                catch (Exception ex)
                {
                    progress.ChangesFailed++;
                    ApplyChangeFailed?.Invoke(this, new DbApplyChangeFailedEventArgs(new DbSyncConflict(ex.Message)));
                }
            }
            SyncProgress?.Invoke(this, new DbSyncProgressEventArgs(progress));
            return progress;
        }

        int Apply(IDbCommand command, IDictionary<string, object> row)
        {
            if (command == null) return 0;
            int count = Prepare(command, row).ExecuteNonQuery();
            foreach (IDataParameter p in command.Parameters)
                if (Same(p.ParameterName, "@sync_row_count"))
                    return Convert.ToInt32(p.Value);
            return count;
        }
    }
}
