/*
 * Tests of the DAServer_DataSync.asmx service, called over SOAP through the shared site.Sync
 * client. They check the client-version gate, the insert, lookup and update paths of
 * SaveStoreTerminalUser, the reference lists and id lookups, terminals and their users, store
 * status and counts, the INFO1000 station queries, and the lines these calls write to the log.
 * Where a state cannot be reached through the service, a test writes to the RETAIL or INFO1000
 * database directly with Site.Execute. Because other tests leave rows behind, results are filtered
 * by unique codes or compared as differences.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.Services.Protocols;
using Ixvelia;
using Xunit;

namespace PeldeTra.Tests
{
  /// <summary>
  /// xUnit runs the tests of one collection one at a time on a shared Site, which is why
  /// before-and-after count differences are reliable.
  /// </summary>
  [Collection("Site")]
  public class DataSyncTests
  {
    private readonly Site site;

    public DataSyncTests(Site site) { this.site = site; }

    [Fact]
    public void EveryCall_ChecksTheClientVersion()
    {
      // site.Sync is shared with the other tests, so the version is set back to 1.0.0 at the end.
      var client = site.Sync;
      client.ClientVersion = "0.9";
      Assert.Contains("Client version 0.9 differs from required 1.0.0.", Assert.Throws<SoapException>(() => client.GetStores_Statistics()).Message);
      client.ClientVersion = null;
      // A null version leaves the header off, and the service's message shows it as "(empty)".
      Assert.Contains("Client version (empty) differs from required 1.0.0.", Assert.Throws<SoapException>(() => client.County_GetList()).Message);
      client.ClientVersion = "1.0.0";
      // With the required version the call goes through, and the statistics come back as a single
      // row.
      Assert.Equal(1, client.GetStores_Statistics().Rows.Count);
    }

    [Fact]
    public void SaveStoreTerminalUser_InsertsFindsByDescriptionAndUpdates()
    {
      // The unique type description makes the first save create its reference rows as well. It
      // inserts 8 rows: store, terminal, user and their link, plus four reference rows.
      var type = Site.Unique("Τύπος ");
      var first = site.Sync.SaveStoreTerminalUser(Site.StoreDataSet(Site.Unique("A"), type, "Όμιλος Β", "Α' Πειραιά", "Πειραιάς", 3)).Rows[0];
      Assert.Equal(8, first["Records_Inserted"]);
      Assert.Equal(0, first["Records_Updated"]);

      // The same descriptions in capitals without accents find the records made above.
      var dataSet = Site.StoreDataSet(Site.Unique("B"), type.ToUpperInvariant(), "ΟΜΙΛΟΣ Β", "Α' ΠΕΙΡΑΙΑ", "ΠΕΙΡΑΙΑΣ", 3);
      var second = site.Sync.SaveStoreTerminalUser(dataSet).Rows[0];
      Assert.Equal(4, second["Records_Inserted"]);
      var terminal = site.Sync.Terminal_GetDetails((Guid)second["Terminal_Id"]).Rows[0];
      Assert.Equal(type, terminal["StoreType_Description"]);
      Assert.Equal("Πειραιάς", terminal["City_Description"]);
      // Both Terminal and User get the Topup_User "t" plus the store code, so the sum of the two
      // counts is 2.
      Assert.Equal(2, Site.Count("Terminal WHERE Topup_User = @V", "t" + dataSet.Tables["Store"].Rows[0]["Code"]) + Site.Count("[User] WHERE Topup_User = @V", "t" + dataSet.Tables["Store"].Rows[0]["Code"]));

      // Sent again with the new ids, it updates the store, terminal and user and inserts nothing.
      dataSet.Tables["Store"].Rows[0]["Id"] = second["Store_Id"];
      dataSet.Tables["Store"].Rows[0]["Description"] = "Renamed";
      dataSet.Tables["Terminal"].Rows[0]["Id"] = second["Terminal_Id"];
      dataSet.Tables["User"].Rows[0]["Id"] = second["User_Id"];
      dataSet.Tables["TerminalUser"].Rows[0]["Id"] = second["TerminalUser_Id"];
      // Since every row now carries an existing id, nothing is inserted. Store, terminal and user
      // each count as one update, which makes 3.
      var third = site.Sync.SaveStoreTerminalUser(dataSet).Rows[0];
      Assert.Equal(0, third["Records_Inserted"]);
      Assert.Equal(3, third["Records_Updated"]);
      Assert.Equal(second["Store_Id"], third["Store_Id"]);
      Assert.Equal("Renamed", site.Sync.Terminal_GetDetails((Guid)second["Terminal_Id"]).Rows[0]["Store_Description"]);
    }

    [Fact]
    public void ReferenceLists_AreOrderedByDescription_AndIdsFoundByCode()
    {
      // NewStore's terminal details hold the id and description of each of the four reference
      // records this loop checks.
      var store = site.NewStore(Site.Unique("L"));
      var terminal = site.Sync.Terminal_GetDetails((Guid)store["Terminal_Id"]).Rows[0];
      foreach (var name in new[] { "StoreType", "StoreGroup", "Doy", "City" })
      {
        // The method name is built from the table name, so the call goes through Call, which finds
        // the proxy method by that name.
        var list = (DataTable)site.Sync.Call(name + "_GetList");
        var descriptions = list.Rows.Cast<DataRow>().Select(row => (string)row["Description"]).ToArray();
        // The descriptions are compared by ordinal order, so Greek text is ordered by code point.
        Assert.Equal(descriptions.OrderBy(d => d, StringComparer.Ordinal), descriptions);
        Assert.Equal("Id", list.PrimaryKey.Single().ColumnName);
        // GetIdByCode is given the terminal's description as the code, and it must return that
        // same reference id.
        Assert.Equal(terminal[name + "_Id"], site.Sync.Call(name + "_GetIdByCode", terminal[name + "_Description"]));
        Assert.Equal(Guid.Empty, site.Sync.Call(name + "_GetIdByCode", "no such code"));
      }

      var county = Guid.NewGuid();
      // NewStore makes no county, so the test inserts one directly. Rows.Find relies on the list's
      // primary key being Id.
      Site.Execute("RETAIL", "INSERT INTO County (Id, Description) VALUES (@Id, @Description)", "@Id", county, "@Description", "Αττική");
      Assert.Equal("Αττική", site.Sync.County_GetList().Rows.Find(county)["Description"]);
    }

    [Fact]
    public void Terminals_AndTheirUsers()
    {
      // The station id 4242 appears only in this test, so the terminal list for it holds only this
      // store's terminal.
      var store = site.NewStore(Site.Unique("T"), 4242);
      var terminalId = (Guid)store["Terminal_Id"];
      // No County row has the random id, so County_Description comes back as DBNull.
      Site.Execute("RETAIL", "UPDATE Store SET County_Id = @C WHERE Id = @S", "@C", Guid.NewGuid(), "@S", store["Store_Id"]);

      Assert.Equal(terminalId, site.Sync.Terminal_GetList_ByStationId(4242).Rows.Cast<DataRow>().Single()["Id"]);
      var details = site.Sync.Terminal_GetDetails(terminalId).Rows[0];
      Assert.Equal(store["Store_Id"], details["Store_Id"]);
      Assert.Equal(4242, details["Terminal_StationId"]);
      Assert.Equal("Όμιλος Α", details["StoreGroup_Description"]);
      Assert.Equal("Α' Αθηνών", details["Doy_Description"]);
      Assert.Equal(DBNull.Value, details["County_Description"]);

      // A second user of the terminal, linked by SaveStoreTerminalUser.
      var dataSet = Site.StoreDataSet(Site.Unique("T"), "Περίπτερο", "Όμιλος Α", "Α' Αθηνών", "Αθήνα", 4242);
      // Existing store and terminal ids make the save add only a new user and its link to this
      // terminal.
      dataSet.Tables["Store"].Rows[0]["Id"] = store["Store_Id"];
      dataSet.Tables["Terminal"].Rows[0]["Id"] = terminalId;
      var secondUser = site.Sync.SaveStoreTerminalUser(dataSet).Rows[0]["User_Id"];
      var topupUser = (string)dataSet.Tables["User"].Rows[0]["Topup_User"];

      // A topup username that matches gives that user with Topup_User_Matched set to true. For an
      // unknown name, the store's first user comes back with the flag set to false.
      var users = site.Sync.User_GetByTerminalIdAndTopupUsername(terminalId, topupUser);
      Assert.Equal(secondUser, users.Rows[0]["User_Id"]);
      Assert.True((bool)users.Rows[0]["Topup_User_Matched"]);
      var other = site.Sync.User_GetByTerminalIdAndTopupUsername(terminalId, "nobody").Rows[0];
      Assert.Equal(store["User_Id"], other["User_Id"]);
      Assert.False((bool)other["Topup_User_Matched"]);
    }

    [Fact]
    public void Stores_WithTheirTerminals_AndTheCounts()
    {
      // These counts include rows left by other tests, so the asserts below compare differences.
      var before = new[] { site.Sync.GetStores_Statistics(), site.Sync.GetTerminals_Statistics(), site.Sync.GetUsers_Statistics() };
      var store = site.NewStore(Site.Unique("C"));
      var dataSet = Site.StoreDataSet(Site.Unique("C"), "Περίπτερο", "Όμιλος Α", "Α' Αθηνών", "Αθήνα", 7);
      dataSet.Tables["Store"].Rows[0]["Id"] = store["Store_Id"];
      var newer = site.Sync.SaveStoreTerminalUser(dataSet).Rows[0];
      // The newer terminal and its user are turned off, and the store's first terminal stays
      // active.
      Site.Execute("RETAIL", "UPDATE Terminal SET Active = 0 WHERE Id = @T", "@T", newer["Terminal_Id"]);
      Site.Execute("RETAIL", "UPDATE [User] SET Active = 0 WHERE Id = @U", "@U", newer["User_Id"]);

      // The newest terminal is inactive: the store shows the active one.
      Assert.True((bool)site.Sync.GetStores().Rows.Find(store["Store_Id"])["Terminal_Active"]);
      // Once both terminals are inactive, the store reports Terminal_Active as false.
      Site.Execute("RETAIL", "UPDATE Terminal SET Active = 0 WHERE Id = @T", "@T", store["Terminal_Id"]);
      Assert.False((bool)site.Sync.GetStores().Rows.Find(store["Store_Id"])["Terminal_Active"]);

      var after = new[] { site.Sync.GetStores_Statistics(), site.Sync.GetTerminals_Statistics(), site.Sync.GetUsers_Statistics() };
      // Stores: one new store, active. Terminals: two new, both inactive by now. Users: two new,
      // one of them turned off.
      var added = new[] { new[] { 1, 1 }, new[] { 0, 2 }, new[] { 1, 2 } }; // (active, all) for stores, terminals, users
      for (int i = 0; i < 3; i++)
      {
        Assert.Equal(added[i][0], (int)after[i].Rows[0]["Count_Active"] - (int)before[i].Rows[0]["Count_Active"]);
        Assert.Equal(added[i][1], (int)after[i].Rows[0]["Count_All"] - (int)before[i].Rows[0]["Count_All"]);
      }
    }

    [Fact]
    public void StationData_FromINFO1000_AndItsLogLines()
    {
      // Station 100 has an active contract and full reference ids. Station 101 has an inactive
      // contract and NULL references.
      foreach (var sql in new[] {
        "INSERT INTO BSPS VALUES (1, 'BSP One')",
        "INSERT INTO STATION_GROUPS VALUES (10, 'Group Ten', 1)",
        "INSERT INTO STATIONS VALUES (100, 'Station B', 10), (101, 'Station A', 10)",
        "INSERT INTO STORE_CITIES VALUES (5, 'Λάρισα')",
        "INSERT INTO STORE_AREAS VALUES (6, 'Θεσσαλία')",
        "INSERT INTO STORE_TYPES VALUES (7, 'Kiosk')",
        @"INSERT INTO STATION_DATA (SD_ID, CONTRACT_ACTIVE, STORE_NAME, AFM, DOY, STORE_SC_ID, STORE_SA_ID, STORE_TYPE, CNAME, CSNAME)
          VALUES (100, 1, 'Store B', '999999999', 'Λάρισας', 5, 6, 7, 'Nikos', 'Papas'), (101, 0, 'Store A', NULL, NULL, NULL, NULL, NULL, NULL, NULL)",
        "INSERT INTO USERS VALUES (1000, 'Nikos Papas', 'nikos', 'secret'), (1001, 'Maria K', 'maria', 'pw')",
        "INSERT INTO USER_STATIONS VALUES (1000, 100), (1001, 101)" })
      {
        Site.Execute("INFO1000", sql);
      }

      var all = site.Sync.IB_Stations_GetList();
      // 101 comes first although its id is larger, so the list is not ordered by ST_ID. Both its
      // station name and its store name sort first.
      Assert.Equal(new object[] { 101, 100 }, all.Rows.Cast<DataRow>().Select(row => row["ST_ID"]).ToArray());
      Assert.Equal("ST_ID", all.PrimaryKey.Single().ColumnName);
      // CONTRACT_ACTIVE is 1 only for station 100.
      Assert.Equal(new object[] { 100 }, site.Sync.IB_Stations_GetList_ActiveOnly().Rows.Cast<DataRow>().Select(row => row["ST_ID"]).ToArray());

      var details = site.Sync.IB_Stations_GetDetails(100).Rows.Cast<DataRow>().Single();
      Assert.Equal(new object[] { "Station B", "Store B", "Group Ten", "BSP One", "Λάρισα", "Θεσσαλία", "Kiosk", "Nikos" },
                   new[] { "ST_NAME", "STORE_NAME", "SG_NAME", "BSP_NAME", "CITY", "AREA", "STORE_TYPE", "CNAME" }.Select(c => details[c]).ToArray());
      // Station 101 still has a details row; only its city, with a NULL reference, comes back as
      // DBNull.
      Assert.Equal(DBNull.Value, site.Sync.IB_Stations_GetDetails(101).Rows[0]["CITY"]);

      Assert.Equal("nikos", site.Sync.IB_Station_GetUsers(100).Rows.Cast<DataRow>().Single()["UNAME"]);
      Assert.Equal("Maria K", site.Sync.IB_User_GetDetails(1001).Rows.Cast<DataRow>().Single()["UFULLNAME"]);

      // Each DB execution is logged with its connection, query and duration: INFO1000's at Info, others at Debug.
      site.Sync.GetUsers_Statistics();
      var log = Site.Log;
      // The pattern [\d,]+ allows a digit-group separator in the duration.
      Assert.Matches(@"INFO  DB - INFO1000\.IB_Stations_GetList \([\d,]+ msec\)", log);
      Assert.Matches(@"DEBUG DB - RETAIL\.GetUsers_Statistics \([\d,]+ msec\)", log);
      // The request path comes before the method name because the logger puts the path of the
      // current request in front of the message. The user, machine and version are the headers
      // that DataSyncClient sends.
      Assert.Contains("INFO  DataSync - /DAServer_DataSync.asmx IB_User_GetDetails, ip: 127.0.0.1, user: tester, machine: test-machine, clientVersion: 1.0.0", log);
    }
  }
}
