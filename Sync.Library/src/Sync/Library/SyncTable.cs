/*
 * Maps one local table to a remote table name under a sync server, and owns the list of column
 * mappings for it. Fetching a table builds its SyncColumns from the row's SyncColumns association.
 * The fetch can run by ID through the data portal or from a row a SyncTables list already loaded.
 * Saving writes the table row first and then calls SaveSyncColumns, which stamps the table's ID
 * onto each column and saves it, so a new table's columns receive the key just generated. All
 * reads and writes open a RetailDataContext from Settings.ConnStringMain.
 */
using System;
using Csla;
using Csla.Data;
using System.Linq;
using System.Linq.Expressions;
using DALRetail;

namespace Sync.Library
{
    [Serializable]
    public class SyncTable : BusinessBase<SyncTable>
    {

        /// <summary>
        /// A registered managed property holding the column list, so CSLA's field manager can tell
        /// whether it has been loaded.
        /// </summary>
        public static PropertyInfo<SyncColumns> SyncColumnsProperty = RegisterProperty<SyncColumns>(new PropertyInfo<SyncColumns>("SyncColumns"));
        public SyncColumns SyncColumns
        {
            get
            {
                // On the first read with no list loaded, an empty one from NewSyncColumns is
                // stored, so a new table always has a list to add columns to; Fetch loads the list
                // directly instead.
                if (!(FieldManager.FieldExists(SyncColumnsProperty)))
                    LoadProperty<SyncColumns>(SyncColumnsProperty, Sync.Library.SyncColumns.NewSyncColumns());
                return GetProperty<SyncColumns>(SyncColumnsProperty);
            }
        }


        #region Business Properties
        private Int32 iD = 0;
        private string description = "";
        /// <summary>
        /// Filled from the row, or assigned by the owning SyncServer before it saves this table.
        /// </summary>
        private Int32 syncServerID = 0;
        private string tableName = "";
        private string remoteTableName = "";

        public Int32 ID
        {
            get
            {
                return iD;
            }
        }

        public string Description
        {
            get 
            { 
                return description; 
            }  
            set
            {
                // Only a differing value is stored and reported through PropertyHasChanged,
                // marking the table dirty for the next Save.
                if (!description.Equals(value))
                {
                    description = value;
                    PropertyHasChanged("Description");
                }
            }
        }

        public Int32 SyncServerID
        {
            get 
            { 
                return syncServerID; 
            }  
            set
            {
                if (!syncServerID.Equals(value))
                {
                    syncServerID = value;
                    PropertyHasChanged("SyncServerID");
                }
            }
        }

        public string TableName
        {
            get 
            { 
                return tableName; 
            }  
            set
            {
                if (!tableName.Equals(value))
                {
                    tableName = value;
                    PropertyHasChanged("TableName");
                }
            }
        }

        public string RemoteTableName
        {
            get 
            { 
                return remoteTableName; 
            }  
            set
            {
                if (!remoteTableName.Equals(value))
                {
                    remoteTableName = value;
                    PropertyHasChanged("RemoteTableName");
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Private so creation goes through the factories and the data portal.
        /// </summary>
        private SyncTable()
        { }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncTable"/> object.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncTable"/> object.</returns>
        public static SyncTable NewSyncTable()
        {
            return DataPortal.Create<SyncTable>(new Criteria());
        }
   
        /// <summary>
        /// Factory method. Loads a <see cref="SyncTable"/> object, based on the given parameters.
        /// </summary>
        /// <param name="iD">The ID parameter of the SyncTable to fetch.</param>
        /// <returns>A reference to the fetched <see cref="SyncTable"/> object.</returns>
        public static SyncTable GetSyncTable(Int32 iD)
        {
            return DataPortal.Fetch<SyncTable>(new Criteria(iD));
        }

        /// <summary>
        /// Builds the table from an already loaded row without a query; SyncTables uses it for each
        /// row it receives.
        /// </summary>
        public static SyncTable GetSyncTable(DALRetail.SyncTable data)
        {
            SyncTable obj = new SyncTable();
            obj.Fetch(data);
            return obj;
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Load defaults for the <see cref="SyncTable"/> object.
        /// </summary>
        protected override void DataPortal_Create()
        {
        }

        /// <summary>
        /// Loads a <see cref="SyncTable"/> object from the database, based on given criteria.
        /// </summary>
        /// <param name="criteria">The Criteria.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            Criteria crit = (Criteria)criteria;
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                var data = (from d in ctx.DataContext.SyncTables
                            where d.ID == crit.ID
                            select d).FirstOrDefault();
                // No matching row leaves the defaults and marks the table new, so Save will insert
                // it.
                if (data != null)
                    Fetch(data);
                else
                    MarkNew();
            }
        }

        private void Fetch(DALRetail.SyncTable data)
        {
            if (data == null) return;
                iD = data.ID;
                description = data.Description;
                // A null SyncServerID in the row becomes 0.
                syncServerID = data.SyncServerID ?? default(int);
                tableName = data.TableName;
                remoteTableName = data.RemoteTableName;
                // The column list is rebuilt from the row's SyncColumns association, each entry
                // copied by SyncColumn.GetSyncColumn and marked old.
                LoadProperty<SyncColumns>(SyncColumnsProperty, SyncColumns.GetSyncColumns(data.SyncColumns.ToArray()));
            MarkOld();
        }

        /// <summary>
        /// Inserts a new <see cref="SyncTable"/> object in the database.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                int? new_ID = 0;
                // new_ID returns the generated key; if it stays null, ID becomes 0.
                ctx.DataContext.AddSyncTable(description, syncServerID, tableName, remoteTableName, ref  new_ID);
                iD = new_ID ?? default(int);
                MarkOld();
            }
            // Columns are saved only after the insert because each needs the new table ID; saving
            // them first would give new columns TableID 0.
            SaveSyncColumns();
        }

        /// <summary>
        /// Saves each of the table's columns under its ID; a column marked deleted is deleted and
        /// leaves the list.
        /// </summary>
        private void SaveSyncColumns()
        {
            // Enumerates a copy because deleted columns are removed from the list inside the loop.
            foreach (SyncColumn column in SyncColumns.ToList())
            {
                // A column marked deleted leaves the list but is still saved below, and saving a
                // deleted object deletes its row.
                if (column.IsDeleted) SyncColumns.Remove(column);
                // Every column gets this table's ID; for a column already holding it, the setter
                // changes nothing and leaves it clean.
                column.TableID = iD;
                column.Save();
            }
        }

        /// <summary>
        /// Updates in the database all changes made to the <see cref="SyncTable"/> object.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                ctx.DataContext.UpdateSyncTable(iD, description, syncServerID, tableName, remoteTableName);
                MarkOld();
            }
            // Columns are saved after the table row, so a changed or new column is written with
            // the current table ID.
            SaveSyncColumns();
        }

        protected override void DataPortal_DeleteSelf()
        {
            // Deletes this table's row by its own ID; its columns are not saved or deleted here.
            DataPortal_Delete(new Criteria(iD));
        }

        protected override void DataPortal_Delete(object criteria)
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // The iD field, not the criteria, selects the row to delete.
                ctx.DataContext.DeleteSyncTable(iD);
            }
        }

        #endregion

        #region Criteria
        
        [Serializable]
        private class Criteria
        {
            /// <summary>
            /// Zero for NewSyncTable; the requested key for GetSyncTable(iD).
            /// </summary>
            public int ID;
        
            public Criteria()
            {}
        
            public Criteria(int iD)
            {
                this.ID = iD;
            }
        }
        
        #endregion
        
    }
}
