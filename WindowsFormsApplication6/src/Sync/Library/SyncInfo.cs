/*
 * Wraps one sync record from the retail database (an XML text and a description) as a CSLA
 * editable object. Callers obtain it through the two factory methods, which go through the data
 * portal; fetching reads the stored row into the shared fields iD, xml and description. Saving
 * later runs DataPortal_Insert while the object is new and DataPortal_Update once it has been
 * marked old, both using those same fields.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using DALRetail;

namespace Sync.Library
{
    [Serializable]
    public class SyncInfo : BusinessBase<SyncInfo>
    {
       #region Properties and Methods

        private int iD = 0;
        private string xml = "";
        private string description = "";

        public int ID
        {
            get { return iD; }
        }

        public string Xml
        {
            get { return xml; }
            set
            {
                // Change notification is raised only when the text actually differs, so assigning
                // the same value again leaves the object's dirty state as it was.
                if (!xml.Equals(value))
                {
                    xml = value;
                    PropertyHasChanged("Xml");
                }
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                if (!description.Equals(value))
                {
                    description = value;
                    PropertyHasChanged("Description");
                }
            }
        }
        private SyncInfo()
        {
        }
        #endregion

        #region Factory Methods
        public static SyncInfo NewSyncInfo()
        {
            return Csla.DataPortal.Create<SyncInfo>(new Criteria());
        }
        public static SyncInfo GetSyncInfo()
        {
            return Csla.DataPortal.Fetch<SyncInfo>(new Criteria());
        }
        #endregion

        #region Criteria
        /// <summary>
        /// Carries no values, since the fetch does not select a row by key.
        /// </summary>
        private class Criteria
        {
            public Criteria()
            {
               
            }
        }
        #endregion

        #region Data Access
        protected override void DataPortal_Fetch(object criteria)
        {
            // With false as the second argument, the setting is used as the connection string
            // itself rather than looked up as a configuration name.
            using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // Only the first row is loaded; if the table holds none, fields keep their
                // defaults and the object is marked new again, so a later save inserts a new row
                // instead of updating.
                DALRetail.SyncInfo q = ctx.DataContext.SyncInfos.FirstOrDefault();
                if (q == null)
                    MarkNew();
                else
                {
                    iD = q.ID;
                    xml = q.XML;
                    description = q.Description;
                    MarkOld();
                }
            }
         }
         protected override void DataPortal_Insert()
         {
             using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
             {
                 // The stored procedure returns the new key through this ref value; a null result
                 // leaves ID at 0.
                 int? new_ID = 0;
                 ctx.DataContext.AddSyncInfo(xml, description, ref new_ID);
                 iD = new_ID ?? 0;
                 // Marking old routes the next save to DataPortal_Update with the key just
                 // received.
                 MarkOld();
             }           
         }
         protected override void DataPortal_Update()
         {
             using (var ctx = ContextManager<RetailDataContext>.GetManager(Settings.ConnStringMain, false))
             {
                 // The row is located by iD, which comes from the fetch or the insert.
                 ctx.DataContext.UpdateSyncInfo(iD, xml, description);
                 MarkOld();
             }
         }
         #endregion
    }
}
