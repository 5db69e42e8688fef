/*
 * Settings holds two process-wide connection strings that must be set before any data access,
 * since every fetch and save here reads ConnStringMain. SyncInfo is a CSLA root object for a
 * single stored row of sync XML and a description. GetSyncInfo loads the first row through the
 * data portal, and a later save inserts the row if none was found, otherwise updates it by ID.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;

namespace Wellato.Sync
{
    public class Settings
    {
        /// <summary>
        /// Static and shared by SyncInfo, Tables and Column.GetColumns.
        /// </summary>
        public static string ConnStringMain = "";
        public static string ConnStringRemote = "";
    }
    [Serializable()]
    public class SyncInfo : BusinessBase<SyncInfo>
    {

        int iD = 0;
        string xml = "";
        string description = "";

        #region Business Methods

        public int ID
        {
            get { return iD; }
        }


        public string Xml
        {
            get { return xml; }
            // PropertyHasChanged runs only when the text really differs, so setting the same value
            // leaves the object clean.
            set { if (!xml.Equals(value)) { xml = value; PropertyHasChanged ("Xml");   } }
        }


        public string Description
        {
            get { return description; }
            set { if (!description.Equals(value)) { description = value; PropertyHasChanged("Description"); } } 
        }
            
        
        #endregion

        #region Factory Methods

        /// <summary>
        /// Carries no data, because the fetch always targets the first row rather than a chosen ID.
        /// </summary>
        private class Criteria
        { 
            
            public Criteria() 
            { 
            
            }        
        }

        private SyncInfo()
        {
        }

        public static SyncInfo NewSyncInfo()
        {
            return DataPortal.Create<SyncInfo>(new Criteria());
        }

        public static SyncInfo GetSyncInfo()
        {
            return DataPortal.Fetch<SyncInfo>(new Criteria());
        }
        

      
        protected override void DataPortal_Fetch(object criteria)
        {
            using (ContextManager<DALRetail.RetailDataContext> mgr = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // Only the first row is used; any further rows are ignored.
                var info = mgr.DataContext.SyncInfos.FirstOrDefault();

                // With no stored row, ID stays 0 and Xml and Description stay empty, and the object
                // is marked new again, so a later save inserts the row.
                if (info == null)
                {
                    this.MarkNew();
                    return;
                }

                iD = info.ID;
                xml = info.XML;
                description = info.Description;

                // Marking the object old makes the next save call DataPortal_Update with the
                // loaded ID.
                this.MarkOld();
            }
        }

        protected override void DataPortal_Insert()
        {
            using (ContextManager<DALRetail.RetailDataContext> mgr = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // The stored procedure returns the new key through the ref argument; a null result
                // leaves ID at 0.
                int? newID = 0;
                mgr.DataContext.AddSyncInfo(xml, description, ref newID);
                this.iD = newID ?? 0;
                // After the insert the object counts as existing, so a second save updates instead
                // of inserting again.
                this.MarkOld();
            }
        }

        protected override void DataPortal_Update()
        {
            using (ContextManager<DALRetail.RetailDataContext> mgr = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // The row is chosen by the ID read in fetch or set by insert.
                mgr.DataContext.UpdateSyncInfo(iD, xml, description);
                this.MarkOld();
            }
        }

        #endregion
    }
}
