/*
 * Maps one column of a synced table to its remote column name and links it to its table through
 * TableID, as a CSLA editable object. Instances come from NewSyncColumn, from GetSyncColumn(id),
 * which queries the SyncColumns rows by ID, or from GetSyncColumn(data), which copies a row a
 * parent already loaded. Save goes through the data portal to DataPortal_Insert, DataPortal_Update
 * or DataPortal_DeleteSelf. Each of these calls a RetailDataContext method opened with
 * Settings.ConnStringMain, so that string must be set first.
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
    public class SyncColumn : BusinessBase<SyncColumn>
    {

        #region Business Properties
        /// <summary>
        /// Set only by Fetch and DataPortal_Insert; it stays 0 on a new, unsaved column.
        /// </summary>
        private Int32 iD = 0;
        private string description = "";
        private Int32 tableID = 0;
        private string columnName = "";
        private string remoteColumnName = "";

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
                // Only a differing value is stored and passed to PropertyHasChanged, which marks
                // the object dirty so the next Save writes it; assigning the same text leaves it
                // clean.
                if (!description.Equals(value))
                {
                    description = value;
                    PropertyHasChanged("Description");
                }
            }
        }

        public Int32 TableID
        {
            get 
            { 
                return tableID; 
            }  
            set
            {
                // The owning SyncTable reassigns TableID before each column save, so a column
                // added to a new table gets that table's fresh ID.
                if (!tableID.Equals(value))
                {
                    tableID = value;
                    PropertyHasChanged("TableID");
                }
            }
        }

        public string ColumnName
        {
            get 
            { 
                return columnName; 
            }  
            set
            {
                if (!columnName.Equals(value))
                {
                    columnName = value;
                    PropertyHasChanged("ColumnName");
                }
            }
        }

        public string RemoteColumnName
        {
            get 
            { 
                return remoteColumnName; 
            }  
            set
            {
                if (!remoteColumnName.Equals(value))
                {
                    remoteColumnName = value;
                    PropertyHasChanged("RemoteColumnName");
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Private so callers use the factory methods, which let the data portal build and load the
        /// object.
        /// </summary>
        private SyncColumn()
        { }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncColumn"/> object.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncColumn"/> object.</returns>
        public static SyncColumn NewSyncColumn()
        {
            return DataPortal.Create<SyncColumn>(new Criteria());
        }
   
        /// <summary>
        /// Factory method. Loads a <see cref="SyncColumn"/> object, based on the given parameters.
        /// </summary>
        /// <param name="iD">The ID parameter of the SyncColumn to fetch.</param>
        /// <returns>A reference to the fetched <see cref="SyncColumn"/> object.</returns>
        public static SyncColumn GetSyncColumn(Int32 iD)
        {
            return DataPortal.Fetch<SyncColumn>(new Criteria(iD));
        }

        /// <summary>
        /// Copies a row already in memory, with no query; SyncColumns uses this to build a table's
        /// column list.
        /// </summary>
        public static SyncColumn GetSyncColumn(DALRetail.SyncColumn data)
        {
            SyncColumn obj = new SyncColumn();
            obj.Fetch(data);
            return obj;
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Loads a <see cref="SyncColumn"/> object from the database, based on given criteria.
        /// </summary>
        /// <param name="criteria">The Criteria.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            Criteria crit = (Criteria)criteria;
            // The false argument makes ContextManager treat ConnStringMain as a connection string
            // rather than a configuration name.
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                var data = (from d in ctx.DataContext.SyncColumns
                            where d.ID == crit.ID
                            select d).FirstOrDefault();
                // With no row for this ID the object keeps its defaults and is marked new, so a
                // later Save inserts instead of updating.
                if (data != null)
                    Fetch(data);
                else
                    MarkNew();
            }
        }

        private void Fetch(DALRetail.SyncColumn data)
        {
            // A null row leaves the object untouched and not marked old.
            if (data == null) return;
                iD = data.ID;
                description = data.Description;
                // The row's TableID may be null; null becomes 0.
                tableID = data.TableID ?? default(int);
                columnName = data.ColumnName;
                remoteColumnName = data.RemoteColumnName;
            // Marks the object as existing and clean, so Save issues an update rather than an
            // insert.
            MarkOld();
        }

        /// <summary>
        /// Inserts a new <see cref="SyncColumn"/> object in the database.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                int? new_ID = 0;
                // The insert call reports the new key through new_ID; a null result leaves ID as
                // 0.
                ctx.DataContext.AddSyncColumn(description, tableID, columnName, remoteColumnName, ref  new_ID);
                iD = new_ID ?? default(int);
                MarkOld();
            }
        }

        /// <summary>
        /// Updates in the database all changes made to the <see cref="SyncColumn"/> object.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                ctx.DataContext.UpdateSyncColumn(iD, description, tableID, columnName, remoteColumnName);
                MarkOld();
            }
        }

        protected override void DataPortal_DeleteSelf()
        {
            DataPortal_Delete(new Criteria(iD));
        }

        protected override void DataPortal_Delete(object criteria)
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // The row is chosen by the iD field, not by the criteria; when called from
                // DataPortal_DeleteSelf both hold the same value.
                ctx.DataContext.DeleteSyncColumn(iD);
            }
        }

        #endregion

        #region Criteria
        
        [Serializable]
        private class Criteria
        {
            /// <summary>
            /// Zero for NewSyncColumn; the requested key for GetSyncColumn(iD).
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
