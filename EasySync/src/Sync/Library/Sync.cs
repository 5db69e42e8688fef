/*
 * Loads the user tables of the main SQL Server database, with their columns, into CSLA business
 * lists. Tables.GetTables goes through the data portal to DataPortal_Fetch, which runs one batch
 * with two result sets. The first result set gives one Table per user table, in name order. The
 * second gives column rows, each attached to the already loaded Table with the same object_id. A
 * Server assigned to Tables is pushed onto the tables it holds at that moment, and a column starts
 * selected when the database reports it as not nullable.
 */
namespace Sync.Library
{
    using System;

    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.SqlServer;
    using System.Data;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    
    using System.Linq;
 
    using Csla;
    using Csla.Data;

    [Serializable()]
    public class Tables : BusinessListBase<Tables, Table>
    {
        
          /// <summary>
          /// Shared with the child tables, but only copied to them by the Server setter below.
          /// </summary>
          private Server server;

          public Tables()
          {
          }

          public Server Server
          {
              get { return this.server; }
              set
              {
                  this.server = value;
                  // Copies the reference to each table currently in the list, so a table added
                  // after this assignment keeps whatever Server it already had.
                  foreach (Table t in this)
                  {
                      t.Server = this.server;
                  }
              }
          }

        public static Tables GetTables()
        {
            // Passes an empty Criteria, so the fetch has no filter and always loads every user
            // table.
            return Csla.DataPortal.Fetch<Tables>(new Criteria());
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            // Turns off list-changed notifications while rows are added one at a time; they are
            // turned back on once both result sets have been read.
            this.RaiseListChangedEvents = false;
                using (SqlConnection cn = new SqlConnection(Settings.ConnStringMain))
                {
                    cn.Open();
                    SqlCommand cm = cn.CreateCommand();
                    cm.CommandType = CommandType.Text;
                    // Two statements in one batch. The first selects user tables (type U) ordered
                    // by name. The second selects the name, object_id and is_nullable of every
                    // column that belongs to any user table. The reader must consume them in this
                    // order.
                    cm.CommandText = @"SELECT object_id, name FROM sys.objects where type = N'U' ORDER BY name

                                    SELECT name,object_id,is_nullable FROM sys.columns 
                                    where sys.columns.object_id in (SELECT object_id FROM sys.objects 
                                    where type = N'U' )";

                    using (SafeDataReader dr = new SafeDataReader(cm.ExecuteReader()))
                    {
                        while (dr.Read())
                        {
                            this.Add(Table.GetTable(dr));
                        }

                        // Moves to the column result set. All tables must already be in the list
                        // so that each column row can find its owner.
                        dr.NextResult();
                        while (dr.Read())
                        {
                          // Matches the column's object_id, at ordinal 1 of the second result set,
                          // against the loaded tables by a linear scan, so the cost grows with
                          // tables times columns.
                          Table t = this.Where(i=>i.Object_id==dr.GetInt32(1)).FirstOrDefault();
                            t.Columns.Add(Column.GetColumn(dr));
                        }
                    }
                }
                this.RaiseListChangedEvents = true;
        }

      

        /// <summary>
        /// Carries no data and only serves as the argument that reaches DataPortal_Fetch.
        /// </summary>
        private class Criteria
                {
                    public Criteria()
                    {
                       
                    }

                }
    }

    [Serializable()]
    public class Table : BusinessBase<Table>
    {
        private Server server;

        public Server Server
        {
            get { return this.server; }
            set { this.server = value; }
        }

      
  
        private int object_id;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Table"/> is selected.
        /// </summary>
        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
        public bool Selected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;
                if (server!=null)
                {
                    
                }
            }
        }

        /// <summary>
        /// The SQL Server object_id, which is the key used to attach column rows to this table.
        /// </summary>
        public int Object_id
        {
            get { return this.object_id; }
            set { this.object_id = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string RemoteName
        {
            get { return this.remoteName; }
            set { this.remoteName = value; }
        }

        public Columns Columns
        {
            get { return this.columns; }
            set { this.columns = value; }
        }

        private string name = "";
        private string remoteName = "";
        private Columns columns = new Columns();
        private bool selected = false;
      

        /// <summary>
        /// Used by GetTable. MarkAsChild tells CSLA that this object is saved through its parent
        /// list and not on its own.
        /// </summary>
        private Table()
        {
            this.columns = new Columns();
            MarkAsChild();
        }

        public Table(string name)
        {
            // A null name is stored as an empty string.
            this.name = name ?? "";
            this.columns = new Columns();
            MarkAsChild();
        }


        public static Table GetTable(SafeDataReader dr)
        {
            Table table = new Table();
            table.Fetch(dr);
            return table;
        }

        /// <summary>
        /// Reads by ordinal: 0 is object_id and 1 is name, matching the column order of the first
        /// SELECT.
        /// </summary>
        private void Fetch(SafeDataReader dr)
        {
            this.object_id = dr.GetInt32(0);
            this.name = dr.GetString(1);
        }
      
    }

    [Serializable()]
    public class Column : BusinessBase<Column>
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets the name of the remote.
        /// </summary>
        /// <value>The name of the remote.</value>
        public string RemoteName
        {
            get { return this.remoteName; }
            set { this.remoteName = value; }
        }

        /// <summary>
        /// Gets or sets the type of the DB.
        /// </summary>
        /// <value>The type of the DB.</value>
        public string DBType
        {
            get { return this.dBType; }
            set { this.dBType = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is nullable.
        /// </summary>
        /// <value><c>true</c> if this instance is nullable; otherwise, <c>false</c>.</value>
        public bool IsNullable
        {
            get { return this.isNullable; }
            set { this.isNullable = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Column"/> is selected.
        /// </summary>
        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
        public bool Selected
        {
            get { return this.selected; }
            set { this.selected = value; }
        }

        /// <summary>
        /// The name
        /// </summary>
        private string name = "";

        /// <summary>
        /// The remote name
        /// </summary>
        private string remoteName = "";
        /// <summary>
        /// Not filled by Fetch, so it stays empty for columns loaded from the database; only the
        /// public constructor sets it.
        /// </summary>
        private string dBType = "";
        private bool isNullable = true;
        private bool selected = false;


        /// <summary>
        /// Initializes a new instance of the <see cref="Column"/> class.
        /// </summary>
        /// <param name="name">The field name.</param>
        /// <param name="dBType">Type of the DB.</param>
        public Column(string name, string dBType)
        {
            this.name = name;
            this.dBType = dBType;
            MarkAsChild();
        }

        private Column()
        {
            MarkAsChild();
        }

        public static Column GetColumn(SafeDataReader dr)
        {
            Column col = new Column();
            col.Fetch(dr);
            return col;
        }

        private void Fetch(SafeDataReader dr)
        {
            // Reads by column name, so here the order of columns in the second SELECT does not
            // matter, unlike Table.Fetch.
            name = dr.GetString("name");
            isNullable = dr.GetBoolean("is_nullable");
            // Preselects required columns. For example, is_nullable = 0 gives IsNullable false and
            // Selected true, while a nullable column starts unselected.
            selected=! isNullable;
        }

    }

    /// <summary>
    /// Child list held by each Table and filled during Tables.DataPortal_Fetch.
    /// </summary>
    [Serializable()]
    public class Columns : BusinessListBase<Columns, Column>
    {
        public Columns()
        {
        }
    }

}
