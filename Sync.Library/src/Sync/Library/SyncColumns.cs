using System;
using Csla;
using Csla.Data;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DALRetail;

namespace Sync.Library
{
    /// <summary>
    /// Child list of a table's mapped columns; filled from a loaded row or created empty by
    /// SyncTable.
    /// </summary>
    [Serializable]
    public class SyncColumns : BusinessListBase<SyncColumns, SyncColumn>
    {
        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncColumns"/> collection.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncColumns"/> collection.</returns>
        public static SyncColumns NewSyncColumns()
        {
            // Gives an empty list for a new table; DataPortal_Create adds nothing.
            return DataPortal.Create<SyncColumns>(new Criteria());
        }
        #endregion

        #region Constructor

        private SyncColumns()
        { /* require use of factory method */ }
        #endregion

        #region Data Access

        /// <summary>
        /// Create a new <see cref="SyncColumns"/> collection.
        /// </summary>
        protected override void DataPortal_Create()
        { /* nothing to do */ }
        #endregion

        #region Data Access - Fetch
        /// <summary>
        /// Internal, for SyncTable.Fetch; builds the list from rows already loaded, with no
        /// database call.
        /// </summary>
        internal static SyncColumns GetSyncColumns(DALRetail.SyncColumn[] data)
        {
            SyncColumns obj = new SyncColumns();
            obj.LoadSyncColumns(data);
            return obj;
        }

        private void LoadSyncColumns(DALRetail.SyncColumn[] data)
        {
            // Keeps the order of the array; an empty array gives an empty list.
            this.AddRange(from i in data
                          select SyncColumn.GetSyncColumn(i));

        }

        #endregion

        #region Criteria
        
                private class Criteria
        {
            #region Constructors
            public Criteria()
            { }
            #endregion
        }
        #endregion
    }
}
