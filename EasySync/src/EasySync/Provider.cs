using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Sync.Library;

namespace EasySync
{
    /// <summary>
    /// Provisions a sync scope from a server's tables, on the main database under their own names
    /// or on the server's database under their remote names, and builds providers for that scope.
    /// </summary>
    public class Provider
    {
        /// <summary>
        /// A server's tables; each holds only the columns that it syncs, so all of them are
        /// described. Must be set before ConfigureScope.
        /// </summary>
        public IEnumerable<Table> TablesToSync;

        /// <summary>
        /// Rebuilds the scope on one database: isMain true for the main database (the tables' and
        /// columns' Name), false for a server's (their RemoteName, or Name where that is empty).
        /// </summary>
        public void ConfigureScope(string connString, string scopeName, bool isMain)
        {
            SqlConnection cn = new SqlConnection(connString);
            cn.Open();
            RemoveScope(cn, scopeName);
            cn.Close();

            SqlSyncScopeProvisioning subConfig = new SqlSyncScopeProvisioning();
            if (!subConfig.ScopeExists(scopeName, cn))
            {
                DbSyncScopeDescription scopeDesc = new DbSyncScopeDescription(scopeName);
                foreach (Table table in TablesToSync)
                {
                    var columns = new Collection<string>(table.Columns.Select(i => SideName(i.Name, i.RemoteName, isMain)).ToList());
                    scopeDesc.Tables.Add(SqlSyncDescriptionBuilder.GetDescriptionForTable(SideName(table.Name, table.RemoteName, isMain), columns, cn));
                }
                subConfig.PopulateFromScopeDescription(scopeDesc);

                // Existing tables are used; no procedures, triggers or tracking tables are made.
                subConfig.SetCreateTableDefault(DbSyncCreationOption.CreateOrUseExisting);
                subConfig.SetCreateProceduresDefault(DbSyncCreationOption.Skip);
                subConfig.SetCreateTriggersDefault(DbSyncCreationOption.Skip);
                subConfig.SetCreateTrackingTableDefault(DbSyncCreationOption.Skip);
                subConfig.SetPopulateTrackingTableDefault(DbSyncCreationOption.Skip);
                subConfig.SetCreateProceduresForAdditionalScopeDefault(DbSyncCreationOption.Skip);
                subConfig.Apply(cn);
            }
        }

        private static string SideName(string name, string remoteName, bool isMain)
        {
            return isMain || remoteName == "" ? name : remoteName;
        }

        public SqlSyncProvider ConfigureSqlSyncProvider(string connString, string scopeName)
        {
            SqlSyncProvider prov = new SqlSyncProvider();
            prov.Connection = new SqlConnection(connString);
            prov.ScopeName = scopeName;
            return prov;
        }

        /// <summary>Deletes the scope's rows from scope_info and scope_config; cn must be open.</summary>
        private void RemoveScope(SqlConnection cn, string scopeName)
        {
            SqlCommand cmd = new SqlCommand(@"
      DELETE FROM scope_config WHERE config_id IN (SELECT scope_config_id FROM scope_info WHERE scope_name = @scopeName);
      DELETE FROM scope_info WHERE scope_name = @scopeName", cn);
            cmd.Parameters.AddWithValue("@scopeName", scopeName);
            cmd.ExecuteNonQuery();
        }
    }
}
