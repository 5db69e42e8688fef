// Stand-in for CSLA .NET's Csla.Data (not project code): SafeDataReader reads NULL as "", 0 or
// false; ContextManager makes a data context from a connection string and disposes it.
using System;
using System.Data;

namespace Csla.Data
{
    public class SafeDataReader : IDisposable
    {
        readonly IDataReader dataReader;

        public SafeDataReader(IDataReader dataReader) { this.dataReader = dataReader; }

        public bool Read() => dataReader.Read();
        public bool NextResult() => dataReader.NextResult();
        public void Dispose() => dataReader.Dispose();

        public string GetString(int i) => dataReader.IsDBNull(i) ? "" : dataReader.GetString(i);
        public string GetString(string name) => GetString(dataReader.GetOrdinal(name));
        public int GetInt32(int i) => dataReader.IsDBNull(i) ? 0 : dataReader.GetInt32(i);
        public bool GetBoolean(string name)
        {
            int i = dataReader.GetOrdinal(name);
            return !dataReader.IsDBNull(i) && dataReader.GetBoolean(i);
        }
    }

    public class ContextManager<C> : IDisposable where C : IDisposable
    {
        ContextManager(C dataContext) { DataContext = dataContext; }

        public C DataContext { get; }

        /// <summary>Only connection strings are taken here, as the callers pass them (isDatabaseName false).</summary>
        public static ContextManager<C> GetManager(string connectionString, bool isDatabaseName) =>
            new ContextManager<C>((C)Activator.CreateInstance(typeof(C), connectionString));

        public void Dispose() => DataContext.Dispose();
    }
}
