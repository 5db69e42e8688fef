// Stand-in for Microsoft's sync runtime (Microsoft.Synchronization.Data; not project code):
// providers, adapters and the scope description types. A provider reads rows through an adapter's
// SelectIncrementalChangesCommand and keeps, in its scope's scope_info row (scope_sync_knowledge),
// what each table held when the last sync ended; it sends the rows inserted or changed since and
// the keys deleted since, keyed by the adapter's RowIdColumns (every row where nothing is kept). It
// applies a row through its UpdateCommand, then its InsertCommand where @sync_row_count (or the
// count of rows changed) says no row was updated, and a deleted key through its DeleteCommand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Synchronization.Data.SqlServer;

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
        /// <summary>What each table of the scope held when the last sync ended, one DataTable a table.</summary>
        private DataSet known;
        /// <summary>The tables and keys of the rows that this session wrote on this side.</summary>
        private HashSet<string> written;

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
            written = new HashSet<string>();
            known = new DataSet();
            if (Database.Command(Connection, "SELECT scope_sync_knowledge FROM scope_info WHERE scope_name = @name",
                "@name", ScopeName).ExecuteScalar() is string xml)
                known.ReadXml(new StringReader(xml), XmlReadMode.ReadSchema);
        }

        /// <summary>Keeps what each table of this side's adapters holds now, as the session ends well.</summary>
        internal void KeepTables()
        {
            foreach (DbSyncAdapter adapter in SyncAdapters)
            {
                if (known.Tables.Contains(adapter.TableName)) known.Tables.Remove(adapter.TableName);
                known.Tables.Add(Read(adapter));
            }
            var text = new StringWriter();
            known.WriteXml(text, XmlWriteMode.WriteSchema);
            Database.Command(Connection, "UPDATE scope_info SET scope_sync_knowledge = @knowledge WHERE scope_name = @name",
                "@knowledge", text.ToString(), "@name", ScopeName).ExecuteNonQuery();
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
        /// value, and the other @sync_ inputs 0: the stand-in keeps no timestamps and forces no
        /// write.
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

        /// <summary>The rows of a table as this side names them, in a DataTable named as the adapter's table.</summary>
        DataTable Read(DbSyncAdapter adapter)
        {
            var table = new DataTable(adapter.TableName);
            using (IDataReader reader = Prepare(adapter.SelectIncrementalChangesCommand, null).ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        static Dictionary<string, object> Values(DataRow row) =>
            row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c], StringComparer.OrdinalIgnoreCase);

        /// <summary>The table and key of a row as this side names them; a table without key columns is keyed by all.</summary>
        static string Key(DbSyncAdapter adapter, Dictionary<string, object> row) =>
            adapter.TableName + "\u001e" + string.Join("\u001f", (adapter.RowIdColumns.Count > 0 ? adapter.RowIdColumns : (IEnumerable<string>)row.Keys)
                .Select(c => Convert.ToString(row[c], CultureInfo.InvariantCulture)));

        /// <summary>
        /// The rows of a table inserted or changed since the last sync and the keys deleted since,
        /// named as the other side's mappings know them; rows that this session wrote here are left
        /// out, so a two-way session does not send them back.
        /// </summary>
        internal List<(Dictionary<string, object> Row, bool Deleted)> SelectChanges(DbSyncAdapter adapter)
        {
            var kept = new Dictionary<string, Dictionary<string, object>>();
            if (known.Tables.Contains(adapter.TableName))
                foreach (DataRow row in known.Tables[adapter.TableName].Rows)
                {
                    Dictionary<string, object> values = Values(row);
                    kept[Key(adapter, values)] = values;
                }

            var changes = new List<(Dictionary<string, object>, bool)>();
            foreach (DataRow now in Read(adapter).Rows)
            {
                Dictionary<string, object> row = Values(now);
                string key = Key(adapter, row);
                bool same = kept.TryGetValue(key, out Dictionary<string, object> old) &&
                    row.All(c => old.ContainsKey(c.Key) && StructuralComparisons.StructuralEqualityComparer.Equals(c.Value, old[c.Key]));
                kept.Remove(key);
                if (!same && !written.Contains(key)) changes.Add((Rename(adapter, row, true), false));
            }
            foreach (KeyValuePair<string, Dictionary<string, object>> gone in kept)
                if (!written.Contains(gone.Key)) changes.Add((Rename(adapter, gone.Value, true), true));
            return changes;
        }

        /// <summary>A row with its columns renamed through the adapter's mappings: to the other side's names, or back to this side's.</summary>
        static Dictionary<string, object> Rename(DbSyncAdapter adapter, Dictionary<string, object> row, bool toRemote)
        {
            var renamed = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> column in row)
            {
                DbSyncColumnMapping mapping = adapter.ColumnMappings.FirstOrDefault(m => Same(toRemote ? m.LocalName : m.RemoteName, column.Key));
                renamed[mapping == null ? column.Key : toRemote ? mapping.RemoteName : mapping.LocalName] = column.Value;
            }
            return renamed;
        }

        internal DbSyncTableProgress ApplyChanges(DbSyncAdapter adapter, List<(Dictionary<string, object> Row, bool Deleted)> changes)
        {
            var progress = new DbSyncTableProgress(adapter.TableName);
            foreach ((Dictionary<string, object> sent, bool deleted) in changes)
            {
                Dictionary<string, object> row = Rename(adapter, sent, false);
                try
                {
                    written.Add(Key(adapter, row));
                    if (deleted)
                    {
                        // A key that is already gone here is no failure.
                        if (Apply(adapter.DeleteCommand, row) > 0) progress.Deletes++;
                    }
                    else if (Apply(adapter.UpdateCommand, row) > 0)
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
