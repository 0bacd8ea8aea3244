using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixvelia
{
  /// <summary>
  /// Provides database execution functionality.
  /// </summary>
  public static class DB
  {
    #region Nested types

    /// <summary>
    /// Passed to the <see cref="DB.ExecutionCompleted"/> event handler when the execution of a command or query has completed (normally or with exception).
    /// </summary>
    public class ExecutionCompletedEventArgs : EventArgs
    {
      public string ConnectionName { get; private set; }
      public string QueryName { get; private set; }
      public TimeSpan Duration { get; private set; }
      public Exception Exception { get; private set; }

      public ExecutionCompletedEventArgs(string connectionName, string queryName, TimeSpan duration, Exception exception)
      {
        ConnectionName = connectionName;
        QueryName = queryName;
        Duration = duration;
        Exception = exception;
      }

      public ExecutionCompletedEventArgs(string connectionName, string queryName, TimeSpan duration)
        : this(connectionName, queryName, duration, null) { }
    }

    /// <summary>
    /// A list of database parameters.
    /// Inherited from <see cref="List`IDbDataParameter"/>.
    /// </summary>
    public class Parameters : List<IDbDataParameter>
    {
      /// <summary>
      /// Initializes a new instance of the list class.
      /// </summary>
      public Parameters() : base(8) { }
      /// <summary>
      /// Creates a new parameter object and adds it to the list.
      /// </summary>
      /// <param name="name">Parameter name.</param>
      /// <param name="type">Database column type.</param>
      /// <param name="precision">Maximum number of digits used to represent the value.</param>
      /// <param name="scale">The number of decimal places to which value is resolved.</param>
      /// <param name="value">Parameter value.</param>
      /// <returns>A new database parameter.</returns>
      /// <remarks>Use for parameters of decimal value type.</remarks>
      public IDbDataParameter Add(string name, DbType type, byte precision, byte scale, object value)
      {
        IDbDataParameter p = this.Add(name, type);
        p.Precision = precision;
        p.Scale = scale;
        p.Value = value;
        return p;
      }
      /// <summary>
      /// Creates a new parameter object and adds it to the list.
      /// </summary>
      /// <param name="name">Parameter name.</param>
      /// <param name="type">Database column type.</param>
      /// <param name="size">Parameter size for string and binary types.</param>
      /// <param name="value">Parameter value.</param>
      /// <returns>A new database parameter.</returns>
      /// <remarks>Use for parameters of string value type, especially when TEXT (unlimited size) or VARCHAR(8000) types are not supported.</remarks>
      public IDbDataParameter Add(string name, DbType type, int size, object value)
      {
        IDbDataParameter p = this.Add(name, type);
        p.Size = size;
        p.Value = value;
        return p;
      }
      /// <summary>
      /// Creates a new parameter object and adds it to the list.
      /// </summary>
      /// <param name="name">Parameter name.</param>
      /// <param name="type">Database column type.</param>
      /// <param name="value">Parameter value.</param>
      /// <returns>A new database parameter.</returns>
      /// <remarks>Use for small-sized parameters regardless of underlaying value type.</remarks>
      public IDbDataParameter Add(string name, DbType type, object value)
      {
        IDbDataParameter p = this.Add(name, type);
        p.Value = value;
        return p;
      }
      /// <summary>
      /// Creates a new parameter object and adds it to the list.
      /// </summary>
      /// <param name="name">Parameter name.</param>
      /// <param name="type">Database column type.</param>
      /// <returns>A new database parameter.</returns>
      /// <remarks>Use for small-sized parameters regardless of underlaying value type.</remarks>
      public IDbDataParameter Add(string name, DbType type)
      {
        IDbDataParameter p = new DbDataParameter(name, type);
        this.Add(p);
        return p;
      }
    }

    /// <summary>
    /// A plain holder for parameter settings, not tied to any provider. AttachParameters copies it
    /// into a parameter created by the command, which keeps Parameters usable with any configured
    /// provider.
    /// </summary>
    private class DbDataParameter : IDbDataParameter
    {
      public string ParameterName { get; set; }
      public DbType DbType { get; set; }
      public int Size { get; set; }
      public object Value { get; set; }
      public byte Precision { get; set; }
      public byte Scale { get; set; }
      public ParameterDirection Direction { get; set; }
      /// <summary>
      /// Always reports that the parameter accepts nulls. Null values are sent as DBNull.Value by
      /// the From* helpers.
      /// </summary>
      public bool IsNullable { get { return true; } }
      public string SourceColumn { get; set; }
      public DataRowVersion SourceVersion { get; set; }

      public DbDataParameter(string parameterName, DbType dbType)
      {
        this.ParameterName = parameterName;
        this.DbType = dbType;
        this.Direction = ParameterDirection.Input;
      }
    }

    #endregion

    /// <summary>
    /// Generated after a command or query has been executed (normally or with exception).
    /// </summary>
    /// <param name="e">Command or query execution information.</param>
    public delegate void ExecutionCompletedEventHandler(ExecutionCompletedEventArgs e);
    /// <summary>
    /// Generated after a command or query has been executed (normally or with exception).
    /// </summary>
    public static event ExecutionCompletedEventHandler ExecutionCompleted;

    /// <summary>
    /// The name of connection in web.config or app.config file to use in commands and queries by default.
    /// </summary>
    /// <remarks>Use <see cref="DB.Init"/> to initialize this value, or let it stay as null to use the only one connection defined.</remarks>
    public static string ConnectionNameDefault { get; set; }

    /// <summary>
    /// The default value for command timeout, in seconds.
    /// </summary>
    /// <remarks>Use <see cref="DB.Init"/> to initialize this value, or let it stay as 0 to use .NET default.</remarks>
    public static int CommandTimeoutDefault { get; set; }

    /// <summary>
    /// Initializes the database object.
    /// </summary>
    /// <param name="connectionNameDefault">The name of connection in web.config or app.config file to use in commands and queries by default.</param>
    /// <param name="commandTimeoutDefault">The default value for command timeout, in seconds.</param>
    public static void Init(string connectionNameDefault, int commandTimeoutDefault)
    {
      ConnectionNameDefault = connectionNameDefault;
      CommandTimeoutDefault = commandTimeoutDefault;
    }

    /// <summary>
    /// Initializes the database object with no arguments.
    /// </summary>
    public static void Init()
    {
      Init(null, 0);
    }

    /// <summary>
    /// Creates a new database connection.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file to use in commands and queries by default.</param>
    /// <param name="dbFactory">A reference to the database provider factory used to create this connection.</param>
    /// <returns>A database connection instance.</returns>
    public static IDbConnection CreateConnection(string connectionName, out DbProviderFactory dbFactory)
    {
      // The connection name is resolved in this order: the argument, then ConnectionNameDefault,
      // then the single entry in the configuration. Zero or several entries with no name given is
      // an error.
      if (connectionName == null) connectionName = ConnectionNameDefault;
      if (connectionName == null)
      {
        if (ConfigurationManager.ConnectionStrings.Count == 1)
          connectionName = ConfigurationManager.ConnectionStrings[0].Name;
        else
          throw new ConfigurationErrorsException(
            "ConnectionStrings.Count is " + ConfigurationManager.ConnectionStrings.Count.ToString("#,0") + ", expected exactly one."
            );
      }

      ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[connectionName];
      if (connectionString == null)
        throw new ConfigurationErrorsException("Connection " + connectionName + " not found.");

      dbFactory = null;
      // Any provider-lookup exception is replaced by the "not found" error below, so the original
      // cause is lost.
      try
      {
        dbFactory = DbProviderFactories.GetFactory(connectionString.ProviderName);
      }

      catch { }
      if (dbFactory == null)
        throw new ConfigurationErrorsException("Database provider " + connectionString.ProviderName + " not found.");

      // The connection is returned closed. Callers open it, or let the adapter or the execute
      // methods open it as needed.
      IDbConnection connection = dbFactory.CreateConnection();
      connection.ConnectionString = connectionString.ConnectionString;

      return connection;
    }

    /// <summary>
    /// Creates a new database connection.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file to use in commands and queries by default.</param>
    /// <returns>A database connection instance.</returns>
    public static IDbConnection CreateConnection(string connectionName)
    {
      DbProviderFactory dbFactory;
      return CreateConnection(connectionName, out dbFactory);
    }

    /// <summary>
    /// Creates a new database connection.
    /// </summary>
    /// <returns>A database connection instance.</returns>
    public static IDbConnection CreateConnection()
    {
      return CreateConnection(null);
    }

    #region ExecuteDataTable

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string commandText, Parameters commandParameters)
    {
      return ExecuteDataTable(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteDataTable(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string commandText, int commandTimeout, Parameters commandParameters)
    {
      return ExecuteDataTable(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string connectionName, string commandText, Parameters commandParameters)
    {
      return ExecuteDataTable(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <param name="primaryKeyColumnName">The name of a column in the result that must become primary key.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName, string primaryKeyColumnName)
    {
      DbProviderFactory dbFactory;
      using (IDbConnection connection = CreateConnection(connectionName, out dbFactory))
      {
        return ExecuteDataTable(connectionName, connection, null, dbFactory, commandType, commandText, commandTimeout, commandParameters, queryName, primaryKeyColumnName);
      }
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file (for event handlers notification only).</param>
    /// <param name="connection">A database connection instance.</param>
    /// <param name="transaction">The transaction to execute the command within, or null.</param>
    /// <param name="dbFactory">A reference to the database provider factory, or null.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <param name="primaryKeyColumnName">The name of a column in the result that must become primary key.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string connectionName, IDbConnection connection, IDbTransaction transaction, DbProviderFactory dbFactory, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName, string primaryKeyColumnName)
    {
      return Execute(
        connectionName, queryName ?? RemoveNewLines(commandText),
        delegate()
        {
          IDbCommand command = connection.CreateCommand();
          command.Connection = connection;
          command.CommandType = commandType;
          command.CommandText = commandText;
          // A timeout of 0 or less keeps the provider's default timeout.
          if (commandTimeout > 0) command.CommandTimeout = commandTimeout;
          command.Transaction = transaction;
          AttachParameters(command, commandParameters);

          DataTable table;
          // The transaction overloads pass a null factory, so those queries use the reader-based
          // fallback instead of a data adapter.
          if (dbFactory != null)
          {
            // The adapter opens and closes the connection itself when it finds the connection
            // closed.
            IDbDataAdapter adapter = dbFactory.CreateDataAdapter();
            adapter.SelectCommand = command;
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);
            // Only the first result set is kept. The table is removed from the DataSet so it can
            // be returned without its parent. A statement that returns no result set fails here.
            table = dataSet.Tables[0];
            dataSet.Tables.Remove(table);
          }
          else  // fallback if dbFactory is not supplied
          {
            table = ExecuteDataTableWithoutAdapter(command);
          }

          // A primary key makes Rows.Find work on the result. Duplicate or null key values make
          // the assignment throw.
          if (primaryKeyColumnName != null)
          {
            DataColumn pkColumn = table.Columns[primaryKeyColumnName];
            if (pkColumn == null)
            {
              throw new ApplicationException("Table has no column named '" + primaryKeyColumnName + "' to become primary key");
            }
            table.PrimaryKey = new DataColumn[] { pkColumn };
          }

          return table;
        });
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(IDbTransaction transaction, string commandText, Parameters commandParameters)
    {
      // The connection name is null, so handlers of ExecutionCompleted see no connection name for
      // commands run in a transaction.
      return ExecuteDataTable(null, transaction.Connection, transaction, null, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <param name="primaryKeyColumnName">The name of a column in the result that must become primary key.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string commandText, Parameters commandParameters, string queryName, string primaryKeyColumnName)
    {
      return ExecuteDataTable(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName, primaryKeyColumnName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <param name="primaryKeyColumnName">The name of a column in the result that must become primary key.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string connectionName, string commandText, Parameters commandParameters, string queryName, string primaryKeyColumnName)
    {
      return ExecuteDataTable(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName, primaryKeyColumnName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a DataTable object with the requested data.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataTable object with the requested data.</returns>
    public static DataTable ExecuteDataTable(string connectionName, string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteDataTable(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName, null);
    }

    #endregion

    #region ExecuteSingleRow

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string commandText, Parameters commandParameters)
    {
      return ExecuteSingleRow(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteSingleRow(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string commandText, int commandTimeout, Parameters commandParameters)
    {
      return ExecuteSingleRow(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string connectionName, string commandText, Parameters commandParameters)
    {
      return ExecuteSingleRow(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      DbProviderFactory dbFactory;
      using (IDbConnection connection = CreateConnection(connectionName, out dbFactory))
      {
        return ExecuteSingleRow(connectionName, connection, null, dbFactory, commandType, commandText, commandTimeout, commandParameters, queryName);
      }
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file (for event handlers notification only).</param>
    /// <param name="connection">A database connection instance.</param>
    /// <param name="transaction">The transaction to execute the command within, or null.</param>
    /// <param name="dbFactory">A reference to the database provider factory, or null.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(string connectionName, IDbConnection connection, IDbTransaction transaction, DbProviderFactory dbFactory, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      DataTable table = ExecuteDataTable(connectionName, connection, transaction, dbFactory, commandType, commandText, commandTimeout, commandParameters, queryName, null);
      // Returns null for an empty result. Any rows after the first are discarded.
      return (table != null && table.Rows.Count > 0) ? table.Rows[0] : null;
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(IDbTransaction transaction, string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteSingleRow(null, transaction.Connection, transaction, null, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns the first row of the result.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>A DataRow object with the requested data, or null if no data is found.</returns>
    public static DataRow ExecuteSingleRow(IDbTransaction transaction, string commandText, Parameters commandParameters)
    {
      return ExecuteSingleRow(null, transaction.Connection, transaction, null, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    #endregion

    #region ExecuteSingleValue

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string commandText, Parameters commandParameters)
    {
      return ExecuteSingleValue(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteSingleValue(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string commandText, int commandTimeout, Parameters commandParameters)
    {
      return ExecuteSingleValue(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string connectionName, string commandText, Parameters commandParameters)
    {
      return ExecuteSingleValue(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      using (IDbConnection connection = CreateConnection(connectionName))
      {
        return ExecuteSingleValue(connectionName, connection, null, commandType, commandText, commandTimeout, commandParameters, queryName);
      }
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file (for event handlers notification only).</param>
    /// <param name="connection">A database connection instance.</param>
    /// <param name="transaction">The transaction to execute the command within, or null.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(string connectionName, IDbConnection connection, IDbTransaction transaction, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      return Execute(
        connectionName, queryName ?? RemoveNewLines(commandText),
        delegate()
        {
          IDbCommand command = connection.CreateCommand();
          command.Connection = connection;
          command.CommandType = commandType;
          command.CommandText = commandText;
          if (commandTimeout > 0) command.CommandTimeout = commandTimeout;
          command.Transaction = transaction;
          AttachParameters(command, commandParameters);

          // The connection is opened only if it was not already open, and it is put back in the
          // same state afterwards. A transaction's connection therefore stays open across calls.
          ConnectionState initialState = connection.State;
          if (initialState != ConnectionState.Open) connection.Open();
          object value = command.ExecuteScalar();
          // This close is skipped if ExecuteScalar throws. A connection created by the overload
          // that takes a connection name is still released by that overload's using block.
          if (initialState != ConnectionState.Open) connection.Close();

          return value;
        });
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(IDbTransaction transaction, string commandText, Parameters commandParameters)
    {
      return ExecuteSingleValue(null, transaction.Connection, transaction, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns a single value of type object or null if no data is found.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The value of the first column of the first row of the result, or null if no data is found.</returns>
    public static object ExecuteSingleValue(IDbTransaction transaction, string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteSingleValue(null, transaction.Connection, transaction, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    #endregion

    #region ExecuteNonQuery

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string commandText, Parameters commandParameters)
    {
      return ExecuteNonQuery(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteNonQuery(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string commandText, int commandTimeout, Parameters commandParameters)
    {
      return ExecuteNonQuery(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null);
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string connectionName, string commandText, Parameters commandParameters)
    {
      return ExecuteNonQuery(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      using (IDbConnection connection = CreateConnection(connectionName))
      {
        return ExecuteNonQuery(connectionName, connection, null, commandType, commandText, commandTimeout, commandParameters, queryName);
      }
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file (for event handlers notification only).</param>
    /// <param name="connection">A database connection instance.</param>
    /// <param name="transaction">The transaction to execute the command within, or null.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(string connectionName, IDbConnection connection, IDbTransaction transaction, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      return Execute(
        connectionName, queryName ?? RemoveNewLines(commandText),
        delegate()
        {
          IDbCommand command = connection.CreateCommand();
          command.Connection = connection;
          command.CommandType = commandType;
          command.CommandText = commandText;
          if (commandTimeout > 0) command.CommandTimeout = commandTimeout;
          command.Transaction = transaction;
          AttachParameters(command, commandParameters);

          // The same open and restore rule as ExecuteSingleValue applies: a connection that came
          // in open is left open for the transaction that owns it.
          ConnectionState initialState = connection.State;
          if (initialState != ConnectionState.Open) connection.Open();
          int affectedRows = command.ExecuteNonQuery();
          if (initialState != ConnectionState.Open) connection.Close();

          return affectedRows;
        });
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(IDbTransaction transaction, string commandText, Parameters commandParameters)
    {
      return ExecuteNonQuery(null, transaction.Connection, transaction, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a statement that returns no result, such as UPDATE, INSERT, or DELETE, and returns the number of affected rows.
    /// </summary>
    /// <param name="transaction">The transaction to execute the command within.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>The number of rows affected by the execution of a T-SQL statement.</returns>
    public static int ExecuteNonQuery(IDbTransaction transaction, string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteNonQuery(null, transaction.Connection, transaction, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    #endregion

    #region ExecuteReader

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string commandText, Parameters commandParameters)
    {
      return ExecuteReader(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string commandText, Parameters commandParameters, string queryName)
    {
      return ExecuteReader(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string commandText, int commandTimeout, Parameters commandParameters)
    {
      return ExecuteReader(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string connectionName, string commandText, Parameters commandParameters)
    {
      return ExecuteReader(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      // The connection is not disposed here. Its lifetime passes to the returned reader through
      // CommandBehavior.CloseConnection, so the caller must dispose the reader.
      IDbConnection connection = CreateConnection(connectionName);
      return ExecuteReader(connectionName, connection, null, commandType, commandText, commandTimeout, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an IDataReader object.
    /// </summary>
    /// <param name="connectionName">The name of connection in web.config or app.config file (for event handlers notification only).</param>
    /// <param name="connection">A database connection instance.</param>
    /// <param name="transaction">The transaction to execute the command within, or null.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>An IDataReader object with the requested data.</returns>
    /// <remarks>
    /// The database connection is closed when calling Dispose() or Close() methods of the result.
    /// </remarks>
    public static IDataReader ExecuteReader(string connectionName, IDbConnection connection, IDbTransaction transaction, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName)
    {
      return Execute(
        connectionName, queryName ?? RemoveNewLines(commandText),
        delegate()
        {
          IDbCommand command = connection.CreateCommand();
          command.Connection = connection;
          command.CommandType = commandType;
          command.CommandText = commandText;
          if (commandTimeout > 0) command.CommandTimeout = commandTimeout;
          command.Transaction = transaction;
          AttachParameters(command, commandParameters);

          ConnectionState initialState = connection.State;
          if (initialState != ConnectionState.Open) connection.Open();

          IDataReader reader;
          try
          {
            // The reader closes the connection only when this call opened it. A connection that
            // was already open, for example one in a caller's transaction, stays open after the
            // reader is disposed.
            reader = command.ExecuteReader(initialState == ConnectionState.Open ? CommandBehavior.Default : CommandBehavior.CloseConnection);
          }
          catch
          {
            // If execution fails, no reader exists to close the connection, so a connection opened
            // here is closed before the exception is rethrown.
            if (initialState != ConnectionState.Open) connection.Close();
            throw;
          }

          return reader;
        });
    }

    #endregion

    #region ExecuteArray

    /// <summary>
    /// Executes a query that selects data, and returns an array of values.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An generic array with the requested data of the specified type.</returns>
    public static T[] ExecuteArray<T>(string commandText, Parameters commandParameters) where T : IConvertible
    {
      return ExecuteArray<T>(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an array of values.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>An generic array with the requested data of the specified type.</returns>
    public static T[] ExecuteArray<T>(string commandText, Parameters commandParameters, string queryName) where T : IConvertible
    {
      return ExecuteArray<T>(ConnectionNameDefault, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, queryName);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an array of values.
    /// </summary>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An generic array with the requested data of the specified type.</returns>
    public static T[] ExecuteArray<T>(string commandText, int commandTimeout, Parameters commandParameters) where T : IConvertible
    {
      return ExecuteArray<T>(ConnectionNameDefault, CommandType.Text, commandText, commandTimeout, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an array of values.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <returns>An generic array with the requested data of the specified type.</returns>
    public static T[] ExecuteArray<T>(string connectionName, string commandText, Parameters commandParameters) where T : IConvertible
    {
      return ExecuteArray<T>(connectionName, CommandType.Text, commandText, CommandTimeoutDefault, commandParameters, null);
    }

    /// <summary>
    /// Executes a query that selects data, and returns an array of values.
    /// </summary>
    /// <param name="connectionName">The name of a connection in web.config or app.config file to execute the command.</param>
    /// <param name="commandType">A value indicating how commandText is interpreted.</param>
    /// <param name="commandText">A T-SQL statement.</param>
    /// <param name="commandTimeout">Gets or sets the wait time before terminating the attempt to execute a command and generating an error.</param>
    /// <param name="commandParameters">Command parameters.</param>
    /// <param name="queryName">Name of the query for identification in events handlers.</param>
    /// <returns>An generic array with the requested data of the specified type.</returns>
    public static T[] ExecuteArray<T>(string connectionName, CommandType commandType, string commandText, int commandTimeout, Parameters commandParameters, string queryName) where T : IConvertible
    {
      List<T> list = new List<T>();
      Func<object, T> converter = GetConverter<T>();

      using (IDataReader reader = ExecuteReader(connectionName, commandType, commandText, commandTimeout, commandParameters, queryName))
      {
        while (reader.Read())
        {
          // Only the first column of each row is read.
          list.Add(converter(reader[0]));
        }
      }

      return list.ToArray();
    }

    private static Func<object, T> GetConverter<T>() where T : IConvertible
    {
      // Only int and string are supported. The null conventions apply, so a NULL database value
      // becomes int.MinValue or null.
      if (typeof(T) == typeof(int))
        return delegate(object value) { return (T)(IConvertible)ToInt32(value); };
      else if (typeof(T) == typeof(string))
        return delegate(object value) { return (T)(IConvertible)ToString(value); };

      else
        throw new NotImplementedException("DB.GetConverter<" + typeof(T).Name + "> is not implemented.");
    }

    #endregion

    #region Helper functions

    private static string EscapeLikeTerm(string term)
    {
      // Wraps LIKE wildcards in brackets so they match literally. For example, "50%_a" becomes
      // "50[%][_]a".
      return term == null ? null : Regex.Replace(term, @"([%_\[\]])", "[$1]");
    }

    /// <summary>
    /// Converts a DataTable object to Dictionary<T, DataRow>.
    /// </summary>
    /// <typeparam name="T">Type of key; must be supported by the DataTable column.</typeparam>
    /// <param name="dataTable">DataTable to convert.</param>
    /// <param name="columnName">The name of column to use as dictionary key.</param>
    /// <returns>Dictionary object, where the specified column is used as key, and the values are the appropriate DataTable rows.</returns>
    public static Dictionary<T, DataRow> ToDictionary<T>(DataTable dataTable, string columnName)
    {
      Dictionary<T, DataRow> dictionary = new Dictionary<T, DataRow>(dataTable.Rows.Count);
      DataColumn column = dataTable.Columns[columnName];
      T key;

      foreach (DataRow row in dataTable.Rows)
      {
        // The cast is an unboxing, so T must be exactly the column's stored type. A DBNull value
        // or a duplicate key throws.
        key = (T)row[column];
        dictionary.Add(key, row);
      }

      return dictionary;
    }

    /// <summary>
    /// Gets the index of a data reader column in a safe way, considering case insensitity.
    /// </summary>
    /// <param name="reader">The data reader.</param>
    /// <param name="columnName">Name of the column.</param>
    /// <returns>Zero-based index of the specified column.</returns>
    public static int GetReaderOrdinalSafe(IDataReader reader, string columnName)
    {
      // Returns -1 when no column has that name. GetReaderValueSafe turns -1 into null, so a
      // missing column and a NULL value look the same to the caller.
      for (int i = 0; i < reader.FieldCount; i++)
      {
        if (string.Equals(reader.GetName(i), columnName, StringComparison.InvariantCultureIgnoreCase)) { return i; }
      }
      return -1;
    }

    /// <summary>
    /// Gets the value of a data reader column safely by name, considering case insensitity.
    /// </summary>
    /// <param name="reader">The data reader.</param>
    /// <param name="columnName">Name of the column.</param>
    /// <returns>Object representing the data at the specified column.</returns>
    public static object GetReaderValueSafe(IDataReader reader, string columnName)
    {
      int ordinal = GetReaderOrdinalSafe(reader, columnName);
      return ordinal == -1 ? null : reader[ordinal];
    }

    /// <summary>
    /// Determines whether an exception indicates that the database server or database cannot be reached.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns>This function returns true if the exception is a SQL exception with one of the appropriate error numbers; false otherwise.</returns>
    public static bool ServerUnavailable(Exception exception)
    {
      if (exception == null) return false;
      SqlException sqlException;
      sqlException = exception as SqlException;
      if (sqlException == null) return false;
      // These error numbers are taken as meaning the server or database cannot be reached. Any
      // other SqlException, or any other exception type, returns false.
      if (sqlException.Number == 53) return true;
      if (sqlException.Number == 18456) return true;
      if (sqlException.Number == 4060) return true;
      return false;
    }
    #endregion

    #region ToString, FromString, etc
    private static bool IsNullOrDbNull(object value)
    {
      return Convert.IsDBNull(value) || value == null;
    }

    /// <summary>
    /// Converts an object into string or null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static string ToString(object value)
    {
      return IsNullOrDbNull(value) ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Converts an object into string or empty string if value is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static string ToStringNotNull(object value)
    {
      return IsNullOrDbNull(value) ? "" : Convert.ToString(value);
    }

    /// <summary>
    /// Converts a string or null into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If string is null or empty, DBNull.Value is returned.
    /// </remarks>
    public static object FromString(string value)
    {
      // An empty string is stored as NULL. Use FromStringAllowEmpty to keep an empty string.
      return (value == null || value == "") ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts a string or null into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If string is null, DBNull.Value is returned.
    /// </remarks>
    public static object FromStringAllowEmpty(string value)
    {
      return value == null ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into integer or int.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static int ToInt32(object value)
    {
      // int.MinValue stands for null. A real value of int.MinValue therefore cannot be stored,
      // because FromInt32 turns it into NULL.
      return IsNullOrDbNull(value) ? int.MinValue : Convert.ToInt32(value);
    }

    /// <summary>
    /// Converts an object into integer.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <param name="nullValue">The value to return if the source value is null or DBNull.Value.</param>
    /// <returns>The converted value.</returns>
    public static int ToInt32(object value, int nullValue)
    {
      return IsNullOrDbNull(value) ? nullValue : Convert.ToInt32(value);
    }

    /// <summary>
    /// Converts an integer into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If int.MinValue (the convention of null integers) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromInt32(int value)
    {
      return value == int.MinValue ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into short integer or short.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <param name="nullValue">The value to return if the source value is null or DBNull.Value.</param>
    /// <returns>The converted value.</returns>
    public static short ToInt16(object value, short nullValue)
    {
      return IsNullOrDbNull(value) ? nullValue : Convert.ToInt16(value);
    }

    /// <summary>
    /// Converts an object into short integer or short.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static short ToInt16(object value)
    {
      return ToInt16(value, short.MinValue);
    }

    /// <summary>
    /// Converts a short integer into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If short.MinValue (the convention of null integers) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromInt16(short value)
    {
      return value == short.MinValue ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into double floating point or double.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static double ToDouble(object value)
    {
      return IsNullOrDbNull(value) ? double.MinValue : Convert.ToDouble(value);
    }

    /// <summary>
    /// Converts a double floating point into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If double.MinValue (the convention of null integers) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromDouble(double value)
    {
      return value == double.MinValue ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into decimal floating point or decimal.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static decimal ToDecimal(object value)
    {
      return IsNullOrDbNull(value) ? decimal.MinValue : Convert.ToDecimal(value);
    }

    /// <summary>
    /// Converts a decimal floating point into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If decimal.MinValue (the convention of null integers) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromDecimal(decimal value)
    {
      return value == decimal.MinValue ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into byte integer or 0 (byte.MinValue) if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static byte ToByte(object value)
    {
      return IsNullOrDbNull(value) ? byte.MinValue : Convert.ToByte(value);
    }

    /// <summary>
    /// Converts a byte integer into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If byte.MinValue (the convention of null integers) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromByte(byte value)
    {
      // byte.MinValue is 0, so a real zero byte is written as NULL.
      return value == byte.MinValue ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into bool or false if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static bool ToBoolean(object value)
    {
      return IsNullOrDbNull(value) ? false : Convert.ToInt32(value) != 0;
    }

    /// <summary>
    /// Converts an object into bool?.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static object ToBooleanNullable(object value)
    {
      return IsNullOrDbNull(value) ? DBNull.Value : (object)(Convert.ToInt32(value) != 0);
    }

    /// <summary>
    /// Converts an bool into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static object FromBoolean(bool value)
    {
      // Booleans are stored as the shorts 1 and 0. ToBoolean reads any non-zero integer as true.
      return value ? (short)1 : (short)0;
    }

    /// <summary>
    /// Converts an object into DateTime or DateTime.MinValue if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static DateTime ToDateTime(object value)
    {
      return IsNullOrDbNull(value) ? DateTime.MinValue : Convert.ToDateTime(value);
    }

    /// <summary>
    /// Converts a date time into a database object.
    /// </summary>
    /// <param name="date">The DateTime value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If DateTime.MinValue (the convention of null dates) is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromDateTime(DateTime date)
    {
      // DateTime.MinValue is the null convention and becomes NULL. Other out-of-range dates are
      // clamped, not rejected. For example, 0100-01-01 is stored as 1753-01-01.
      if (date == DateTime.MinValue) { return DBNull.Value; }

      if (date < SqlDateTime.MinValue.Value)
      {
        return SqlDateTime.MinValue.Value;
      }

      if (date > SqlDateTime.MaxValue.Value)
      {
        return SqlDateTime.MaxValue.Value;
      }

      return date;
    }

    /// <summary>
    /// Converts a Guid into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If Guid.Empty is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromGuid(Guid value)
    {
      return value == Guid.Empty ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an object into Guid or Guid.Empty if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static Guid ToGuid(object value)
    {
      // The value is read through its string form, so a string column holding a GUID also
      // converts. Text that is not a valid GUID throws FormatException.
      return IsNullOrDbNull(value) ? Guid.Empty : new Guid(Convert.ToString(value));
    }

    /// <summary>
    /// Converts an object into array of bytes or null if the object is null.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static byte[] ToByteArray(object value)
    {
      return IsNullOrDbNull(value) ? null : (byte[])value;
    }

    /// <summary>
    /// Converts an array of bytes into a database object.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <remarks>
    /// If null is supplied, DBNull.Value is returned.
    /// </remarks>
    public static object FromByteArray(byte[] value)
    {
      return value == null ? DBNull.Value : (object)value;
    }

    /// <summary>
    /// Converts an array of integers into a SQL IN (...) clause parameter.
    /// </summary>
    /// <param name="ids">The integers to use in the clause.</param>
    /// <returns>String of comma-separated integers, or NULL if no integers are supplied.</returns>
    public static string ToInClause(int[] ids)
    {
      // An empty list gives "NULL", so "IN (NULL)" matches no rows instead of producing invalid
      // SQL. The ids are written directly into the SQL text.
      if (ids == null || ids.Length == 0) return "NULL";

      StringBuilder b = new StringBuilder();
      for (int i = 0; i < ids.Length; i++)
      {
        if (i > 0) b.Append(",");
        b.Append(ids[i]);
      }

      return b.ToString();
    }
    #endregion

    #region Internal functions

    private static void AttachParameters(IDbCommand command, Parameters parameters)
    {
      if (parameters == null) return;
      AttachParameters(command, parameters.ToArray());
    }

    private static void AttachParameters(IDbCommand command, IDbDataParameter[] parameters)
    {
      if (parameters == null) return;

      // The reorder has to happen before the copy loop below, because the parameters are added to
      // the command in array order.
      ReorderParameters(parameters, command);

      foreach (IDbDataParameter p0 in parameters)
      {
        // Each parameter is copied into a provider-specific one, because DbDataParameter is a
        // plain holder that no provider accepts directly.
        IDbDataParameter p = command.CreateParameter();
        p.ParameterName = p0.ParameterName;
        p.DbType = p0.DbType;
        p.Size = p0.Size;
        p.Value = p0.Value;
        p.Precision = p0.Precision;
        p.Scale = p0.Scale;
        p.Direction = p0.Direction;
        command.Parameters.Add(p);
      }
    }

    /// <summary>
    /// Reorders the parameters for correct positioning when used with parameterized SQL statements;
    /// Needed for MS Access statements, which does not correlate names with parameters (uses positional parameters).
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="command"></param>
    private static void ReorderParameters(IDataParameter[] parameters, IDbCommand command)
    {
      if (parameters == null) throw new ArgumentNullException("parameters");
      if (command == null) throw new ArgumentNullException("command");

      // Access command? Reorder parameters as needed
      if (!(command is System.Data.OleDb.OleDbCommand)) return;

      // Nothing to do?
      if (parameters.Length <= 1) return;

      // OLE DB binds parameters by position, so the list is rebuilt in the order the names occur
      // in the command text. The lookbehind skips "@@" system names such as @@IDENTITY. Example:
      // for "WHERE b = @B AND a = @A", the supplied list [@A, @B] becomes [@B, @A].
      MatchCollection mc = Regex.Matches(command.CommandText, @"(?<!@)@\w+");
      Dictionary<string, IDataParameter> dicParams = new Dictionary<string, IDataParameter>(command.Parameters.Count, StringComparer.InvariantCultureIgnoreCase);
      foreach (IDataParameter p in parameters)
      {
        // Duplicate parameter names throw here, because Dictionary.Add rejects a repeated key and
        // the comparer ignores case.
        dicParams.Add(p.ParameterName, p);
      }
      List<IDataParameter> lstParams = new List<IDataParameter>(parameters.Length);
      foreach (Match m in mc)
      {
        string s = m.Value;
        IDataParameter p;
        if (dicParams.TryGetValue(s, out p))
        {
          lstParams.Add(p);
          dicParams.Remove(s);
        }
        else
        {
          // A name that occurs a second time in the text was already taken on its first
          // occurrence, so it is skipped and not bound twice. A name that never matched a supplied
          // parameter is an error.
          if (lstParams.Exists(delegate(IDataParameter p0) { return string.Equals(p0.ParameterName, s, StringComparison.InvariantCultureIgnoreCase); }))
          {
            continue;
          }
          else
          {
            throw new ApplicationException("Command parameter " + s + " is not supplied.");
          }
        }
      }
      // Every supplied parameter must appear in the text. Leftovers throw an exception rather than
      // shifting the positions of the others.
      if (dicParams.Count > 0)
      {
        List<string> unused = new List<string>();
        foreach (string s in dicParams.Keys)
        {
          unused.Add(s);
        }
        throw new ApplicationException("Command is supplied with " + dicParams.Count + " unused parameters (" + string.Join(", ", unused.ToArray()) + ").");
      }
      // The caller's array is overwritten in place only when the counts match. The copy loop that
      // runs after this method depends on that new order.
      if (parameters.Length == lstParams.Count)
      {
        for (int i = 0; i < parameters.Length; i++)
        {
          parameters[i] = lstParams[i];
        }
      }
    }

    private static DataTable ExecuteDataTableWithoutAdapter(IDbCommand command)
    {
      if (command.Connection == null)
      {
        throw new InvalidOperationException("Command.Connection property has not been initialized.");
      }

      // SingleResult matches the adapter path, where only the first result set is kept.
      CommandBehavior behavior = CommandBehavior.SingleResult;
      // The connection is opened and closed here only when it is fully Closed. Any other state is
      // left as the caller set it.
      if (command.Connection.State == ConnectionState.Closed)
      {
        command.Connection.Open();
        behavior |= CommandBehavior.CloseConnection;
      }

      DataTable table = new DataTable("Table");
      // BeginLoadData suspends constraint checks and index upkeep while the rows load. EndLoadData
      // turns them back on and checks them.
      table.BeginLoadData();
      using (IDataReader reader = command.ExecuteReader(behavior))
      {
        int fieldCount = reader.FieldCount;
        for (int i = 0; i < fieldCount; i++)
          table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        while (reader.Read())
        {
          // A fresh array is needed for each row, because Rows.Add copies values from the array it
          // is given.
          object[] values = new object[fieldCount];
          reader.GetValues(values);
          table.Rows.Add(values);
        }
      }
      table.EndLoadData();

      return table;
    }

    /// <summary>
    /// Times an action and raises ExecutionCompleted exactly once, whether the action succeeds or
    /// fails. On failure the exception goes to the handlers and is then rethrown with its original
    /// stack.
    /// </summary>
    private static TResult Execute<TResult>(string connectionName, string queryName, Func<TResult> action)
    {
      Stopwatch sw = new Stopwatch();
      sw.Start();

      try
      {
        TResult result = action();

        sw.Stop();

        // The timer is stopped before the handlers run, so a slow handler is not counted in the
        // query's duration.
        if (ExecutionCompleted != null)
        {
          ExecutionCompleted(new ExecutionCompletedEventArgs(connectionName, queryName, sw.Elapsed));
        }

        return result;
      }
      catch (Exception exception)
      {
        sw.Stop();

        if (ExecutionCompleted != null)
        {
          // If a handler throws while a failure is being reported, the handler's exception
          // replaces the original one.
          ExecutionCompleted(new ExecutionCompletedEventArgs(connectionName, queryName, sw.Elapsed, exception));
        }

        throw;
      }
    }

    /// <summary>
    /// Gives the event a one-line query name when the caller passes none. For example, "SELECT a\n
    /// FROM t" becomes "SELECT a FROM t".
    /// </summary>
    private static string RemoveNewLines(string text)
    {
      return text == null ? null : Regex.Replace(text, @"\s+", " ").Trim();
    }
    #endregion

    #region Queries & commands

    #region Common

    public static bool Authenticate(Guid storeId, Guid terminalId, Guid userId, out string terminalName)
    {
      Parameters parameters = new Parameters();
      parameters.Add("@Store_Id", DbType.Guid, DB.FromGuid(storeId));
      parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
      parameters.Add("@User_Id", DbType.Guid, DB.FromGuid(userId));

      const string query = @"
SELECT TerminalType
FROM Terminal
INNER JOIN Store ON Store.Id = Terminal.Store_Id
INNER JOIN TerminalUser ON TerminalUser.Terminal_Id = Terminal.Id
INNER JOIN [User] ON [User].Id = TerminalUser.User_Id
WHERE Terminal.Id = @Terminal_Id
  AND Store.Id = @Store_Id
  AND [User].Id = @User_Id
  AND Terminal.Active = 1
  AND Store.Active = 1
  AND [User].Active = 1
  AND [User].IsApproved = 1
            ";

      // The TerminalType column is returned as terminalName. When no row matches all the active
      // and approved filters, ExecuteScalar returns null and authentication fails.
      terminalName = DB.ToString(
        DB.ExecuteSingleValue(
          query,
          parameters,
          MethodBase.GetCurrentMethod().Name
          )
      );

      // A TerminalType value of NULL in the database also reads as not authenticated.
      return terminalName != null;
    }
    #endregion

    #region SyncSales

    public static DateTime Batch_GetMaxDateByTerminal(Guid terminalId)
    {
      Parameters parameters = new Parameters();
      parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));

      const string query = @"
SELECT MAX(Date)
FROM SyncSales.Batch
WHERE Terminal_Id = @Terminal_Id
            ";

      // When the terminal has no batches, MAX returns NULL, which becomes DateTime.MinValue, the
      // null convention.
      return DB.ToDateTime(
        DB.ExecuteSingleValue(query, parameters, MethodBase.GetCurrentMethod().Name)
      );
    }

    public static bool Batch_ExistsByTerminalAndDate(Guid terminalId, DateTime date)
    {
      Parameters parameters = new Parameters();
      parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
      // Only the date part is compared, so any time of day maps to the same batch day.
      parameters.Add("@Date", DbType.Date, DB.FromDateTime(date.Date));

      const string query = @"
SELECT COUNT(*)
FROM SyncSales.Batch
WHERE Terminal_Id = @Terminal_Id AND Date = @Date
            ";

      // Any count above zero means a batch exists for that day. Duplicate batches for the same day
      // are not rejected here.
      return DB.ToInt32(
        DB.ExecuteSingleValue(query, parameters, MethodBase.GetCurrentMethod().Name)
      ) > 0;
    }

    public static int Batch_Insert(IDbTransaction transaction, DateTime date, string ip, Guid storeId, Guid terminalId, Guid userId, int recordsCount)
    {
      Parameters parameters = new Parameters();
      parameters.Add("@Date", DbType.Date, DB.FromDateTime(date));
      parameters.Add("@IP", DbType.String, 15, DB.FromString(ip));
      parameters.Add("@Store_Id", DbType.Guid, DB.FromGuid(storeId));
      parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
      parameters.Add("@User_Id", DbType.Guid, DB.FromGuid(userId));
      parameters.Add("@RecordsCount", DbType.Int32, DB.FromInt32(recordsCount));

      // SCOPE_IDENTITY returns the new identity as numeric, so ToInt32 converts it to the batch
      // id. The insert runs in the caller's transaction so that its sale lines can commit or roll
      // back with it.
      const string query = @"
INSERT INTO SyncSales.Batch
(Date, IP, Store_Id, Terminal_Id, User_Id, RecordsCount)
VALUES
(@Date, @IP, @Store_Id, @Terminal_Id, @User_Id, @RecordsCount)
SELECT SCOPE_IDENTITY()
            ";

      return DB.ToInt32(
        DB.ExecuteSingleValue(transaction, query, parameters, MethodBase.GetCurrentMethod().Name));
    }

    /// <summary>
    /// Returns the id of the row for the value, inserting the row first if it does not exist. The
    /// check and the insert are separate statements with no lock hint, so two calls running at the
    /// same time may both insert.
    /// </summary>
    public static int Guid_EnsureValueExists(Guid value)
    {
      Parameters parameters = new Parameters();
      // Guid.Empty is sent as NULL. "Value = NULL" never matches, so each call for it takes the
      // insert branch.
      parameters.Add("@Value", DbType.Guid, DB.FromGuid(value));

      const string query = @"
DECLARE @Id int
SET @Id = (SELECT Id FROM SyncSales.Guid WHERE Value = @Value)
IF (@Id IS NOT NULL) BEGIN
  SELECT @Id
END ELSE BEGIN
  INSERT INTO SyncSales.Guid (Value) VALUES (@Value)
  SELECT SCOPE_IDENTITY()
END
            ";

      return DB.ToInt32(
        DB.ExecuteSingleValue(query, parameters, MethodBase.GetCurrentMethod().Name)
      );
    }

    /// <summary>
    /// Runs outside any transaction, so an inserted literal stays even if the batch that needed it
    /// is rolled back.
    /// </summary>
    public static int Literal_EnsureValueExists(string value)
    {
      Parameters parameters = new Parameters();
      // An empty string is sent as NULL, so it behaves like a missing value and never matches an
      // existing row.
      parameters.Add("@Value", DbType.String, 256, DB.FromString(value));

      const string query = @"
DECLARE @Id int
SET @Id = (SELECT Id FROM SyncSales.Literal WHERE Value = @Value)
IF (@Id IS NOT NULL) BEGIN
  SELECT @Id
END ELSE BEGIN
  INSERT INTO SyncSales.Literal (Value) VALUES (@Value)
  SELECT SCOPE_IDENTITY()
END
            ";

      return DB.ToInt32(
        DB.ExecuteSingleValue(query, parameters, MethodBase.GetCurrentMethod().Name)
      );
    }

    /// <summary>
    /// Inserts one sale line in the batch's transaction. An int id equal to int.MinValue or a
    /// decimal equal to decimal.MinValue is stored as NULL, following the null conventions.
    /// </summary>
    public static void SaleRecord_Insert(IDbTransaction transaction, int batchId, int batchOrdinal, string saleNumber, DateTime issueDate, int productGuidId, int productDescriptionId, int productCategoryGuidId, int productCategoryDescriptionId, int productBarcodeGuidId, int productBarcodeValueId, decimal quantity, decimal salePrice, decimal vatPercent, decimal netAmount, decimal vatAmount, decimal totalAmount)
    {
      Parameters parameters = new Parameters();
      parameters.Add("@Batch_Id", DbType.Int32, DB.FromInt32(batchId));
      parameters.Add("@Batch_Ordinal", DbType.Int32, DB.FromInt32(batchOrdinal));
      parameters.Add("@SaleNumber", DbType.String, 16, DB.FromString(saleNumber));
      // An issue date outside the SQL datetime range is clamped to that range, and
      // DateTime.MinValue is stored as NULL.
      parameters.Add("@IssueDate", DbType.DateTime, DB.FromDateTime(issueDate));
      parameters.Add("@ProductGuid_Id", DbType.Int32, DB.FromInt32(productGuidId));
      parameters.Add("@ProductDescription_Id", DbType.Int32, DB.FromInt32(productDescriptionId));
      parameters.Add("@ProductCategoryGuid_Id", DbType.Int32, DB.FromInt32(productCategoryGuidId));
      parameters.Add("@ProductCategoryDescription_Id", DbType.Int32, DB.FromInt32(productCategoryDescriptionId));
      parameters.Add("@ProductBarcodeGuid_Id", DbType.Int32, DB.FromInt32(productBarcodeGuidId));
      parameters.Add("@ProductBarcodeValue_Id", DbType.Int32, DB.FromInt32(productBarcodeValueId));
      parameters.Add("@Quantity", DbType.Decimal, DB.FromDecimal(quantity));
      parameters.Add("@SalePrice", DbType.Decimal, DB.FromDecimal(salePrice));
      parameters.Add("@VatPercent", DbType.Decimal, DB.FromDecimal(vatPercent));
      parameters.Add("@NetAmount", DbType.Decimal, DB.FromDecimal(netAmount));
      parameters.Add("@VatAmount", DbType.Decimal, DB.FromDecimal(vatAmount));
      parameters.Add("@TotalAmount", DbType.Decimal, DB.FromDecimal(totalAmount));

      const string query = @"
INSERT INTO SyncSales.SaleRecord
(Batch_Id, Batch_Ordinal, SaleNumber, IssueDate, ProductGuid_Id, ProductDescription_Id, ProductCategoryGuid_Id, ProductCategoryDescription_Id, ProductBarcodeGuid_Id, ProductBarcodeValue_Id, Quantity, SalePrice, VatPercent, NetAmount, VatAmount, TotalAmount)
VALUES
(@Batch_Id, @Batch_Ordinal, @SaleNumber, @IssueDate, @ProductGuid_Id, @ProductDescription_Id, @ProductCategoryGuid_Id, @ProductCategoryDescription_Id, @ProductBarcodeGuid_Id, @ProductBarcodeValue_Id, @Quantity, @SalePrice, @VatPercent, @NetAmount, @VatAmount, @TotalAmount)
            ";

      DB.ExecuteNonQuery(transaction, query, parameters, MethodBase.GetCurrentMethod().Name);
    }
    #endregion

    #region SyncSales.Monitor

    public static DataTable Batch_GetListRecentPlus()
    {
      // The list is empty because these queries take no parameters.
      Parameters parameters = new Parameters();

      // Lists batches inserted within the last 28 hours. DATEDIFF counts hour boundaries crossed,
      // so the window can be up to about an hour longer than 28 full hours.
      const string query = @"
SELECT
  Batch.Date,
  Batch.IP,
  Batch.RecordsCount,
  Batch.InsertedOn,
  Store.Description AS Store
FROM SyncSales.Batch
INNER JOIN Store ON Store.Id = Batch.Store_Id
WHERE DATEDIFF(hour, Batch.InsertedOn, GETDATE()) < 28
ORDER BY Batch.InsertedOn
            ";

      return DB.ExecuteDataTable(query, parameters, MethodBase.GetCurrentMethod().Name);
    }

    public static DataTable Batch_GetListLastPerStore()
    {
      Parameters parameters = new Parameters();

      // The highest Id in each store stands in for the latest batch, which assumes Ids grow with
      // insertion order.
      const string query = @"
SELECT
  Batch.Date,
  Batch.IP,
  Batch.RecordsCount,
  Batch.InsertedOn,
  Store.Description AS Store
FROM (
  SELECT MAX(Id) AS Max_Id, Store_Id FROM SyncSales.Batch GROUP BY Store_Id
) AS LastPerStore
INNER JOIN SyncSales.Batch ON Batch.Id = LastPerStore.Max_Id
INNER JOIN Store ON Store.Id = Batch.Store_Id
ORDER BY Batch.InsertedOn
            ";

      return DB.ExecuteDataTable(query, parameters, MethodBase.GetCurrentMethod().Name);
    }

    public static DataTable Batch_GetTotalsPerStore()
    {
      Parameters parameters = new Parameters();

      // AVG of an int column is truncated to an int in T-SQL. For example, record counts of 3 and
      // 4 average to 3.
      const string query = @"
SELECT
  Store.Description AS Store,
  MIN(Batch.Date) AS MinDate,
  MAX(Batch.Date) AS MaxDate,
  COUNT(Batch.Id) AS BatchesCount,
  SUM(Batch.RecordsCount) AS RecordsCount,
  AVG(Batch.RecordsCount) AS RecordsAvg,
  MAX(Batch.RecordsCount) AS RecordsMax
FROM SyncSales.Batch
INNER JOIN Store ON Store.Id = Batch.Store_Id
GROUP BY Store.Description
ORDER BY Store.Description
            ";

      return DB.ExecuteDataTable(query, parameters, MethodBase.GetCurrentMethod().Name);
    }
    #endregion

    #endregion
  }
}
