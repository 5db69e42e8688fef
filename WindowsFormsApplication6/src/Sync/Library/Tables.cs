/*
 * Loads every user table of the main database, with its columns, into a CSLA list through the data
 * portal. A single command returns two result sets: the tables ordered by name, then the columns
 * of all user tables. Each column row is attached to the table whose object_id matches.
 */
using System;
using System.Linq;
using Csla.Data;
using System.Data.SqlClient;
using System.Data;

namespace Sync.Library
{
    [Serializable()]
    public class Tables : Csla.BusinessListBase<Tables, Table>
    {
        private Tables()
        {
        }

        public static Tables GetTables()
        {
            return Csla.DataPortal.Fetch<Tables>(new Criteria());
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            // Change notifications stay off during the load, so bound controls are not told about
            // each added table and column.
            this.RaiseListChangedEvents = false;
            using (SqlConnection cn = new SqlConnection(Settings.ConnStringMain))
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = 
                    @"SELECT object_id, name FROM sys.objects where type = N'U' ORDER BY name

                                    SELECT name,object_id,is_nullable FROM sys.columns 
                                    where sys.columns.object_id in (SELECT object_id FROM sys.objects 
                                    where type = N'U' )";
                    
                using (SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader()))
                {
                    while (dr.Read())
                    {
                        Add(Table.GetTable(dr));
                    }

                    dr.NextResult();

                    while (dr.Read())
                    {                        
                        // Column rows hold name, object_id and is_nullable, so index 1 is the
                        // owning table's id. For each column row, the whole list is scanned to
                        // find that table.
                        Table t = this.Where(i => i.Object_id == dr.GetInt32(1)).FirstOrDefault();
                        t.Columns.Add(Column.GetColumn(dr));
                    }
                }
            }

            this.RaiseListChangedEvents = true;
        }

        #region Criteria

        private class Criteria
        {
        }

        #endregion
    }
}
