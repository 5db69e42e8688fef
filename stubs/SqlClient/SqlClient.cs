// Stand-in for System.Data.SqlClient and SQL Server (not project code): the classes and members
// that the programs call, handing the work to PostgreSQL through Npgsql. Compiled into each
// assembly that uses SqlClient, where these take the place of the framework's classes (CS0436).
// A SQL Server connection string (Data Source host[\instance][,port]; Initial Catalog; User ID;
// Password) reaches PostgreSQL on that host and port (5432 where none is given); the instance name
// has no meaning there, but a backslash with none after it makes the Data Source not valid, as on
// SQL Server. A stored procedure is a PostgreSQL function called with its input
// parameters by name; its output parameters take the columns of the row it returns.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Unlike SqlClient's builder, which throws ArgumentException for a keyword it does not
    /// support, this one keeps any keyword as a plain DbConnectionStringBuilder does. It also reads
    /// the Data Source only under "Data Source" and "Server".
    /// </summary>
    internal sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        string Get(params string[] keys)
        {
            foreach (string key in keys)
                if (TryGetValue(key, out object value)) return value.ToString();
            return "";
        }

        public string DataSource { get => Get("Data Source", "Server"); set => this["Data Source"] = value; }
        public string InitialCatalog { get => Get("Initial Catalog", "Database"); set => this["Initial Catalog"] = value; }
        public string UserID { get => Get("User ID", "UID"); set => this["User ID"] = value; }
        public string Password { get => Get("Password", "PWD"); set => this["Password"] = value; }
        public int ConnectTimeout { get => int.TryParse(Get("Connect Timeout"), out int t) ? t : 15; set => this["Connect Timeout"] = value; }
    }

    internal sealed class SqlConnection : IDbConnection
    {
        internal readonly NpgsqlConnection Npgsql = new NpgsqlConnection();
        string connectionString;
        bool sourceNotValid;

        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                var sql = new SqlConnectionStringBuilder(value);
                string[] source = sql.DataSource.Split(',');
                sourceNotValid = source[0].EndsWith("\\");
                Npgsql.ConnectionString = new NpgsqlConnectionStringBuilder
                {
                    Host = source[0].Split('\\')[0],
                    Port = source.Length > 1 ? int.Parse(source[1].Trim()) : 5432,
                    Database = sql.InitialCatalog,
                    Username = sql.UserID,
                    Password = sql.Password,
                    Timeout = sql.ConnectTimeout
                }.ToString();
            }
        }

        public string Database => Npgsql.Database;
        public ConnectionState State => Npgsql.State;
        public int ConnectionTimeout => Npgsql.ConnectionTimeout;
        public void Open()
        {
            if (sourceNotValid) throw new InvalidOperationException("Connection string is not valid: no instance name follows the \\ of the Data Source.");
            Npgsql.Open();
        }
        public void Close() => Npgsql.Close();
        public void Dispose() => Npgsql.Dispose();
        public SqlCommand CreateCommand() => new SqlCommand { Connection = this };
        IDbCommand IDbConnection.CreateCommand() => CreateCommand();
        /// <summary>
        /// Transactions and changes of database throw NotSupportedException here, where SqlClient
        /// starts a SqlTransaction or switches the connection to the named database.
        /// </summary>
        public IDbTransaction BeginTransaction() => throw new NotSupportedException();
        public IDbTransaction BeginTransaction(IsolationLevel il) => throw new NotSupportedException();
        public void ChangeDatabase(string databaseName) => throw new NotSupportedException();
    }

    internal sealed class SqlParameter : IDbDataParameter
    {
        internal bool Typed;
        SqlDbType sqlDbType;

        public SqlParameter() { }
        public SqlParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }

        public string ParameterName { get; set; } = "";
        public SqlDbType SqlDbType { get => sqlDbType; set { sqlDbType = value; Typed = true; } }
        public int Size { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public string SourceColumn { get; set; } = "";
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }
        /// <summary>
        /// DbType is stored on its own here, while in SqlClient setting DbType also sets SqlDbType
        /// and the reverse. Size, Precision and Scale likewise never reach the Npgsql parameter.
        /// </summary>
        public DbType DbType { get; set; }
        /// <summary>
        /// This is fixed at true with no setter, whereas SqlClient's SqlParameter.IsNullable can be
        /// set and is false by default.
        /// </summary>
        public bool IsNullable => true;
        public DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        /// <summary>The name without the one @ that SQL Server's names begin with.</summary>
        internal string Name => (ParameterName.StartsWith("@") ? ParameterName.Substring(1) : ParameterName).ToLowerInvariant();

        internal NpgsqlParameter ToNpgsql()
        {
            var p = new NpgsqlParameter(Name, Value ?? DBNull.Value);
            if (Typed) p.NpgsqlDbType = NpgsqlType(SqlDbType);
            return p;
        }

        static NpgsqlDbType NpgsqlType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.BigInt: return NpgsqlDbType.Bigint;
                case SqlDbType.Int: return NpgsqlDbType.Integer;
                case SqlDbType.SmallInt: case SqlDbType.TinyInt: return NpgsqlDbType.Smallint;
                case SqlDbType.Bit: return NpgsqlDbType.Boolean;
                case SqlDbType.UniqueIdentifier: return NpgsqlDbType.Uuid;
                case SqlDbType.DateTime: case SqlDbType.DateTime2: case SqlDbType.SmallDateTime: return NpgsqlDbType.Timestamp;
                case SqlDbType.Date: return NpgsqlDbType.Date;
                case SqlDbType.Decimal: case SqlDbType.Money: return NpgsqlDbType.Numeric;
                case SqlDbType.Float: return NpgsqlDbType.Double;
                case SqlDbType.Real: return NpgsqlDbType.Real;
                case SqlDbType.Binary: case SqlDbType.VarBinary: case SqlDbType.Image: case SqlDbType.Timestamp: return NpgsqlDbType.Bytea;
                default: return NpgsqlDbType.Text;
            }
        }
    }

    internal sealed class SqlParameterCollection : List<SqlParameter>, IDataParameterCollection
    {
        /// <summary>
        /// A name that is not in the list makes First throw InvalidOperationException, where
        /// SqlClient throws IndexOutOfRangeException.
        /// </summary>
        public SqlParameter this[string parameterName] => this.First(p => p.ParameterName == parameterName);
        /// <summary>
        /// Setting by name throws NotSupportedException here, while SqlClient replaces the
        /// parameter of that name.
        /// </summary>
        object IDataParameterCollection.this[string parameterName] { get => this[parameterName]; set => throw new NotSupportedException(); }
        public bool Contains(string parameterName) => IndexOf(parameterName) >= 0;
        public int IndexOf(string parameterName) => FindIndex(p => p.ParameterName == parameterName);
        public void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size = 0, string sourceColumn = "")
        {
            var parameter = new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType, Size = size, SourceColumn = sourceColumn };
            Add(parameter);
            return parameter;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqlParameter(parameterName, value);
            Add(parameter);
            return parameter;
        }
    }

    internal sealed class SqlCommand : IDbCommand
    {
        public SqlCommand() { }
        public SqlCommand(string cmdText, SqlConnection connection) { CommandText = cmdText; Connection = connection; }

        public string CommandText { get; set; } = "";
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlConnection Connection { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        public int CommandTimeout { get; set; } = 30;
        public UpdateRowSource UpdatedRowSource { get; set; }
        /// <summary>
        /// The transaction is kept but never handed to Npgsql, so commands run outside it, unlike
        /// SqlClient.
        /// </summary>
        public IDbTransaction Transaction { get; set; }
        IDbConnection IDbCommand.Connection { get => Connection; set => Connection = (SqlConnection)value; }
        IDataParameterCollection IDbCommand.Parameters => Parameters;
        public IDbDataParameter CreateParameter() => new SqlParameter();
        /// <summary>
        /// Prepare, Cancel and Dispose do nothing here, where SqlClient prepares the statement on
        /// the server, tries to cancel a running command and releases the command's resources.
        /// </summary>
        public void Prepare() { }
        public void Cancel() { }
        public void Dispose() { }

        IEnumerable<SqlParameter> Inputs =>
            Parameters.Where(p => p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput);

        NpgsqlCommand Npgsql(string text)
        {
            var command = new NpgsqlCommand(text, Connection.Npgsql) { CommandTimeout = CommandTimeout };
            foreach (SqlParameter p in Inputs) command.Parameters.Add(p.ToNpgsql());
            return command;
        }

        /// <summary>
        /// Runs the guards and USE statements of a text batch and returns the command for the rest;
        /// for a stored procedure, the call of the function with its input parameters.
        /// </summary>
        NpgsqlCommand Build()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                string name = string.Concat(TSql.Translate(CommandText).Select(s => s.Text));
                return Npgsql("SELECT * FROM " + name + "(" + string.Join(", ", Inputs.Select(p => p.Name + " => @" + p.Name)) + ")");
            }
            var pending = new List<string>();
            TSqlStatement guard = null;
            foreach (TSqlStatement statement in TSql.Translate(CommandText))
            {
                if (statement.UseDatabase != null)
                {
                    if (!statement.UseDatabase.Equals(Connection.Database, StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("USE of another database: " + statement.UseDatabase);
                    continue;
                }
                if (statement.Guard != null && statement.Text == "")
                {
                    guard = statement;
                    continue;
                }
                guard = statement.Guard != null ? statement : guard;
                if (guard != null)
                {
                    if (pending.Count > 0) Npgsql(string.Join(";\n", pending)).ExecuteNonQuery();
                    pending.Clear();
                    bool exists = (bool)Npgsql("SELECT EXISTS (" + guard.Guard + ")").ExecuteScalar();
                    bool run = exists != guard.GuardNegated;
                    guard = null;
                    if (!run) continue;
                }
                pending.Add(statement.Text);
            }
            return Npgsql(string.Join(";\n", pending));
        }

        public SqlDataReader ExecuteReader() => new SqlDataReader(Build().ExecuteReader());
        /// <summary>
        /// The behavior is ignored here, so for example CloseConnection does not close the
        /// connection when the reader closes, unlike SqlClient.
        /// </summary>
        public SqlDataReader ExecuteReader(CommandBehavior behavior) => ExecuteReader();
        IDataReader IDbCommand.ExecuteReader() => ExecuteReader();
        IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior) => ExecuteReader();

        public int ExecuteNonQuery()
        {
            NpgsqlCommand command = Build();
            // When nothing is left to run after translation, the stub returns -1 without going to
            // the server. SqlClient instead throws InvalidOperationException when CommandText is
            // empty.
            if (CommandType != CommandType.StoredProcedure) return command.CommandText == "" ? -1 : command.ExecuteNonQuery();
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                    foreach (SqlParameter p in Parameters.Where(p => p.Direction != ParameterDirection.Input))
                        for (int i = 0; i < reader.FieldCount; i++)
                            if (reader.GetName(i).Equals(p.Name, StringComparison.OrdinalIgnoreCase)) p.Value = reader.GetValue(i);
            }
            // A stored procedure always gives -1 here, where SqlClient reports the rows its
            // statements affected unless NOCOUNT is on.
            return -1;
        }

        public object ExecuteScalar()
        {
            using (SqlDataReader reader = ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }
    }

    internal sealed class SqlDataReader : IDataReader
    {
        readonly NpgsqlDataReader reader;
        internal SqlDataReader(NpgsqlDataReader reader) { this.reader = reader; }

        public bool HasRows => reader.HasRows;
        public object this[int i] => reader[i];
        public object this[string name] => reader[name];
        public int Depth => reader.Depth;
        public bool IsClosed => reader.IsClosed;
        public int RecordsAffected => reader.RecordsAffected;
        public int FieldCount => reader.FieldCount;
        public bool Read() => reader.Read();
        public bool NextResult() => reader.NextResult();
        public void Close() => reader.Close();
        public void Dispose() => reader.Dispose();
        public DataTable GetSchemaTable() => reader.GetSchemaTable();
        public bool GetBoolean(int i) => reader.GetBoolean(i);
        public byte GetByte(int i) => reader.GetByte(i);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        public char GetChar(int i) => reader.GetChar(i);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        public IDataReader GetData(int i) => throw new NotSupportedException();
        public string GetDataTypeName(int i) => reader.GetDataTypeName(i);
        public DateTime GetDateTime(int i) => reader.GetDateTime(i);
        public decimal GetDecimal(int i) => reader.GetDecimal(i);
        public double GetDouble(int i) => reader.GetDouble(i);
        public Type GetFieldType(int i) => reader.GetFieldType(i);
        public float GetFloat(int i) => reader.GetFloat(i);
        public Guid GetGuid(int i) => reader.GetGuid(i);
        public short GetInt16(int i) => reader.GetInt16(i);
        public int GetInt32(int i) => reader.GetInt32(i);
        public long GetInt64(int i) => reader.GetInt64(i);
        public string GetName(int i) => reader.GetName(i);
        public int GetOrdinal(string name) => reader.GetOrdinal(name);
        public string GetString(int i) => reader.GetString(i);
        public object GetValue(int i) => reader.GetValue(i);
        public int GetValues(object[] values) => reader.GetValues(values);
        public bool IsDBNull(int i) => reader.IsDBNull(i);
    }
}
