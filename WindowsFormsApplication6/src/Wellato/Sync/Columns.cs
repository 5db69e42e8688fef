/*
 * Holds the Column children of one Table, filled by the Tables fetch.
 */
using System;
using Csla;
using System.Data.SqlClient;
using Csla.Data;

namespace Wellato.Sync
{
    [Serializable]
    public class Columns : BusinessListBase<Columns,Column>
    {
        public Columns()
        {
        }
    }
}
