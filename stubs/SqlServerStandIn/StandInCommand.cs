// Stand-in for SQL Server's command: parses a T-SQL batch with ScriptDom, runs DECLARE, SET and
// IF ... BEGIN ... END itself with the variables carried from statement to statement, and hands
// each other statement, translated to SQLite's dialect, to Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  public sealed class StandInCommand : DbCommand
  {
    // Holds the parameter collection only: it is never executed.
    private readonly SqliteCommand parameterHolder = new SqliteCommand();

    private Dictionary<string, object> variables;
    private DataTable result;
    private int affectedRows;

    public override string CommandText { get; set; }
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection DbConnection { get; set; }
    protected override DbTransaction DbTransaction { get; set; }
    protected override DbParameterCollection DbParameterCollection { get { return parameterHolder.Parameters; } }

    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() { return new SqliteParameter(); }

    public override int ExecuteNonQuery()
    {
      Run();
      return affectedRows;
    }

    public override object ExecuteScalar()
    {
      Run();
      return result != null && result.Rows.Count > 0 ? result.Rows[0][0] : null;
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
      Run();
      if ((behavior & CommandBehavior.CloseConnection) != 0) Connection.Close();
      return (result ?? new DataTable()).CreateDataReader();
    }

    private void Run()
    {
      if (CommandType != CommandType.Text) throw new NotSupportedException("Only CommandType.Text is supported.");

      variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      foreach (SqliteParameter parameter in parameterHolder.Parameters)
      {
        variables[parameter.ParameterName] = ToSqliteValue(parameter);
      }
      result = null;
      affectedRows = 0;

      IList<ParseError> errors;
      var script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(CommandText), out errors);
      if (errors.Count > 0) throw new DataException("Incorrect syntax at line " + errors[0].Line + ": " + errors[0].Message);

      foreach (var batch in script.Batches)
      {
        foreach (var statement in batch.Statements) Execute(statement);
      }
    }

    private void Execute(TSqlStatement statement)
    {
      var declare = statement as DeclareVariableStatement;
      var set = statement as SetVariableStatement;
      var condition = statement as IfStatement;
      var block = statement as BeginEndBlockStatement;

      if (declare != null)
      {
        foreach (var declaration in declare.Declarations)
        {
          variables[declaration.VariableName.Value] = declaration.Value == null ? DBNull.Value : Scalar(declaration.Value);
        }
      }
      else if (set != null)
      {
        variables[set.Variable.Name] = Scalar(set.Expression);
      }
      else if (condition != null)
      {
        var taken = Convert.ToInt64(Query("SELECT CASE WHEN " + Translate(condition.Predicate) + " THEN 1 ELSE 0 END").Rows[0][0]) == 1
          ? condition.ThenStatement
          : condition.ElseStatement;
        if (taken != null) Execute(taken);
      }
      else if (block != null)
      {
        foreach (var inner in block.StatementList.Statements) Execute(inner);
      }
      else if (statement is SelectStatement)
      {
        result = Query(Translate(statement), ResultTypes(((SelectStatement)statement).QueryExpression as QuerySpecification));
      }
      else
      {
        using (var command = CreateSqliteCommand(Translate(statement))) affectedRows += command.ExecuteNonQuery();
      }
    }

    private object Scalar(ScalarExpression expression)
    {
      var table = Query("SELECT " + Translate(expression));
      return table.Rows.Count > 0 ? table.Rows[0][0] : DBNull.Value;
    }

    /// <summary>
    /// The query's rows, each column of the type in types at its position, where one is given, else
    /// of the type that SQLite gives it. A real becomes an integer type truncated toward zero.
    /// </summary>
    private DataTable Query(string sql, Type[] types = null)
    {
      types = types ?? new Type[0];
      var table = new DataTable("Table");
      using (var command = CreateSqliteCommand(sql))
      using (var reader = command.ExecuteReader())
      {
        for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), i < types.Length && types[i] != null ? types[i] : reader.GetFieldType(i));
        while (reader.Read())
        {
          var values = new object[reader.FieldCount];
          reader.GetValues(values);
          for (int i = 0; i < values.Length && i < types.Length; i++)
          {
            if (types[i] == null || values[i] is DBNull) continue;
            if (values[i] is double && Type.GetTypeCode(types[i]) < TypeCode.Single) values[i] = Math.Truncate((double)values[i]);
            values[i] = Convert.ChangeType(values[i], types[i], CultureInfo.InvariantCulture);
          }
          table.Rows.Add(values);
        }
      }
      return table;
    }

    /// <summary>
    /// The types that SQL Server gives the select list's expressions, by position (null where
    /// SQLite's own is kept): CONVERT(bit, ...) bit, COUNT int, and MIN, MAX, SUM and AVG of a
    /// column the column's declared type, read from the same FROM clause.
    /// </summary>
    private Type[] ResultTypes(QuerySpecification query)
    {
      if (query == null) return null;
      var types = new Type[query.SelectElements.Count];
      for (int i = 0; i < types.Length; i++)
      {
        var element = query.SelectElements[i] as SelectScalarExpression;
        if (element == null) break; // a * stands for columns that the list does not count
        var function = element.Expression as FunctionCall;
        string name = function == null ? "" : function.FunctionName.Value.ToUpperInvariant();

        if (element.Expression is ConvertCall) types[i] = typeof(bool);
        else if (name == "COUNT") types[i] = typeof(int);
        else if (Array.IndexOf(new[] { "MIN", "MAX", "SUM", "AVG" }, name) >= 0 && function.Parameters[0] is ColumnReferenceExpression)
        {
          types[i] = Query("SELECT " + Translate(function.Parameters[0]) + " " + Translate(query.FromClause) + " LIMIT 0").Columns[0].DataType;
        }
      }
      return types;
    }

    private SqliteCommand CreateSqliteCommand(string sql)
    {
      var command = new SqliteCommand(sql, ((StandInConnection)Connection).Inner);
      if (CommandTimeout > 0) command.CommandTimeout = CommandTimeout;

      foreach (Match match in Regex.Matches(sql, @"@\w+"))
      {
        if (command.Parameters.Contains(match.Value)) continue;
        object value;
        if (!variables.TryGetValue(match.Value, out value)) throw new DataException("Must declare the scalar variable \"" + match.Value + "\".");
        command.Parameters.AddWithValue(match.Value, value);
      }
      return command;
    }

    /// <summary>
    /// The fragment's text in SQLite's dialect: TOP n becomes LIMIT n at the end of its query,
    /// SCOPE_IDENTITY becomes last_insert_rowid, and the date part of DATEDIFF and the type of
    /// CONVERT are quoted for the functions that stand in for them.
    /// </summary>
    private static string Translate(TSqlFragment fragment)
    {
      var text = new StringBuilder();
      var limits = new Stack<KeyValuePair<int, string>>(); // (parenthesis depth, row count)
      int depth = 0;
      int quoteState = 0; // 1: after CONVERT or DATEDIFF, 2: after its opening parenthesis

      for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
      {
        var token = fragment.ScriptTokenStream[i];
        string tokenText = token.Text;
        bool significant = token.TokenType != TSqlTokenType.WhiteSpace;

        if (quoteState == 2 && significant)
        {
          tokenText = "'" + tokenText + "'";
          quoteState = 0;
        }
        else if (token.TokenType == TSqlTokenType.LeftParenthesis)
        {
          depth++;
          if (quoteState == 1) quoteState = 2;
        }
        else if (token.TokenType == TSqlTokenType.RightParenthesis)
        {
          CloseLimits(text, limits, depth);
          depth--;
        }
        else if (token.TokenType == TSqlTokenType.Top)
        {
          do i++; while (fragment.ScriptTokenStream[i].TokenType == TSqlTokenType.WhiteSpace);
          limits.Push(new KeyValuePair<int, string>(depth, fragment.ScriptTokenStream[i].Text));
          continue;
        }
        else if (string.Equals(tokenText, "SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase))
        {
          tokenText = "last_insert_rowid";
        }
        else if (string.Equals(tokenText, "CONVERT", StringComparison.OrdinalIgnoreCase) || string.Equals(tokenText, "DATEDIFF", StringComparison.OrdinalIgnoreCase))
        {
          quoteState = 1;
        }

        text.Append(tokenText);
      }

      CloseLimits(text, limits, 0);
      return text.ToString();
    }

    private static void CloseLimits(StringBuilder text, Stack<KeyValuePair<int, string>> limits, int depth)
    {
      while (limits.Count > 0 && limits.Peek().Key == depth) text.Append(" LIMIT " + limits.Pop().Value);
    }

    /// <summary>
    /// The parameter's value as SQLite stores it: a GUID as its text, a date without its time part.
    /// </summary>
    private static object ToSqliteValue(SqliteParameter parameter)
    {
      object value = parameter.Value ?? DBNull.Value;
      if (value is Guid) return value.ToString();
      if (value is DateTime && parameter.DbType == DbType.Date) return ((DateTime)value).Date;
      return value;
    }
  }
}
