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
    /// Root list of every remote server in the main database, each loaded with its tables and
    /// columns.
    /// </summary>
    [Serializable]
    public class SyncServers : BusinessListBase<SyncServers, SyncServer>
    {
        #region Constructor

        private SyncServers()
        { /* require use of factory method */ }
        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Loads a <see cref="SyncServers"/> collection.
        /// </summary>
        /// <returns>A reference to the fetched <see cref="SyncServers"/> collection.</returns>
        public static SyncServers GetSyncServers()
        {
            // Criteria carries no filter, so every SyncServers row is loaded.
            return DataPortal.Fetch<SyncServers>(new Criteria());
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Loads a <see cref="SyncServers"/> collection from the database.
        /// </summary>
        /// <param name="criteria">The criteria is current <see cref="Criteria"/> object.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
               // Each row is turned into a SyncServer as AddRange runs the query, while the data
               // context is still open; the child lists read their associations then too.
               var q = from i in ctx.DataContext.SyncServers
                          select SyncServer.GetSyncServer(i);
               this.AddRange(q);
            }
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
