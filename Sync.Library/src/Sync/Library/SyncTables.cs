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
    /// Child list of a server's mapped tables; filled from a loaded row or created empty by
    /// SyncServer.
    /// </summary>
    [Serializable]
    public class SyncTables : BusinessListBase<SyncTables, SyncTable>
    {
        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncTables"/> collection.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncTables"/> collection.</returns>
        public static SyncTables NewSyncTables()
        {
            // Gives an empty list for a new server; DataPortal_Create adds nothing.
            return DataPortal.Create<SyncTables>(new Criteria());
        }
        #endregion

        #region Constructor

        private SyncTables()
        { /* require use of factory method */ }
        #endregion

        #region Data Access

        /// <summary>
        /// Create a new <see cref="SyncTables"/> collection.
        /// </summary>
        protected override void DataPortal_Create()
        { /* nothing to do */ }
        #endregion

        #region Data Access - Fetch
        /// <summary>
        /// Internal, for SyncServer.Fetch; builds the list from rows already loaded, with no
        /// database call.
        /// </summary>
        internal static SyncTables GetSyncTables(DALRetail.SyncTable[] data)
        {
            SyncTables obj = new SyncTables();
            obj.LoadSyncTables(data);
            return obj;
        }

        private void LoadSyncTables(DALRetail.SyncTable[] data)
        {
            // Keeps the order of the array; an empty array gives an empty list.
            this.AddRange(from i in data
                          select SyncTable.GetSyncTable(i));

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
