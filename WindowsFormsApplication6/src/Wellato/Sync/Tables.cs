/*
 * Loads every user table and its columns in one database call that returns two result sets. The
 * first set becomes Table objects sorted by name; the second is walked row by row, each column row
 * being added to the table with the same object_id. List change events are turned off during the
 * load and turned back on at the end.
 */
using System;
using System.Linq;
using System.Data;
using Csla;
using Csla.Data;
using System.Data.SqlClient;
using System.Data.Common;

namespace Wellato.Sync
{
    [Serializable]
    public class Tables : BusinessListBase<Tables,Table >
    {
        private class Criteria
        {          
            public Criteria() { }        
        }

        private Tables()
        {
          
        }

        public static Tables  GetTables()
        {
            return DataPortal.Fetch<Tables>(new Criteria());
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            // Stops a ListChanged event from firing for every added table while the list is being
            // filled.
            this.RaiseListChangedEvents = false;
            using (SqlConnection cn =new SqlConnection(Settings.ConnStringMain))
            {
              
                cn.Open();
                SqlCommand cmd;
                cmd = cn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                // The second SELECT returns name, object_id and is_nullable; object_id must stay
                // at ordinal 1 for the lookup below, while Column.Fetch reads by name.
                cmd.CommandText = @"SELECT object_id, name FROM sys.objects where type = N'U' ORDER BY name

                                    SELECT name,object_id,is_nullable FROM sys.columns 
                                    where sys.columns.object_id in (SELECT object_id FROM sys.objects 
                                    where type = N'U' )";
                using (SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader()))
                {
                    while (dr.Read())
                    {
                        this.Add(Table.GetTable(dr));
                    }
                    // Moves from the table rows to the column rows; both loops share the same
                    // reader.
                    dr.NextResult();

                    while (dr.Read())
                    {
                        // A linear search over the loaded tables for each column row; for example,
                        // with 10 tables and 200 columns that is up to 2,000 comparisons.
                        Table t=this.Where(i=> i.Object_id ==  dr.GetInt32(1)).FirstOrDefault();
                        t.Columns.Add(Column.GetColumn(dr));
                    }
                    
                }
            }       
           
            this.RaiseListChangedEvents = true;
        }
    }
}
