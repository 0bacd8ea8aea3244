using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Ixvelia;
using Xunit;

namespace PeldeTra.Tests
{
  [CollectionDefinition("Site")]
  public class SiteCollection : ICollectionFixture<Site> { }

  /// <summary>
  /// The program started with the README's start (start.sh) on fresh database files, and the
  /// helpers that make its data the program's own way.
  /// </summary>
  public sealed class Site : IDisposable
  {
    public const int Port = 18480;
    public static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string AppData = Path.Combine(Top, "src", "PeldeTra", "SupportService", "App_Data");

    private readonly Process start;
    private static int counter;

    public Site()
    {
      if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
      start = Process.Start(new ProcessStartInfo("bash", "start.sh " + Port) { WorkingDirectory = Top, UseShellExecute = false });
      WaitForWsdl(TimeSpan.FromMinutes(3));

      // Mono's System.Web puts its own configuration system in place at the first SOAP call, which
      // hides App.config from the tests' own DB connections: it is put back after a first call.
      var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
      var appConfig = configSystem.GetValue(null);
      Sales.GD();
      configSystem.SetValue(null, appConfig);

      // The tests' own DB connections reach the same files.
      AppDomain.CurrentDomain.SetData("DataDirectory", AppData + "/");
      DB.Init("RETAIL", 30);
    }

    public void Dispose()
    {
      Process.Start("kill", "-TERM " + start.Id).WaitForExit();
      start.WaitForExit(20000);
    }

    public static string Url(string page) { return "http://127.0.0.1:" + Port + "/" + page; }
    public SManagerClient Sales { get { return new SManagerClient(Url("SManager.asmx")); } }
    public DataSyncClient Sync { get { return new DataSyncClient(Url("DAServer_DataSync.asmx")); } }
    public static string Log { get { return File.ReadAllText(Path.Combine(AppData, "Logs", "SupportService.log")); } }
    public static string Unique(string prefix) { return prefix + Interlocked.Increment(ref counter) + "-" + DateTime.Now.Ticks % 100000; }

    /// <summary>
    /// A SaveStoreTerminalUser DataSet of a new store, terminal and user: every id empty.
    /// </summary>
    public static DataSet StoreDataSet(string code, string type, string group, string doy, string city, int stationId)
    {
      var dataSet = new DataSet();
      OneRow(dataSet, "StoreType", "Description", type);
      OneRow(dataSet, "StoreGroup", "Description", group);
      OneRow(dataSet, "Doy", "Description", doy);
      OneRow(dataSet, "City", "Description", city);
      OneRow(dataSet, "Store", "Id", null, "StoreGroup_Id", null, "StoreType_Id", null, "Doy_Id", null, "County_Id", null, "City_Id", null,
             "Code", code, "Description", "Store " + code, "AFM", "123456789", "Address1", "Street 1", "Telephone1", "2100000000",
             "Telephone2", "6900000000", "PostalCode", "10000");
      OneRow(dataSet, "Terminal", "Id", null, "ActivationCode", "AC-" + code, "Topup_StationId", stationId);
      OneRow(dataSet, "User", "Id", null, "Username", "u" + code, "UserPassword", "pw", "FirstName", "First", "LastName", "Last",
             "Topup_User", "t" + code, "Topup_Password", "tpw");
      OneRow(dataSet, "TerminalUser", "Id", null);
      return dataSet;
    }

    /// <summary>
    /// Saves a new store, terminal and user with SaveStoreTerminalUser and gives back its Result row.
    /// </summary>
    public DataRow NewStore(string code, int stationId = 7)
    {
      return Sync.SaveStoreTerminalUser(StoreDataSet(code, "Περίπτερο", "Όμιλος Α", "Α' Αθηνών", "Αθήνα", stationId)).Rows[0];
    }

    /// <summary>
    /// A UDS DataSet: the Credentials row and the DailySales lines (SaleNumber, IssueDate, ProductId, ProductDescription,
    /// ProductBarcodeId, ProductBarcodeValue; the category and the amounts are fixed).
    /// </summary>
    public static DataSet SalesDataSet(DateTime date, DataRow store, params object[][] lines)
    {
      var dataSet = new DataSet();
      OneRow(dataSet, "Credentials", "Date", date, "Store_Id", store["Store_Id"], "Terminal_Id", store["Terminal_Id"], "User_Id", store["User_Id"]);
      var sales = dataSet.Tables.Add("DailySales");
      for (int i = 0; i < SalesColumns.Length; i++) sales.Columns.Add(SalesColumns[i], i < SalesTypes.Length ? SalesTypes[i] : typeof(decimal));
      foreach (var line in lines)
      {
        sales.Rows.Add(line[0], line[1], line[2], line[3], Category, "Drinks", line[4] ?? DBNull.Value, line[5] ?? DBNull.Value, 2m, 1.5m, 24m, 2.42m, 0.58m, 3m);
      }
      return dataSet;
    }

    public static readonly Guid Category = Guid.NewGuid();

    public static readonly string[] SalesColumns = { "SaleNumber", "IssueDate", "ProductId", "ProductDescription", "ProductCategoryId", "ProductCategoryDescription",
                                                      "ProductBarcodeId", "ProductBarcodeValue", "Quantity", "SalePrice", "VatPercent", "NetAmount", "VatAmount", "TotalAmount" };
    private static readonly Type[] SalesTypes = { typeof(string), typeof(DateTime), typeof(Guid), typeof(string), typeof(Guid), typeof(string), typeof(Guid), typeof(string) };

    public static object[] Line(string saleNumber, DateTime issued, Guid product, string description, Guid? barcode, string barcodeValue)
    {
      return new object[] { saleNumber, issued, product, description, barcode, barcodeValue };
    }

    /// <summary>
    /// Adds a table of one row from column names and values; a null value makes an empty Guid column.
    /// </summary>
    public static DataTable OneRow(DataSet dataSet, string table, params object[] namesAndValues)
    {
      var dataTable = dataSet.Tables.Add(table);
      var row = dataTable.NewRow();
      for (int i = 0; i < namesAndValues.Length; i += 2)
      {
        var value = namesAndValues[i + 1];
        dataTable.Columns.Add((string)namesAndValues[i], value == null ? typeof(Guid) : value.GetType());
        row[(string)namesAndValues[i]] = value ?? DBNull.Value;
      }
      dataTable.Rows.Add(row);
      return dataTable;
    }

    public static int Execute(string connection, string sql, params object[] namesAndValues)
    {
      return DB.ExecuteNonQuery(connection, sql, Parameters(namesAndValues));
    }

    public static int Count(string fromWhere, object value)
    {
      return DB.ToInt32(DB.ExecuteSingleValue("SELECT COUNT(*) FROM " + fromWhere, Parameters("@V", value)));
    }

    public static DB.Parameters Parameters(params object[] namesAndValues)
    {
      var parameters = new DB.Parameters();
      for (int i = 0; i < namesAndValues.Length; i += 2)
      {
        var value = namesAndValues[i + 1];
        parameters.Add((string)namesAndValues[i], value is Guid ? DbType.Guid : value is int ? DbType.Int32 : value is bool ? DbType.Boolean : DbType.String, value);
      }
      return parameters;
    }

    private void WaitForWsdl(TimeSpan timeout)
    {
      var until = DateTime.Now + timeout;
      while (true)
      {
        try
        {
          using (new WebClient().OpenRead(Url("SManager.asmx?WSDL"))) return;
        }
        catch (WebException)
        {
          if (DateTime.Now > until || start.HasExited) throw new TimeoutException("The site did not start; see start.sh's output.");
          Thread.Sleep(1000);
        }
      }
    }

    private static string FindTop(string folder)
    {
      while (!File.Exists(Path.Combine(folder, "start.sh"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
      return folder;
    }
  }
}
