/*
 * Tests that use Ixvelia.DB's static methods directly, against the same databases the site uses.
 * They cover the monitor queries after sales batches are uploaded through SManager, primary-key
 * building in ExecuteDataTable, the ExecutionCompleted event, and the helpers that turn marker
 * values into DBNull. The "Site" collection gives every test one shared Site fixture, so a test
 * makes its own store with a unique code and keeps only that store's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using Ixvelia;
using Xunit;

namespace PeldeTra.Tests
{
  /// <summary>
  /// Ixvelia.DB as a library, with this assembly's own connection settings (App.config) on the site's databases.
  /// </summary>
  [Collection("Site")]
  public class DBTests
  {
    private readonly Site site;

    public DBTests(Site site) { this.site = site; }

    [Fact]
    public void MonitorQueries_GiveBackTheUploadedBatches()
    {
      // Other tests in the shared database add batches too, so ofStore keeps only the rows whose
      // Store is "Store " plus this code.
      var code = Site.Unique("M");
      var store = site.NewStore(code);
      var first = new DateTime(2026, 5, 1);
      var second = first.AddDays(1);
      // The first batch has two lines and the second has one, which gives the totals below: 2
      // batches, 3 records, at most 2 per batch, and an average of 1.5.
      Assert.True(site.Sales.UDS(Site.SalesDataSet(first, store,
        Site.Line("1", first.AddHours(9), Guid.NewGuid(), "Water", null, null), Site.Line("2", first.AddHours(9), Guid.NewGuid(), "Bread", null, null))));
      Assert.True(site.Sales.UDS(Site.SalesDataSet(second, store, Site.Line("1", second.AddHours(9), Guid.NewGuid(), "Water", null, null))));
      Func<DataTable, DataRow[]> ofStore = table => table.Rows.Cast<DataRow>().Where(row => (string)row["Store"] == "Store " + code).ToArray();

      var recent = ofStore(DB.Batch_GetListRecentPlus());
      Assert.Equal(2, recent.Length);
      Assert.Equal("127.0.0.1", recent[0]["IP"]);
      // The last batch per store is the second one, whose date is one day after the first.
      Assert.Equal(second, DB.ToDateTime(ofStore(DB.Batch_GetListLastPerStore()).Single()["Date"]));
      var totals = ofStore(DB.Batch_GetTotalsPerStore()).Single();
      Assert.Equal(first, (DateTime)totals["MinDate"]);
      Assert.Equal(second, (DateTime)totals["MaxDate"]);
      Assert.Equal(2, (int)totals["BatchesCount"]);
      Assert.Equal(3, (int)totals["RecordsCount"]);
      Assert.Equal(1, (int)totals["RecordsAvg"]); // 2 and 1 records: T-SQL truncates 1.5
      Assert.Equal(2, (int)totals["RecordsMax"]);
    }

    [Fact]
    public void ExecuteDataTable_MakesThePrimaryKey_OrFailsForAMissingColumn()
    {
      site.NewStore(Site.Unique("K"));
      // The last argument names the primary-key column, so Rows.Find with an Id gives back the
      // very same row object.
      var table = DB.ExecuteDataTable("SELECT Id, Description FROM StoreType", null, "StoreTypes", "Id");
      var id = (Guid)table.Rows[0]["Id"];
      Assert.Same(table.Rows[0], table.Rows.Find(id));

      // A key column that the select list does not return makes the call fail with this exact
      // message.
      var error = Assert.Throws<ApplicationException>(() => DB.ExecuteDataTable("SELECT Id FROM StoreType", null, "StoreTypes", "Code"));
      Assert.Equal("Table has no column named 'Code' to become primary key", error.Message);
    }

    [Fact]
    public void ExecutionCompleted_IsRaisedOnceOnSuccess_AndOnceWithTheException()
    {
      var raised = new List<DB.ExecutionCompletedEventArgs>();
      DB.ExecutionCompletedEventHandler handler = e => raised.Add(e);
      // The event is static, so the handler is removed in finally. Otherwise later executions in
      // other tests would keep adding to this list.
      DB.ExecutionCompleted += handler;
      try
      {
        // The connections run on SQLite, which gives an integer literal back as long, so the
        // expected value is 1L.
        Assert.Equal(1L, DB.ExecuteSingleValue("INFO1000", "SELECT 1", null));
        // A failing statement still raises the event once, and the event carries the same
        // exception object that reaches the caller.
        var failure = Assert.ThrowsAny<Exception>(() => DB.ExecuteNonQuery("RETAIL", "UPDATE NoSuchTable SET A = 1", null));

        Assert.Equal(2, raised.Count);
        Assert.Equal(new[] { "INFO1000", "RETAIL" }, raised.Select(e => e.ConnectionName));
        Assert.Equal(new[] { "SELECT 1", "UPDATE NoSuchTable SET A = 1" }, raised.Select(e => e.QueryName));
        Assert.Null(raised[0].Exception);
        Assert.Same(failure, raised[1].Exception);
      }
      finally
      {
        DB.ExecutionCompleted -= handler;
      }
    }

    [Fact]
    public void NullConventions_StoreNullAndInRangeValues()
    {
      // DateTime.MinValue stands for null. Dates outside SQL Server's datetime range are clamped
      // to SqlDateTime's bounds.
      Assert.Equal(DBNull.Value, DB.FromDateTime(DateTime.MinValue));
      Assert.Equal(SqlDateTime.MinValue.Value, DB.FromDateTime(new DateTime(100, 1, 1)));
      Assert.Equal(SqlDateTime.MaxValue.Value, DB.FromDateTime(DateTime.MaxValue));
      // Only FromStringAllowEmpty keeps an empty string. Guid.Empty and int.MinValue are also null
      // markers.
      Assert.Equal(DBNull.Value, DB.FromString(""));
      Assert.Equal("", DB.FromStringAllowEmpty(""));
      Assert.Equal(DBNull.Value, DB.FromGuid(Guid.Empty));
      Assert.Equal(DBNull.Value, DB.FromInt32(int.MinValue));

      var guid = Guid.NewGuid();
      // ToGuid parses text, turns DBNull into Guid.Empty, and throws FormatException on malformed
      // text.
      Assert.Equal(guid, DB.ToGuid(guid.ToString()));
      Assert.Equal(Guid.Empty, DB.ToGuid(DBNull.Value));
      Assert.Throws<FormatException>(() => DB.ToGuid("not a guid"));
    }
  }
}
