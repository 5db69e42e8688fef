/*
 * A serializable CSLA list that holds a table's Column children.
 */
using System;

namespace Sync.Library
{
    [Serializable()]
    public class Columns : Csla.BusinessListBase<Columns, Column>
    {
        

        public Columns()
        {
            
        }

       


    }
}
