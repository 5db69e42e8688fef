/*
 * Provisions SQL Server databases for Microsoft Sync Framework and builds SqlSyncProvider objects
 * for them. ConfigureScope first calls RemoveScope, which drops each listed table's tracking
 * table, triggers and procedures and the scope's rows. Then, if the scope no longer exists, it
 * describes every table in TablesToSync with its ticked columns and applies the provisioning.
 * TablesToSync must be set before ConfigureScope, since both steps enumerate it.
 * ConfigureSqlSyncProvider only pairs a new connection with a scope name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Sync.Library;

namespace WindowsFormsApplication6
{
    public class Provider
    {
        public List<string> Tables;
        /// <summary>
        /// Null until a caller assigns it; ConfigureScope and RemoveScope both enumerate it.
        /// </summary>
        public IEnumerable<Table> TablesToSync;
        public Provider()
        {
            Tables = new List<string>();
        }

        /// <summary>
        /// Example: with scope "Areas1" and one ticked table Orders whose ticked columns are Id and
        /// Name, the Orders tracking objects and any "Areas1" scope rows are removed. Orders is
        /// then described with Id and Name only and provisioned again.
        /// </summary>
        public void ConfigureScope(string connString, string scopeName)
        {
            SqlConnection cn = new SqlConnection(connString);

            // RemoveScope runs its commands on this connection, so it has to be open here. It is
            // closed again even where RemoveScope fails.
            cn.Open();
            try
            {
                RemoveScope(cn, scopeName, "");
            }
            finally
            {
                cn.Close();
            }

            SqlSyncScopeProvisioning subConfig = new SqlSyncScopeProvisioning();

            //check if Scope already exist for this Database
            //if doesn't exist the create it
            if (!subConfig.ScopeExists(scopeName, cn))
            {
                DbSyncScopeDescription scopeDesc = new DbSyncScopeDescription(scopeName);
                foreach (Table table in TablesToSync)
                {
                    //add columns
                    List<string> syncTableColumns = table.Columns.Where(i => i.Selected == true).Select(i => i.Name).ToList();
                    // The table's schema is read from the database through cn, limited to the
                    // ticked column names, so table.Name must match a table there.
                    DbSyncTableDescription tableDesc = SqlSyncDescriptionBuilder.GetDescriptionForTable(table.Name, new System.Collections.ObjectModel.Collection<string>(syncTableColumns), cn);
                    scopeDesc.Tables.Add(tableDesc);
                }
                subConfig.PopulateFromScopeDescription(scopeDesc);

                // With these options, existing tables are reused and Apply makes again the
                // procedures, triggers and tracking tables that RemoveScope dropped.
                subConfig.SetCreateTableDefault(DbSyncCreationOption.CreateOrUseExisting);
                subConfig.SetCreateProceduresDefault(DbSyncCreationOption.CreateOrUseExisting);
                subConfig.SetCreateTriggersDefault(DbSyncCreationOption.CreateOrUseExisting);
                subConfig.SetCreateTrackingTableDefault(DbSyncCreationOption.CreateOrUseExisting);
                subConfig.SetPopulateTrackingTableDefault(DbSyncCreationOption.CreateOrUseExisting);
                // Skip means no extra procedures are made for an additional scope on a table that
                // is already provisioned.
                subConfig.SetCreateProceduresForAdditionalScopeDefault(DbSyncCreationOption.Skip);
                // Apply writes the whole provisioning to the database behind cn.
                subConfig.Apply(cn);
            }
        }

        /// <summary>
        /// Each call makes a new SqlConnection. Nothing is opened here and the scope is not
        /// checked.
        /// </summary>
        public SqlSyncProvider ConfigureSqlSyncProvider(string connString, string scopeName)
        {
            SqlSyncProvider prov = new SqlSyncProvider();

            prov.Connection = new SqlConnection(connString);
            prov.ScopeName = scopeName;
            return prov;
        }

        private string GetConnectionString(string hostName, string dbName)
        {
            SqlConnectionStringBuilder csBuilder = new
                SqlConnectionStringBuilder();
            // Set the properties for the data source.
            csBuilder.DataSource = hostName;
            csBuilder.InitialCatalog = dbName;
            csBuilder.UserID = "sa";
            csBuilder.Password = "<password>";
            // ConnectTimeout is in seconds, so an attempt to connect gives up after one second.
            csBuilder.ConnectTimeout = 1;
            return csBuilder.ToString();
        }

        /// <summary>
        /// Conn must be open. For each table it drops the tracking table, the three triggers and
        /// the eight procedures named after it in schema dbo, and IF EXISTS guards each drop so
        /// objects already gone are skipped. The scope's rows are deleted after all tables are
        /// handled.
        /// </summary>
        private void RemoveScope(SqlConnection Conn, string scopeName,
            string prefix)
        {
            SqlCommand cmdDropTrackingTable;
            SqlCommand cmdDropTriggers;
            SqlCommand cmdDropProcedures;
            SqlCommand cmdSelectScope;
            SqlDataReader dr;

            Guid scopeConfigurationId;

            SqlCommand cmdDelete;

                foreach (Table table in TablesToSync)
                {
                    // The name goes inside brackets, so "]" is doubled, and the literal form also
                    // doubles "'" for the N'...' string passed to OBJECT_ID. Example: a]b'c
                    // becomes a]]b'c as an identifier and a]]b''c as a literal.
                    string tableName = table.Name.Replace("]", "]]");
                    string tableLiteral = tableName.Replace("'", "''");

                    cmdDropTrackingTable = new SqlCommand(@"
      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_tracking]') AND type in (N'U'))
      DROP TABLE [dbo].[" + tableName + @"_tracking]", Conn);
                    cmdDropTrackingTable.ExecuteNonQuery();

                    cmdDropTriggers = new SqlCommand(@"
      IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_delete_trigger]'))
      DROP TRIGGER [dbo].[" + tableName + @"_delete_trigger];

      IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_insert_trigger]'))
      DROP TRIGGER [dbo].[" + tableName + @"_insert_trigger];

      IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_update_trigger]'))
      DROP TRIGGER [dbo].[" + tableName + @"_update_trigger];
    ", Conn);
                    cmdDropTriggers.ExecuteNonQuery();

                    cmdDropProcedures = new SqlCommand(@"
      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_delete]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_delete];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_deletemetadata]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_deletemetadata];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_insert]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_insert];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_insertmetadata]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_insertmetadata];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_selectchanges]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_selectchanges];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_selectrow]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_selectrow];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_update]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_update];

      IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tableLiteral + @"_updatemetadata]') AND type in (N'P', N'PC'))
      DROP PROCEDURE [dbo].[" + tableName + @"_updatemetadata];
    ", Conn);
                    cmdDropProcedures.ExecuteNonQuery();

                }


            // The database name is bracketed with "]" doubled, and the scope name is passed as a
            // parameter. A null name becomes DBNull, which matches no row, so nothing is deleted.
            cmdSelectScope = new SqlCommand(@"
      USE [" + Conn.Database.Replace("]", "]]") + @"]
      SELECT scope_config_id FROM scope_info WHERE scope_name = @scopeName", Conn);
            cmdSelectScope.Parameters.AddWithValue("@scopeName", (object)scopeName ?? DBNull.Value);
            dr = cmdSelectScope.ExecuteReader();
            // Only the first matching row is read. The reader is closed before the delete runs,
            // because a connection without multiple active result sets cannot run another command
            // while a reader on it is open.
            if (dr.HasRows)
            {
                dr.Read();
                scopeConfigurationId = dr.GetGuid(0);
                dr.Close();
                // The Guid's string form holds only hex digits and hyphens, so it fits inside the
                // quoted literal. The scope_info and scope_config rows with that id are deleted in
                // one batch.
                cmdDelete = new SqlCommand(@"
        DELETE FROM scope_info WHERE scope_config_id = '" + scopeConfigurationId + @"';
        DELETE FROM scope_config WHERE config_id = '" + scopeConfigurationId + @"';
      ", Conn);
                cmdDelete.ExecuteNonQuery();
            }

        }
    }
}
