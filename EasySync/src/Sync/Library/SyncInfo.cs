using System;
using System.Linq;
using Csla;
using Csla.Data;

namespace Sync.Library
{
    /// <summary>
    /// SyncInfo.
    /// </summary>
    [Serializable]
    public class SyncInfo : BusinessBase<SyncInfo>
    {
        public int ID
        {
            get { return this.iD; }
        }

        public string Xml
        {
            get
            {
                return this.xml;
            }
            set
            {
                // Only a different value is stored and marks the object changed, so assigning the
                // same text leaves it clean.
                if (!this.xml.Equals(value))
                {
                    this.xml = value;
                    this.PropertyHasChanged("Xml");
                }
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                if (!this.description.Equals(value))
                {
                    this.description = value;
                    this.PropertyHasChanged("Description");
                }
            }
        }

        private int iD = 0;
        private string xml = "";
        private string description = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncInfo"/> class.
        /// </summary>
        /// <remarks> Do not use to create a Csla object. Use factory methods instead.</remarks>
        private SyncInfo()
        { /* Require use of factory methods */ }

        /// <summary>
        /// Factory method. Creates a new <see cref="SyncInfo"/> object.
        /// </summary>
        /// <returns>A reference to the created <see cref="SyncInfo"/> object.</returns>
        public static SyncInfo NewSyncInfo()
        {
            return DataPortal.Create<SyncInfo>(new SyncInfo.Criteria());
        }

        /// <summary>
        /// Factory method. Loads a <see cref="SyncInfo"/> object.
        /// </summary>
        /// <returns>A reference to the fetched <see cref="SyncInfo"/> object.</returns>
        public static SyncInfo GetSyncInfo()
        {
            return DataPortal.Fetch<SyncInfo>(new SyncInfo.Criteria());
        }

        /// <summary>
        /// Loads a <see cref="SyncInfo"/> object.
        /// </summary>
        protected override void DataPortal_Fetch(object criteria)
        {
            using (var ctx = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // Only one sync record is kept, so the first row is taken with no filter and
                // Criteria carries no key.
                var result = (
                    from i in ctx.DataContext.SyncInfos
                    select i).FirstOrDefault();

                // With no stored row, the fields keep their defaults: ID 0 and empty Xml and
                // Description, and the object is marked new again, so a later save inserts.
                if (result == null)
                {
                    MarkNew();
                    return;
                }

                this.iD = result.ID;
                this.xml = result.XML;
                this.description = result.Description;

                // MarkOld records that the object matches a stored row, so the next save goes to
                // DataPortal_Update rather than inserting again.
                MarkOld();
            }
        }

        /// <summary>
        /// Inserts a new <see cref="SyncInfo"/> object in the database.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                // The insert procedure returns the new ID through this ref argument, and a null
                // result leaves ID at 0.
                int? newID = 0;
                ctx.DataContext.AddSyncInfo(
                    this.xml,
                    this.description,
                    ref newID);
                this.iD = newID ?? 0;
                // After the insert the object counts as stored, so a later save updates the row
                // with the ID that was returned.
                MarkOld();
            }
        }

        /// <summary>
        /// Updates in the database all changes made to the <see cref="SyncInfo"/> object.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = ContextManager<DALRetail.RetailDataContext>.GetManager(Settings.ConnStringMain, false))
            {
                ctx.DataContext.UpdateSyncInfo(
                    this.iD,
                    this.xml,
                    this.description);
                MarkOld();
            }
        }

        /// <summary>
        /// Criteria holds nothing because there is a single record to create or fetch. It exists
        /// only to route the data portal calls.
        /// </summary>
        private class Criteria
        {
            public Criteria()
            { /* Nothing to do */ }
        }
    }
}
