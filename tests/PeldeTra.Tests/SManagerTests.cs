/*
 * Tests drive the SManager SOAP service on the shared Site fixture and check its replies against
 * its log file and the SyncSales tables, which they read over their own DB connection. GD gives
 * the server time, UDS stores a day's sales DataSet and GLBD gives back the last day stored for a
 * store, terminal and user. Each test that writes data first makes a fresh store with NewStore and
 * a Unique code. This keeps its rows and counts apart from those of other tests on the same
 * database.
 */
using System;
using System.Data;
using System.Net;
using System.Web.Services.Protocols;
using Xunit;

namespace PeldeTra.Tests
{
  /// <summary>
  /// The collection shares one Site, so the program starts once for all these tests and they don't
  /// run in parallel.
  /// </summary>
  [Collection("Site")]
  public class SManagerTests
  {
    private readonly Site site;

    public SManagerTests(Site site) { this.site = site; }

    [Fact]
    public void GD_GivesTheServerTime_AndTheLogHoldsStartUpAndItsLines()
    {
      // The server runs on this machine, so its time must fall within a minute either way of the
      // test's clock.
      Assert.InRange(site.Sales.GD(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

      var log = Site.Log;
      Assert.Contains("INFO  Global - Application Start", log);
      Assert.Contains("INFO  Global - Database Initialized", log);
      Assert.Contains("INFO  SManager - GetDate started, ip: 127.0.0.1", log);
      Assert.Contains("INFO  SManager - GetDate finished, retValue: " + DateTime.Now.ToString("yyyy-MM-dd"), log);
    }

    [Fact]
    public void AClientOffTheWhiteList_IsRefused()
    {
      var client = site.Sales;
      // A connection group of its own keeps this client from reusing a pooled connection that
      // already leaves from 127.0.0.1.
      client.ConnectionGroupName = "127.0.0.2";
      var servicePoint = ServicePointManager.FindServicePoint(new Uri(client.Url));
      servicePoint.BindIPEndPointDelegate = (point, remote, retries) => new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0);
      try
      {
        var error = Assert.Throws<WebException>(() => client.GD());
        // The refusal comes back as HTTP 401, which the client raises as a WebException and not as
        // a SoapException.
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
      }
      finally
      {
        // The ServicePoint is shared by every client of this URL, so without this reset later
        // tests would also connect from 127.0.0.2.
        servicePoint.BindIPEndPointDelegate = null;
      }
    }

    [Fact]
    public void UDS_StoresADay_AndGLBDGivesItBack()
    {
      var store = site.NewStore(Site.Unique("U"));
      string s = store["Store_Id"].ToString(), t = store["Terminal_Id"].ToString(), u = store["User_Id"].ToString();
      // A store with no stored day gives DateTime.MinValue.
      Assert.Equal(DateTime.MinValue, site.Sales.GLBD(s, t, u));

      var day = new DateTime(2026, 3, 10);
      Guid product = Guid.NewGuid(), barcode = Guid.NewGuid();
      var description = Site.Unique("Coffee ");
      // The third line has no barcode, and SalesDataSet turns both of its nulls into DBNull.
      Assert.True(site.Sales.UDS(Site.SalesDataSet(day, store,
        Site.Line("1", day.AddHours(9), product, description, barcode, "5201"),
        Site.Line("2", day.AddHours(10), product, description, barcode, "5201"),
        Site.Line("3", day.AddHours(11), product, description, null, null))));

      Assert.Equal(day, site.Sales.GLBD(s, t, u));
      var batch = Ixvelia.DB.ExecuteSingleRow("SELECT Id, IP, RecordsCount, Date FROM SyncSales.Batch WHERE Terminal_Id = @T", Site.Parameters("@T", store["Terminal_Id"]));
      Assert.Equal("127.0.0.1", batch["IP"]);
      Assert.Equal(3, Ixvelia.DB.ToInt32(batch["RecordsCount"]));
      var records = Ixvelia.DB.ExecuteDataTable(@"
SELECT SaleRecord.Batch_Ordinal, SaleRecord.SaleNumber, g.Value AS Product, l.Value AS Description, SaleRecord.ProductBarcodeGuid_Id, SaleRecord.ProductBarcodeValue_Id
FROM SyncSales.SaleRecord
INNER JOIN SyncSales.Guid g ON g.Id = SaleRecord.ProductGuid_Id
INNER JOIN SyncSales.Literal l ON l.Id = SaleRecord.ProductDescription_Id
WHERE Batch_Id = @B ORDER BY Batch_Ordinal", Site.Parameters("@B", Ixvelia.DB.ToInt32(batch["Id"])));
      // Batch_Ordinal keeps the order of the sent lines, 1 to 3.
      Assert.Equal(new[] { 1, 2, 3 }, new[] { Ixvelia.DB.ToInt32(records.Rows[0][0]), Ixvelia.DB.ToInt32(records.Rows[1][0]), Ixvelia.DB.ToInt32(records.Rows[2][0]) });
      Assert.Equal(product, Ixvelia.DB.ToGuid(records.Rows[2]["Product"]));
      Assert.Equal(description, records.Rows[2]["Description"]);
      Assert.Equal(DBNull.Value, records.Rows[2]["ProductBarcodeGuid_Id"]);
      Assert.Equal(DBNull.Value, records.Rows[2]["ProductBarcodeValue_Id"]);
      // Values that repeat across the three lines (product, barcode, category, description) are
      // each stored once in the Guid and Literal tables.
      Assert.Equal(1, Site.Count("SyncSales.Guid WHERE Value = @V", product));
      Assert.Equal(1, Site.Count("SyncSales.Guid WHERE Value = @V", barcode));
      Assert.Equal(1, Site.Count("SyncSales.Guid WHERE Value = @V", Site.Category));
      Assert.Equal(1, Site.Count("SyncSales.Literal WHERE Value = @V", description));
    }

    [Fact]
    public void UDS_RefusesEachBrokenRule_AndStoresNothing()
    {
      var store = site.NewStore(Site.Unique("R"));
      var day = new DateTime(2026, 4, 1);
      // Each call builds a new valid DataSet, so each broken case below differs from a good one by
      // a single change.
      Func<DataSet> good = () => Site.SalesDataSet(day, store, Site.Line("1", day.AddHours(8), Guid.NewGuid(), "Tea", null, null));

      var missingColumn = good();
      missingColumn.Tables["DailySales"].Columns.Remove("VatAmount");
      var unexpectedColumn = good();
      unexpectedColumn.Tables["DailySales"].Columns.Add("Discount", typeof(decimal));
      var twoCredentials = good();
      twoCredentials.Tables["Credentials"].Rows.Add(twoCredentials.Tables["Credentials"].Rows[0].ItemArray);
      var wrongUser = good();
      wrongUser.Tables["Credentials"].Rows[0]["User_Id"] = Guid.NewGuid();
      // This line is issued a day after the Credentials date.
      var otherDay = Site.SalesDataSet(day, store, Site.Line("1", day.AddDays(1), Guid.NewGuid(), "Tea", null, null));
      var textQuantity = good();
      textQuantity.Tables["DailySales"].Columns.Remove("Quantity");
      textQuantity.Tables["DailySales"].Columns.Add("Quantity", typeof(string));
      textQuantity.Tables["DailySales"].Rows[0]["Quantity"] = "two";

      // All six cases must be refused by UDS.
      foreach (var dataSet in new[] { missingColumn, unexpectedColumn, twoCredentials, wrongUser, otherDay, textQuantity })
      {
        Assert.False(site.Sales.UDS(dataSet));
      }
      // None of the six left a Batch row for the terminal.
      Assert.Equal(0, Site.Count("SyncSales.Batch WHERE Terminal_Id = @V", store["Terminal_Id"]));
      // The insert that failed is rolled back, and its error is logged from where it was thrown.
      Assert.Contains("at Ixvelia.DB.ToDecimal", Site.Log);

      Assert.True(site.Sales.UDS(good()));
      // Sending the same valid day a second time is refused, so the batch count stays at 1.
      Assert.False(site.Sales.UDS(good()));
      Assert.Equal(1, Site.Count("SyncSales.Batch WHERE Terminal_Id = @V", store["Terminal_Id"]));
    }

    [Fact]
    public void GLBD_GivesMaxValueForABadGuidOrFailedCheck_AndAFaultForNull()
    {
      var store = site.NewStore(Site.Unique("G"));
      string s = store["Store_Id"].ToString(), t = store["Terminal_Id"].ToString();

      // An unparsable user id, or a well-formed one that belongs to no user of the store, gives
      // DateTime.MaxValue.
      Assert.Equal(DateTime.MaxValue, site.Sales.GLBD(s, t, "not a guid"));
      Assert.Equal(DateTime.MaxValue, site.Sales.GLBD(s, t, Guid.NewGuid().ToString()));
      // A null terminal id comes back as a SOAP fault.
      Assert.Throws<SoapException>(() => site.Sales.GLBD(s, null, t));
    }
  }
}
