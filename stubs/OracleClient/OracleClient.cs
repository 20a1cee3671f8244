// Stand-in for System.Data.OracleClient, which needs Oracle's native client and server, neither of
// which can be had here. Only the members the code calls; every call goes to PostgreSQL through
// Npgsql. An Oracle "data source" is a PostgreSQL database, its user a role (and a schema of the
// same name); the host and port come from PGHOST and PGPORT, else localhost:5432.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        VarChar,
        Cursor
    }

    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        private static string ToNpgsql(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder();
            pg.Host = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost";
            pg.Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432");
            object value;
            // Only data source, user id or user, and password are taken. Every other key that
            // System.Data.OracleClient honours, such as pooling or Unicode, is ignored.
            if (given.TryGetValue("data source", out value))
                pg.Database = (string)value;
            if (given.TryGetValue("user id", out value) || given.TryGetValue("user", out value))
                pg.Username = (string)value;
            if (given.TryGetValue("password", out value))
                pg.Password = (string)value;
            return pg.ConnectionString;
        }
    }

    public sealed class OracleParameter : IDataParameter
    {
        public OracleParameter()
        {
            Direction = ParameterDirection.Input;
        }

        public OracleParameter(string name, object value) : this()
        {
            ParameterName = name;
            Value = value;
        }

        public OracleParameter(string name, OracleType oracleType, int size) : this()
        {
            ParameterName = name;
            OracleType = oracleType;
            Size = size;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }
        /// <summary>
        /// OracleType, Size and DbType are not linked here and are never used when binding, which
        /// goes by the type of Value. In System.Data.OracleClient, setting DbType sets OracleType,
        /// and the two decide how the value is sent.
        /// </summary>
        public OracleType OracleType { get; set; }
        public int Size { get; set; }
        public DbType DbType { get; set; }
        public bool IsNullable { get { return true; } }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }

        internal bool IsInput
        {
            get { return Direction == ParameterDirection.Input || Direction == ParameterDirection.InputOutput; }
        }

        /// <summary>The name without Oracle's leading colon, as Npgsql binds it.</summary>
        internal string BareName
        {
            get { return ParameterName.TrimStart(':'); }
        }
    }

    public sealed class OracleParameterCollection
    {
        internal readonly List<OracleParameter> Items = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter parameter)
        {
            Items.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(IDataParameter parameter)
        {
            return Add((OracleParameter)parameter);
        }

        public OracleParameter Add(string name, OracleType oracleType)
        {
            return Add(new OracleParameter(name, oracleType, 0));
        }

        public OracleParameter Add(string name, OracleType oracleType, int size)
        {
            return Add(new OracleParameter(name, oracleType, size));
        }

        public OracleParameter this[string name]
        {
            // A name not in the collection throws InvalidOperationException here, from First,
            // where System.Data.OracleClient throws IndexOutOfRangeException.
            get { return Items.First(p => string.Equals(p.BareName, name.TrimStart(':'), StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public sealed class OracleCommand
    {
        public OracleCommand()
        {
            CommandType = CommandType.Text;
            CommandTimeout = 30;
            Parameters = new OracleParameterCollection();
        }

        public OracleCommand(string commandText, OracleConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OracleConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }
        public OracleParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                CallProcedure();
                return -1;
            }
            using (NpgsqlCommand command = ToNpgsql())
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// This method and ExecuteReader run CommandText as SQL text whatever CommandType is, where
        /// System.Data.OracleClient calls the stored procedure.
        /// </summary>
        public object ExecuteScalar()
        {
            using (NpgsqlCommand command = ToNpgsql())
                return command.ExecuteScalar();
        }

        public OracleDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new OracleDataReader(ToNpgsql().ExecuteReader(behavior));
        }

        /// <summary>The command as text, with its input parameters bound by name.</summary>
        internal NpgsqlCommand ToNpgsql()
        {
            NpgsqlCommand command = new NpgsqlCommand(CommandText, Connection.Inner);
            command.CommandTimeout = CommandTimeout;
            foreach (OracleParameter p in Parameters.Items.Where(p => p.IsInput))
                command.Parameters.AddWithValue(p.BareName, p.Value ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Calls the PostgreSQL function named by CommandText with the input parameters in order. Its
        /// OUT values come back into the output parameters by name; a Cursor output holds the name of
        /// the refcursor the function opened. Returns those cursor names in parameter order.
        /// </summary>
        internal List<string> CallProcedure()
        {
            List<OracleParameter> inputs = Parameters.Items.Where(p => p.IsInput).ToList();
            string sql = "select * from " + CommandText + "(" + string.Join(", ", inputs.Select((p, i) => "@p" + i)) + ")";
            List<string> cursors = new List<string>();
            using (NpgsqlCommand command = new NpgsqlCommand(sql, Connection.Inner))
            {
                command.CommandTimeout = CommandTimeout;
                for (int i = 0; i < inputs.Count; i++)
                    command.Parameters.AddWithValue("p" + i, inputs[i].Value ?? DBNull.Value);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    bool hasRow = reader.Read();
                    foreach (OracleParameter p in Parameters.Items.Where(p => p.Direction != ParameterDirection.Input))
                    {
                        p.Value = hasRow ? reader[p.BareName] : DBNull.Value;
                        if (p.OracleType == OracleType.Cursor && p.Value != DBNull.Value)
                            cursors.Add(p.Value.ToString());
                    }
                }
            }
            return cursors;
        }
    }

    public sealed class OracleDataReader : IDisposable
    {
        private readonly NpgsqlDataReader inner;

        internal OracleDataReader(NpgsqlDataReader reader)
        {
            inner = reader;
        }

        public int FieldCount
        {
            get { return inner.FieldCount; }
        }

        public object this[int ordinal]
        {
            get { return inner[ordinal]; }
        }

        public object this[string name]
        {
            get { return inner[name]; }
        }

        public bool Read()
        {
            return inner.Read();
        }

        public string GetName(int ordinal)
        {
            return inner.GetName(ordinal);
        }

        public void Close()
        {
            inner.Close();
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public sealed class OracleDataAdapter
    {
        internal bool HasCommandBuilder;

        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
            : this(new OracleCommand(selectCommandText, selectConnection))
        {
        }

        public OracleCommand SelectCommand { get; set; }
        public OracleCommand InsertCommand { get; set; }
        public OracleCommand UpdateCommand { get; set; }
        public OracleCommand DeleteCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            return Fill(dataSet, "Table");
        }

        /// <summary>
        /// Fills the result of SelectCommand into srcTable. For a stored procedure, the rows of each
        /// Cursor output, in parameter order, become srcTable, srcTable1, …: the function is called and
        /// its cursors fetched inside one transaction, outside which they would be gone.
        /// </summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            if (SelectCommand == null)
                throw new InvalidOperationException("The SelectCommand property has not been initialized before calling Fill.");
            NpgsqlConnection connection = SelectCommand.Connection.Inner;
            bool opened = connection.State != ConnectionState.Open;
            if (opened)
                connection.Open();
            try
            {
                if (SelectCommand.CommandType != CommandType.StoredProcedure)
                {
                    using (NpgsqlCommand command = SelectCommand.ToNpgsql())
                        return new NpgsqlDataAdapter(command).Fill(dataSet, srcTable);
                }
                using (NpgsqlTransaction transaction = connection.BeginTransaction())
                {
                    List<string> cursors = SelectCommand.CallProcedure();
                    int rows = 0;
                    if (cursors.Count > 0)
                    {
                        string fetch = string.Join("; ", cursors.Select(c => "fetch all from \"" + c.Replace("\"", "\"\"") + "\""));
                        using (NpgsqlCommand command = new NpgsqlCommand(fetch, connection, transaction))
                            rows = new NpgsqlDataAdapter(command).Fill(dataSet, srcTable);
                    }
                    transaction.Commit();
                    return rows;
                }
            }
            finally
            {
                if (opened)
                    connection.Close();
            }
        }

        /// <summary>
        /// Writes the table's added, changed and deleted rows back through the statements an
        /// OracleCommandBuilder makes from SelectCommand, which must return the table's key.
        /// </summary>
        public int Update(DataTable dataTable)
        {
            // InsertCommand, UpdateCommand and DeleteCommand are never used here.
            // System.Data.OracleClient runs them when they are set and needs a command builder
            // only for the ones left unset.
            if (!HasCommandBuilder)
                throw new InvalidOperationException("Update requires an OracleCommandBuilder for the adapter.");
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(SelectCommand.ToNpgsql()))
            using (new NpgsqlCommandBuilder(adapter))
                return adapter.Update(dataTable);
        }
    }

    public sealed class OracleCommandBuilder
    {
        public OracleCommandBuilder(OracleDataAdapter adapter)
        {
            adapter.HasCommandBuilder = true;
        }
    }
}
