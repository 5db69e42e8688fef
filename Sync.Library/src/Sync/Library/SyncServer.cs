using System;
using Csla;
using Csla.Data;
using System.Linq;
using System.Linq.Expressions;
using DALRetail;

namespace Sync.Library
{
    /// <summary>
    /// Editable root for one remote server; owns its SyncTables child list, which loads with it
    /// from the main database.
    /// </summary>
    [Serializable]
    public class SyncServer : BusinessBase<SyncServer>
    {

        /// <summary>
        /// Registered as a managed field so CSLA tracks the child list's dirty and valid state
        /// through the parent.
        /// </summary>
        public static PropertyInfo<SyncTables> SyncTablesProperty = RegisterProperty<SyncTables>(new PropertyInfo<SyncTables>("SyncTables"));
        public SyncTables SyncTables
        {
            get
            {
                // Created on first read when no fetch loaded it, so a new server returns an empty
                // list rather than null.
                if (!(FieldManager.FieldExists(SyncTablesProperty)))
                    LoadProperty<SyncTables>(SyncTablesProperty, Sync.Library.SyncTables.NewSyncTables());
                return GetProperty<SyncTables>(SyncTablesProperty);
            }
        }


        #region Business Properties
        /// <summary>
        /// Stays 0 until DataPortal_Insert sets it from the database.
        /// </summary>
        private Int32 iD = 0;
        private string description = "";
        private string iP = "";
        private string port = "";
        private string instanceName = "";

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
                // Setting the same value does not mark the object dirty; a null value throws here,
                // since Equals is called on the current string.
                if (!description.Equals(value))
                {
                    description = value;
                    PropertyHasChanged("Description");
                }
            }
        }

        public string IP
        {
            get 
            { 
                return iP; 
            }  
            set
            {
                if (!iP.Equals(value))
                {
                    iP = value;
                    PropertyHasChanged("IP");
                }
            }
        }

        public string Port
        {
            get 
            { 
                return port; 
            }  
            set
            {
                if (!port.Equals(value))
                {
                    port = value;
                    PropertyHasChanged("Port");
                }
            }
        }

        public string InstanceName
        {
            get 
            { 
                return instanceName; 
            }  
            set
            {
                if (!instanceName.Equals(value))
                {
                    instanceName = value;
                    PropertyHasChanged("InstanceName");
                }
            }
        }

        #endregion

        #region Constructor

        private SyncServer()
        { }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncServer"/> object.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncServer"/> object.</returns>
        public static SyncServer NewSyncServer()
        {
            // The Criteria instance is only used to route the call through the data portal;
            // DataPortal_Create reads nothing from it.
            return DataPortal.Create<SyncServer>(new Criteria());
        }
   
        /// <summary>
        /// Factory method. Loads a <see cref="SyncServer"/> object, based on the given parameters.
        /// </summary>
        /// <param name="iD">The ID parameter of the SyncServer to fetch.</param>
        /// <returns>A reference to the fetched <see cref="SyncServer"/> object.</returns>
        public static SyncServer GetSyncServer(Int32 iD)
        {
            return DataPortal.Fetch<SyncServer>(new Criteria(iD));
        }

        /// <summary>
        /// Builds the object from a row already loaded, with no data portal trip; used when filling
        /// SyncServers.
        /// </summary>
        public static SyncServer GetSyncServer(DALRetail.SyncServer data)
        {
            SyncServer obj = new SyncServer();
            obj.Fetch(data);
            return obj;
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Load defaults for the <see cref="SyncServer"/> object.
        /// </summary>
        protected override void DataPortal_Create()
        {
        }

        /// <summary>
        /// Loads a <see cref="SyncServer"/> object from the database, based on given criteria.
        /// </summary>
        /// <param name="criteria">The Criteria.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            Criteria crit = (Criteria)criteria;
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // FirstOrDefault gives null when no row has this ID; the object then keeps its
                // defaults and is marked new.
                var data = (from d in ctx.DataContext.SyncServers
                            where d.ID == crit.ID
                            select d).FirstOrDefault();
                if (data != null)
                    Fetch(data);
                else
                    MarkNew();
            }
        }

        /// <summary>
        /// Copies a row into the fields and loads its child tables from the row's SyncTables
        /// association.
        /// </summary>
        private void Fetch(DALRetail.SyncServer data)
        {
            // A null row leaves the object unchanged and still new.
            if (data == null) return;
                // Fields are set directly, not through the property setters, so loading does not
                // mark the object dirty.
                iD = data.ID;
                description = data.Description;
                iP = data.IP;
                port = data.Port;
                instanceName = data.InstanceName;
                // Child tables are built from the rows in memory, so the tables and their columns
                // load with the server.
                LoadProperty<SyncTables>(SyncTablesProperty, SyncTables.GetSyncTables(data.SyncTables.ToArray()));
            // Marks the object as existing, so the next save runs DataPortal_Update rather than
            // Insert.
            MarkOld();
        }

        /// <summary>
        /// Inserts a new <see cref="SyncServer"/> object in the database.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // Filled by the stored procedure through the ref argument; a null result becomes
                // ID 0.
                int? new_ID = 0;
                ctx.DataContext.AddSyncServer(description, iP, port, instanceName, ref  new_ID);
                iD = new_ID ?? default(int);
                // MarkOld lets a later save of this object update the new row instead of inserting
                // again.
                MarkOld();
            }
            SaveSyncTables();
        }

        /// <summary>
        /// Saves each of the server's tables (and so their columns) under its ID; a table marked
        /// deleted is deleted and leaves the list.
        /// </summary>
        private void SaveSyncTables()
        {
            foreach (SyncTable table in SyncTables.ToList())
            {
                if (table.IsDeleted) SyncTables.Remove(table);
                table.SyncServerID = iD;
                table.Save();
            }
        }

        /// <summary>
        /// Updates in the database all changes made to the <see cref="SyncServer"/> object.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                ctx.DataContext.UpdateSyncServer(iD, description, iP, port, instanceName);
                MarkOld();
            }
            SaveSyncTables();
        }

        /// <summary>
        /// Deletes by the current ID; an object never saved has ID 0.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            DataPortal_Delete(new Criteria(iD));
        }

        /// <summary>
        /// The ID inside criteria is not read; the row to delete is always this object's own iD.
        /// </summary>
        protected override void DataPortal_Delete(object criteria)
        {
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                ctx.DataContext.DeleteSyncServer(iD);
            }
        }

        #endregion

        #region Criteria
        
        /// <summary>
        /// Carries the ID through the data portal; must stay serializable because the portal may
        /// pass it across processes.
        /// </summary>
        [Serializable]
        private class Criteria
        {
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
