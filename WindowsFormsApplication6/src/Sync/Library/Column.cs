/*
 * Represents one database column as a CSLA child object. It carries a name, a second name, a type
 * string, a nullability flag and a Selected tick that decides whether the column goes into a sync
 * scope. It is built either by the public constructor or by GetColumn from a data reader row, and
 * both paths call MarkAsChild.
 */
using System;
using System.Text;
using Csla;
using Csla.Data;

namespace Sync.Library
{
    [Serializable()]
    public class Column : BusinessBase<Column>
    {

        private string name = "";
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
            }
        }
        private string remoteName = "";
        public string RemoteName
        {
            get { return remoteName; }
            set
            {
                remoteName = value;
            }
        }
        private string dBType = "";
        public string DBType
        {
            get { return dBType; }
            set
            {
                dBType = value;
            }
        }
        /// <summary>
        /// Starts true, so a column made with the constructor counts as nullable until it is set
        /// otherwise.
        /// </summary>
        private bool isNullable = true;
        public bool IsNullable
        {
            get { return isNullable; }
            set
            {
                isNullable = value;
            }
        }
        private bool selected = false;
        public bool Selected
        {
            get { return selected; }
            set
            {
                selected = value;
            }
        }



        public Column(string name, string dBType)
        {
            this.name = name;
            this.dBType = dBType;
            MarkAsChild();
        }
        private Column() { MarkAsChild(); }

        public static Column GetColumn(SafeDataReader dr)
        {
            Column col = new Column();
            col.Fetch(dr);
            return col;
        }
        private void Fetch(SafeDataReader dr)
        {
            name = dr.GetString("name");
            isNullable = dr.GetBoolean("is_nullable");
            // Columns that reject NULL start ticked and nullable ones start unticked. The type and
            // the second name stay empty because only these two fields are read from the row.
            selected = !isNullable;
        }
    }
}
