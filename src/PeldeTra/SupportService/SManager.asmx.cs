/*
 * Publishes a SOAP service with three operations: the server's current time, the latest batch date
 * for a terminal, and the upload of one day's sales for a terminal as a new batch. Each public
 * method checks its arguments, then calls a private worker inside a try block that logs any
 * exception and answers with a sentinel (DateTime.MinValue, DateTime.MaxValue or false) instead of
 * faulting. Rejections go through WarnSleepFail, which logs a warning, pauses the request and
 * returns false. An upload authenticates using credentials carried in the DataSet itself, checks
 * its schema and dates, resolves lookup ids, and then writes the batch and its rows in one
 * transaction.
 */
using System;
using System.Data;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using Ixvelia;

namespace PeldeTra.SupportService
{
  [WebService(Namespace = "http://www.ixveliaretail.gr/")]
  [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
  public class SManager : WebService
  {
    private static readonly Logger Logger = new Logger("SManager");

    [WebMethod]
    public DateTime GD()
    {
      // MinValue is what the caller receives if the worker throws.
      var returnValue = DateTime.MinValue;

      try
      {
        returnValue = GetDate("GetDate");
      }
      catch (Exception ex)
      {
        Logger.Error("GetDate", ex);
      }

      Logger.Info("GetDate finished, retValue: " + returnValue.ToString(Config.SM_DATETIME_FORMAT));
      return returnValue;
    }

    private DateTime GetDate(string methodName)
    {
      Logger.Info(methodName + " started, ip: " + Context.Request.UserHostAddress);
      // Local server time, not UTC.
      return DateTime.Now;
    }

    [WebMethod]
    public DateTime GLBD(string s, string t, string u)
    {
      // Null arguments throw before the try block, so they reach the caller as a fault instead of
      // the MaxValue sentinel.
      if (s == null) throw new ArgumentNullException("s");
      if (t == null) throw new ArgumentNullException("t");
      if (u == null) throw new ArgumentNullException("u");

      // MaxValue stands for every failure: an unparsable GUID, failed authentication or an
      // exception.
      var returnValue = DateTime.MaxValue;

      try
      {
        returnValue = GetLastBatchDate("GetLastBatchDate", s, t, u);
      }
      catch (Exception ex)
      {
        Logger.Error("GetLastBatchDate", ex);
      }

      Logger.Info("GetLastBatchDate finished, retValue: " + returnValue.ToString(Config.SM_DATETIME_FORMAT));
      return returnValue;
    }

    private DateTime GetLastBatchDate(string methodName, string storeGuid, string terminalGuid, string userGuid)
    {
      Logger.Info(methodName + " started, " +
                  "ip: " + Context.Request.UserHostAddress + ", " +
                  "storeGuid: " + storeGuid + ", " +
                  "terminalGuid: " + terminalGuid + ", " +
                  "userGuid: " + userGuid);

      Guid storeId;
      Guid terminalId;
      Guid userId;
      string username;

      // The parameters are checked in this order, and the first failure ends the call.
      if (!TryParseGuidParameter("storeGuid", storeGuid, out storeId)) return DateTime.MaxValue;
      if (!TryParseGuidParameter("terminalGuid", terminalGuid, out terminalId)) return DateTime.MaxValue;
      if (!TryParseGuidParameter("userGuid", userGuid, out userId)) return DateTime.MaxValue;

      if (!DB.Authenticate(storeId, terminalId, userId, out username))
      {
        WarnSleepFail("Authentication failed");
        return DateTime.MaxValue;
      }

      // Only the terminal id reaches the query; the store and user ids serve authentication alone.
      Logger.Info(methodName + " authenticated: " + username);

      // all check passed, forward to BLL
      return DB.Batch_GetMaxDateByTerminal(terminalId);
    }

    [WebMethod]
    public bool UDS(DataSet ds)
    {
      // A null DataSet faults to the caller. Anything thrown inside the worker, including the
      // rethrow after a rollback, is logged here and answered with false.
      if (ds == null) throw new ArgumentNullException("ds");

      bool returnValue;

      try
      {
        returnValue = UploadDailySales("UploadDailySales", ds);
      }
      catch (Exception ex)
      {
        Logger.Error("UploadDailySales", ex);
        returnValue = false;
      }

      Logger.Info("UploadDailySales finished, retValue: " + returnValue);
      return returnValue;
    }

    private bool UploadDailySales(string methodName, DataSet dataSet)
    {
      Logger.Info(methodName + " started, ip: " + Context.Request.UserHostAddress);
      LogDataSetInfo(dataSet, methodName);


      // 1/6 validate the DataSet contains the Credentials table
      // with the date, storeId, terminalId, and userId values in its single row

      DataTable dtCredentials;

      // The credentials travel inside the DataSet rather than as method parameters.
      if (!ValidateTableSchema(dataSet, "Credentials", out dtCredentials, "Date", "Store_Id", "Terminal_Id", "User_Id"))
      {
        return false;
      }

      // Zero rows and several rows are both rejected.
      if (dtCredentials.Rows.Count != 1)
      {
        return WarnSleepFail("Credentials.Rows.Count is " + dtCredentials.Rows.Count + " (expected: 1)");
      }

      var date = DB.ToDateTime(dtCredentials.Rows[0]["Date"]);
      var storeId = DB.ToGuid(dtCredentials.Rows[0]["Store_Id"]);
      var terminalId = DB.ToGuid(dtCredentials.Rows[0]["Terminal_Id"]);
      var userId = DB.ToGuid(dtCredentials.Rows[0]["User_Id"]);

      Logger.Info(methodName + " parameters, " +
                  "date: " + date.ToString(Config.SM_DATE_FORMAT) + ", " +
                  "storeId: " + storeId.ToString(Config.SM_GUID_FORMAT) + ", " +
                  "terminalId: " + terminalId.ToString(Config.SM_GUID_FORMAT) + ", " +
                  "userGuid: " + userId.ToString(Config.SM_GUID_FORMAT));

      string username;

      if (!DB.Authenticate(storeId, terminalId, userId, out username))
      {
        return WarnSleepFail("Authentication failed");
      }

      Logger.Info(methodName + " authenticated: " + username);


      // 2/6 check if a record with the same terminalId and date already exists

      if (DB.Batch_ExistsByTerminalAndDate(terminalId, date))
      {
        // A terminal that already has a batch for this date is refused. This check runs before,
        // and outside, the insert transaction below.
        return WarnSleepFail("Date " + date.ToString(Config.SM_DATE_FORMAT) + " already exists for terminal " + terminalId.ToString(Config.SM_GUID_FORMAT));
      }


      // 3/6 validate the DataSet contains the DailySales table
      // with the required columns, check for potential attack

      DataTable dtDailySales;

      if (!ValidateTableSchema(dataSet, "DailySales", out dtDailySales,
                               "SaleNumber", "IssueDate", "ProductId", "ProductDescription", "ProductCategoryId", "ProductCategoryDescription",
                               "ProductBarcodeId", "ProductBarcodeValue", "Quantity", "SalePrice", "VatPercent", "NetAmount", "VatAmount", "TotalAmount"))
      {
        return false;
      }

      // The limit itself is allowed: with a limit of 5,000, a table of 5,000 rows passes and one
      // of 5,001 is refused before any row is read.
      if (dtDailySales.Rows.Count > Config.SM_DAILY_SALES_UPPER_LIMIT)
      {
        return WarnSleepFail("DailySales.Rows.Count is " + dtDailySales.Rows.Count.ToString("#,0") + " (upper limit: " + Config.SM_DAILY_SALES_UPPER_LIMIT.ToString("#,0") + ")");
      }


      // 4/6 validate each row's date has the same date as the Credentials table

      int dateMismatchCount = 0;
      DateTime dateMismatchFirst = DateTime.MinValue;

      foreach (DataRow dr in dtDailySales.Rows)
      {
        DateTime issueDate = DB.ToDateTime(dr["IssueDate"]);

        // Only calendar days are compared, so time of day is ignored. A row issued late on the
        // credentials' day passes; one issued just after midnight on the next day counts as a
        // mismatch.
        if (issueDate.Date != date.Date)
        {
          dateMismatchCount++;
          // MinValue marks "not yet set", so only the first mismatching date is kept for the log
          // message.
          if (dateMismatchFirst == DateTime.MinValue) dateMismatchFirst = issueDate;
        }
      }

      if (dateMismatchCount > 0)
      {
        return WarnSleepFail("Dates mismatched (count: " + dateMismatchCount + ", dateMismatchFirst: " + dateMismatchFirst.ToString(Config.SM_DATETIME_FORMAT) + ", dateRef: " + date.ToString(Config.SM_DATETIME_FORMAT) + ")");
      }


      // 5/6 get or create the requested Literals

      // records that are about to be uploaded may refer to lookup values
      // that aren't stored in the database yet

      // gather all new Guids and Literals on a dictionary (no duplicates allowed)
      var guidsNew = new NullawareDictionary<Guid, int>(Guid.Empty, int.MinValue);
      // Each row contributes three GUIDs and three strings. The loops below replace each key's
      // value with the database id for it, and step 6 looks rows up by the same keys.
      var litsNew = new NullawareDictionary<string, int>(null, int.MinValue);

      foreach (DataRow dr in dtDailySales.Rows)
      {
        guidsNew.Add(DB.ToGuid(dr["ProductId"]));
        guidsNew.Add(DB.ToGuid(dr["ProductCategoryId"]));
        guidsNew.Add(DB.ToGuid(dr["ProductBarcodeId"]));

        litsNew.Add(DB.ToString(dr["ProductDescription"]));
        litsNew.Add(DB.ToString(dr["ProductCategoryDescription"]));
        litsNew.Add(DB.ToString(dr["ProductBarcodeValue"]));
      }

      // get (or create) each Guid
      foreach (Guid g in guidsNew.KeysArray)
      {
        // The id returned for a GUID becomes the value stored under it. These calls run before the
        // transaction opens and are not passed it.
        guidsNew[g] = DB.Guid_EnsureValueExists(g);
      }

      // get (or create) each Literal
      foreach (string value in litsNew.KeysArray)
      {
        litsNew[value] = DB.Literal_EnsureValueExists(value);
      }


      // 6/6 insert the records

      var conn = DB.CreateConnection();
      IDbTransaction tx = null;

      try
      {
        conn.Open();
        // The batch row and all sale rows share this transaction, so a failure on any row leaves
        // none of them committed.
        tx = conn.BeginTransaction(IsolationLevel.ReadUncommitted);

        // Batch_Insert returns the new batch's id, which every sale row is linked to; the row
        // count is stored with the batch.
        int batchId = DB.Batch_Insert(tx, date, Context.Request.UserHostAddress, storeId, terminalId, userId, dtDailySales.Rows.Count);
        // Record numbers are 1-based in DataTable order: three rows get 1, 2 and 3.
        int recordNumber = 1;

        foreach (DataRow dr in dtDailySales.Rows)
        {
          var saleNumber = DB.ToString(dr["SaleNumber"]);
          var issueDate = DB.ToDateTime(dr["IssueDate"]);
          var quantity = DB.ToDecimal(dr["Quantity"]);
          var salePrice = DB.ToDecimal(dr["SalePrice"]);
          var vatPercent = DB.ToDecimal(dr["VatPercent"]);
          var netAmount = DB.ToDecimal(dr["NetAmount"]);
          var vatAmount = DB.ToDecimal(dr["VatAmount"]);
          var totalAmount = DB.ToDecimal(dr["TotalAmount"]);

          // Lookups use the same conversions as the collection loop in step 5, so every key looked
          // up here was resolved there.
          var productId = guidsNew[DB.ToGuid(dr["ProductId"])];
          var productDescription = litsNew[DB.ToString(dr["ProductDescription"])];
          var productCategoryId = guidsNew[DB.ToGuid(dr["ProductCategoryId"])];
          var productCategoryDescription = litsNew[DB.ToString(dr["ProductCategoryDescription"])];
          var productBarcodeId = guidsNew[DB.ToGuid(dr["ProductBarcodeId"])];
          var productBarcodeValue = litsNew[DB.ToString(dr["ProductBarcodeValue"])];

          DB.SaleRecord_Insert(tx, batchId, recordNumber, saleNumber, issueDate,
                               productId, productDescription, productCategoryId, productCategoryDescription, productBarcodeId, productBarcodeValue,
                               quantity, salePrice, vatPercent, netAmount, vatAmount, totalAmount);
          recordNumber++;
        }

        tx.Commit();
        conn.Close();
      }
      catch
      {
        try
        {
          // tx is null when Open or BeginTransaction failed, and then there is nothing to roll
          // back.
          if (tx != null) tx.Rollback();
        }
        finally
        {
          // The connection is closed even when Rollback itself throws.
          conn.Close();
        }
        // Rethrowing lets UDS log the original exception and return false.
        throw;
      }

      return true;
    }

    private static void LogDataSetInfo(DataSet dataSet, string prefix)
    {
      var l = new System.Collections.Generic.List<string>();

      foreach (DataTable dt in dataSet.Tables)
      {
        // Produces entries such as "Credentials (1 row), DailySales (1,234 rows)"; the prefix is
        // put in front when it is not null.
        l.Add(dt.TableName + " (" + dt.Rows.Count.ToString("#,0") + " " + (dt.Rows.Count == 1 ? "row" : "rows") + ")");
      }

      Logger.Info((prefix != null ? prefix + " " : "") + "DataSet.Tables: " + string.Join(", ", l.ToArray()));
    }

    private static bool ValidateTableSchema(DataSet dataSet, string tableName, out DataTable dataTable, params string[] columnNames)
    {
      // The lookup by name returns null for a missing table, which the next check rejects.
      dataTable = dataSet.Tables[tableName];

      if (dataTable == null)
      {
        return WarnSleepFail("Table " + tableName + " not found");
      }

      foreach (var columnName in columnNames)
      {
        if (!dataTable.Columns.Contains(columnName))
        {
          return WarnSleepFail("Column " + tableName + "." + columnName + " not found");
        }
      }

      // This reverse pass uses exact ordinal equality, so any column not named in the list is
      // refused. Column order is not checked.
      foreach (DataColumn column in dataTable.Columns)
      {
        if (Array.FindIndex(columnNames, (columnName) => columnName == column.ColumnName) < 0)
        {
          return WarnSleepFail("Unexpected column found: " + column.ColumnName);
        }
      }

      return true;
    }

    private static bool TryParseGuidParameter(string parameterName, string stringValue, out Guid value)
    {
      try
      {
        // Any parsing exception, including one for null input, is caught and turned into a
        // warning, a false result and Guid.Empty.
        value = new Guid(stringValue);
        return true;
      }
      catch
      {
        value = Guid.Empty;
        return WarnSleepFail("Value '" + stringValue + "' of parameter " + parameterName + " cannot be parsed as Guid.");
      }
    }

    private static bool WarnSleepFail(string message)
    {
      Logger.Warn(message);
      // Every rejection holds the request thread for 150 ms before the caller sees false.
      Thread.Sleep(150);
      // Returning false lets callers reject and return in a single statement.
      return false;
    }
  }
}
