/*
 * Represents one user table as a CSLA child of Tables: its object id, name, a selection flag and
 * its own Columns list. GetTable builds an instance from the current row of the Tables query,
 * reading by position, so ordinal 0 must be object_id and ordinal 1 name. Columns are attached
 * afterwards by the Tables fetch, which matches them on Object_id.
 */
using System;
using System.Text;
using Csla;
using System.Data.SqlClient;
using Csla.Data;

namespace Wellato.Sync
{
    [Serializable]
    public class Table : BusinessBase<Table>
    {
        #region Fields

        private string name = "";
        private Columns columns;
        private bool selected = false;
        /// <summary>
        /// The key that the Tables fetch uses to find which table each column row belongs to.
        /// </summary>
        private int object_id;


        #endregion
        #region Properties

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public int Object_id
        {
            get { return object_id; }
            set { object_id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public Columns Columns
        {
            get { return columns; }
            set { columns = value; }
        }
        #endregion

        /// <summary>
        /// The columns list is always created, so Columns is never null after construction. A
        /// table lives in the Tables list, so it is marked a child.
        /// </summary>
        private Table()
        {
            columns = new Columns();
            MarkAsChild();
        }

        /// <summary>
        /// Object_id stays 0 here, so a column row would only match this table if its object_id
        /// were 0.
        /// </summary>
        public Table(string name)
        {
            this.name = name;
            columns = new Columns();
            MarkAsChild();
        }


        public static Table GetTable(SafeDataReader dr)
        {
            Table table = new Table();
            table.Fetch(dr);
            return table;
        }

        private void Fetch(SafeDataReader dr)
        {
            // Ordinals match the first SELECT in the Tables fetch; reordering that query would
            // swap these values.
            object_id = dr.GetInt32(0);
            name = dr.GetString(1);
            
        }


    }
}
