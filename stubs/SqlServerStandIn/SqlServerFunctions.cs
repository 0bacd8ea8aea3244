// Stand-in for SQL Server: the T-SQL functions and the collation that the project's SQL uses,
// registered with SQLite through Mono.Data.Sqlite.
using System;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
  public class GetDate : SqliteFunction
  {
    public override object Invoke(object[] args) { return DateTime.Now; }
  }

  [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
  public class NewId : SqliteFunction
  {
    public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
  }

  /// <summary>
  /// DATEDIFF('hour', a, b): the hour boundaries crossed from a to b. The command quotes the date part.
  /// </summary>
  [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
  public class DateDiff : SqliteFunction
  {
    public override object Invoke(object[] args)
    {
      if (!string.Equals(Convert.ToString(args[0]), "hour", StringComparison.OrdinalIgnoreCase))
        throw new NotSupportedException("DATEDIFF supports the date part hour only.");
      if (args[1] is DBNull || args[2] is DBNull) return null;
      return (long)(TruncateToHour(args[2]) - TruncateToHour(args[1])).TotalHours;
    }

    private static DateTime TruncateToHour(object value)
    {
      var date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
      return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
    }
  }

  /// <summary>
  /// CONVERT('bit', value). The command quotes the type.
  /// </summary>
  [SqliteFunction(Name = "CONVERT", Arguments = 2, FuncType = FunctionType.Scalar)]
  public class ConvertTo : SqliteFunction
  {
    public override object Invoke(object[] args)
    {
      if (!string.Equals(Convert.ToString(args[0]), "bit", StringComparison.OrdinalIgnoreCase))
        throw new NotSupportedException("CONVERT supports the type bit only.");
      if (args[1] is DBNull) return null;
      return Convert.ToDouble(args[1], CultureInfo.InvariantCulture) != 0 ? 1L : 0L;
    }
  }

  /// <summary>
  /// SQL Server's Greek_CI_AI collation: case- and accent-insensitive, final sigma too.
  /// </summary>
  [SqliteFunction(Name = "Greek_CI_AI", FuncType = FunctionType.Collation)]
  public class GreekCaseAndAccentInsensitive : SqliteFunction
  {
    public override int Compare(string param1, string param2)
    {
      return string.CompareOrdinal(Fold(param1), Fold(param2));
    }

    private static string Fold(string value)
    {
      var folded = new StringBuilder(value.Length);
      foreach (char c in value.Normalize(NormalizationForm.FormD))
      {
        if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) folded.Append(c == 'ς' ? 'σ' : c);
      }
      return folded.ToString().ToUpperInvariant();
    }
  }
}
