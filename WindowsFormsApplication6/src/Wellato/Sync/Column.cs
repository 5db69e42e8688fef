/*
 * Holds one database column as a CSLA child object: its name, type text, nullability and a
 * selection flag. Instances are built either by the public constructor or by GetColumn from a
 * sys.columns row that the Tables fetch has already positioned. When fetched, a column is
 * preselected exactly when it is not nullable. GetColumns is separate from this object and only
 * lists the column names of one user table over the main connection.
 */
using System;
using System.Text;
using Csla;
using Csla.Data;
using System.Data.SqlClient;
using System.ComponentModel;

namespace Wellato.Sync
{
    [Serializable]
    public class Column : BusinessBase<Column>
    {
        private string name = "";
        private string dBType="";
        private bool isNullable=true;
        private bool selected = false;

        #region Properties

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string DBType
        {
            get { return dBType; }
            set { dBType = value; }
        }

        public bool IsNullable
        {
            get { return isNullable; }
            set { isNullable = value; }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }
        #endregion


        #region Methods
        /// <summary>
        /// IsNullable keeps its default of true and Selected its default of false here; MarkAsChild
        /// is needed because columns live inside a Columns list.
        /// </summary>
        public Column(string name,string dBType)
        {
            this.name = name;
            this.dBType = dBType;
            MarkAsChild();
        }

        private Column()
        {
            MarkAsChild();
        }

        /// <summary>
        /// Reads the reader's current row only; the caller must already have called Read, and the
        /// reader is neither advanced nor closed here.
        /// </summary>
        public static Column GetColumn(SafeDataReader dr)
        {
            Column column = new Column();
            column.Fetch(dr);
            return column;
        }

        /// <summary>
        /// Fields are read by column name, so the query may return them in any order; DBType is not
        /// read and stays empty.
        /// </summary>
        private void Fetch(SafeDataReader dr)
        {
            name = dr.GetString("name");
            isNullable = dr.GetBoolean("is_nullable");
            // For example, is_nullable false gives selected true, so required columns start out
            // chosen.
            selected = !isNullable;
        }

        /// <summary>
        /// Returns the names of every column of the user table (type 'U') named tableName; an
        /// unknown name gives an empty list.
        /// </summary>
        public static BindingList<String> GetColumns(string tableName)
        {
            BindingList<String> cols = new BindingList<String>();
            using (SqlConnection cn =new SqlConnection(Settings.ConnStringMain))
            {
                cn.Open();
                // Any error while querying ends the loop, and the names read so far are returned.
                try
                {
                    SqlCommand cmd;
                    cmd = cn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text ;
                    cmd.CommandText = @"select Name from sys.columns 
where sys.columns.object_id in (SELECT object_id FROM sys.objects
where type = N'U' AND Name = @TableName)";
                    // The table name goes in as a parameter, so it is matched as a value rather
                    // than pasted into the SQL text.
                    cmd.Parameters.AddWithValue("@TableName", tableName);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        cols.Add(dr.GetString(0));
                    }
                }
                catch (Exception)
                {
                }
            }

            return cols;
        }
        #endregion
    }
}
