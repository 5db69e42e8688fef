/*
 * Represents one database table as a CSLA child object, with its object_id and name read from a
 * data reader row, a list of Columns, a remote name and a selection flag. Tables creates each
 * instance through GetTable, then fills its Columns from a second result set.
 */
using System;
using System.Text;

namespace Sync.Library
{
    [Serializable()]
    public class Table : Csla.BusinessBase<Table>
    {
        private string name = "";
        private string remoteName = "";
        private Columns columns;
        private SyncTable syncTable = null;
        private bool selected = false;

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        /// <summary>
        /// Holds the sys.objects object_id, which Tables uses to attach each column row to its
        /// table.
        /// </summary>
        private int object_id;
        public int Object_id
        {
            get { return object_id; }
            set { object_id = value; }
        }

        public string Name
        {
            get { return name; }

            set
            {
                name = value;
            }
        }

        public string RemoteName
        {
            get { return remoteName; }

            set
            {
                remoteName = value;
            }
        }

        public Columns Columns
        {
            get { return columns; }

            set
            {
                columns = value;
            }
        }

        /// <summary>
        /// Both constructors start with an empty column list, so Columns is not null on a newly
        /// built table, and mark the table a child, as it lives in the Tables list.
        /// </summary>
        private Table()
        {
            columns = new Columns();
            MarkAsChild();
        }

        public Table(string name)
        {
            this.name = name;
            columns = new Columns();
            MarkAsChild();
        }

        /// <summary>
        /// Reads the reader's current row without advancing it, so the caller must already have
        /// called Read.
        /// </summary>
        public static Table GetTable(Csla.Data.SafeDataReader dr)
        {
            Table table = new Table();
            table.Fetch(dr);
            return table;
        }

        /// <summary>
        /// Expects the object_id as an int at index 0 and the name at index 1, the order of the
        /// first SELECT in Tables.
        /// </summary>
        private void Fetch(Csla.Data.SafeDataReader dr)
        {            
            object_id = dr.GetInt32(0);
            name = dr.GetString(1);            
        }
      
    }
}
