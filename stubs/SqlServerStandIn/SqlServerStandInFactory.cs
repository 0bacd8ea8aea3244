// Stand-in for SQL Server's ADO.NET provider (System.Data.SqlClient): Web.config registers this
// factory, and the connections that name it run the project's T-SQL on SQLite files through
// Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  public sealed class SqlServerStandInFactory : DbProviderFactory
  {
    public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

    public override DbConnection CreateConnection() { return new StandInConnection(); }
    public override DbCommand CreateCommand() { return new StandInCommand(); }
    public override DbParameter CreateParameter() { return new SqliteParameter(); }
    public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
  }

  public sealed class StandInDataAdapter : DbDataAdapter { }

  /// <summary>
  /// A SQLite connection. The connection string is Mono.Data.Sqlite's, where each
  /// "Attach NAME=file" entry attaches another SQLite file as the schema NAME (SyncSales).
  /// </summary>
  public sealed class StandInConnection : DbConnection
  {
    private const string AttachPrefix = "Attach ";
    private readonly Dictionary<string, string> attachments = new Dictionary<string, string>();
    private string connectionString;

    internal readonly SqliteConnection Inner = new SqliteConnection();

    static StandInConnection()
    {
      SqliteFunction.RegisterFunction(typeof(GetDate));
      SqliteFunction.RegisterFunction(typeof(NewId));
      SqliteFunction.RegisterFunction(typeof(DateDiff));
      SqliteFunction.RegisterFunction(typeof(ConvertTo));
      SqliteFunction.RegisterFunction(typeof(GreekCaseAndAccentInsensitive));
    }

    public override string ConnectionString
    {
      get { return connectionString; }
      set
      {
        connectionString = value;
        var builder = new DbConnectionStringBuilder { ConnectionString = value };
        attachments.Clear();
        foreach (string key in new List<string>((IEnumerable<string>)builder.Keys))
        {
          if (!key.StartsWith(AttachPrefix, StringComparison.OrdinalIgnoreCase)) continue;
          attachments[key.Substring(AttachPrefix.Length).Trim()] = ExpandDataDirectory((string)builder[key]);
          builder.Remove(key);
        }
        builder["BinaryGUID"] = "False";
        Inner.ConnectionString = builder.ConnectionString;
      }
    }

    public override string Database { get { return Inner.Database; } }
    public override string DataSource { get { return Inner.DataSource; } }
    public override string ServerVersion { get { return Inner.ServerVersion; } }
    public override ConnectionState State { get { return Inner.State; } }

    /// <summary>
    /// SqlClient's SqlConnection.ChangeDatabase switches the open connection to the named database,
    /// but this stub always throws NotSupportedException.
    /// </summary>
    public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }

    public override void Open()
    {
      Inner.Open();
      foreach (var attachment in attachments)
      {
        using (var command = new SqliteCommand("ATTACH DATABASE @File AS [" + attachment.Key + "]", Inner))
        {
          command.Parameters.AddWithValue("@File", attachment.Value);
          command.ExecuteNonQuery();
        }
      }
    }

    public override void Close() { Inner.Close(); }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      // SQLite has one level: a transaction sees its own writes, other connections the committed ones.
      return new StandInTransaction(this, Inner.BeginTransaction(), isolationLevel);
    }

    protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

    protected override void Dispose(bool disposing)
    {
      if (disposing) Inner.Dispose();
      base.Dispose(disposing);
    }

    private static string ExpandDataDirectory(string path)
    {
      return path.Replace("|DataDirectory|", (AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? "") + "/");
    }
  }

  public sealed class StandInTransaction : DbTransaction
  {
    private readonly StandInConnection connection;
    private readonly SqliteTransaction inner;
    private readonly IsolationLevel isolationLevel;

    internal StandInTransaction(StandInConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
    {
      this.connection = connection;
      this.inner = inner;
      this.isolationLevel = isolationLevel;
    }

    protected override DbConnection DbConnection { get { return connection; } }
    /// <summary>
    /// This stub only stores the level given to BeginTransaction and reports it here; it never
    /// applies it to SQLite. SqlClient's transactions run at the isolation level that was asked
    /// for.
    /// </summary>
    public override IsolationLevel IsolationLevel { get { return isolationLevel; } }
    public override void Commit() { inner.Commit(); }
    public override void Rollback() { inner.Rollback(); }
  }
}
