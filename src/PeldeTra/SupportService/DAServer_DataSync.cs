/*
 * Serves SOAP web methods that give a client station data, lookup lists and terminal details, and
 * that save a store, its terminal, a user and the link between terminal and user. Each public
 * method first calls Validate, which logs the caller's headers and throws unless the ClientVersion
 * header equals Config.DS_CLIENT_VERSION. Methods prefixed IB_ read through the named connection
 * in IB_ConnectionName, and the rest use DB's default connection. SaveStoreTerminalUser runs the
 * private find-or-insert, insert and update helpers inside one transaction, in an order where each
 * step supplies ids to the next. Audit, VAT-state and provider ids come from static properties
 * that query once and keep the result in a shared dictionary for the life of the process.
 */
namespace PeldeTra.SupportService
{
    using System;
    using System.Web;
    using System.Data;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Web.Script.Serialization;
    using System.Reflection;
    using Ixvelia;

    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [WebService(Namespace = "http://pos-services.example/")]
    public class DAServer_DataSync : WebService
    {
        /// <summary>
        /// Connection name handed to the DB.ExecuteDataTable overload used by the IB_ methods;
        /// every other query calls an overload without it and so goes to the default connection.
        /// </summary>
        private static readonly string IB_ConnectionName = "INFO1000";
        /// <summary>
        /// Shared by all requests: Validate logs each call through it, and SaveStoreTerminalUser
        /// logs each successful save.
        /// </summary>
        private static readonly Logger Logger = new Logger("DataSync");
        /// <summary>
        /// Cache behind GetStaticValue, keyed by property name and holding boxed Guid values. Being
        /// static, its entries outlive every request and are lost only when the application domain
        /// restarts; it also serves as the lock object.
        /// </summary>
        private static readonly Dictionary<string, object> StaticValues = new Dictionary<string, object>();

        /// <summary>
        /// Runs at the start of every web method. It logs the method name, remote IP and the three
        /// client headers, then rejects the call unless the client version matches. It throws
        /// before the caller builds any parameters, so a rejected call touches no database.
        /// </summary>
        private void Validate(string methodName)
        {
            // Header lookups give null when a header is absent; the log below shows such values,
            // and empty ones, as a dash.
            string clientUserName = Context.Request.Headers["ClientUserName"];
            string clientVersion = Context.Request.Headers["ClientVersion"];
            string clientMachine = Context.Request.Headers["ClientMachine"];
            
            Logger.Info(
                Context,
                methodName +
                ", ip: " + Context.Request.UserHostAddress +
                ", user: " + (!String.IsNullOrEmpty(clientUserName) ? clientUserName : "-") +
                ", machine: " + (!String.IsNullOrEmpty(clientMachine) ? clientMachine : "-") +
                ", clientVersion: " + (!String.IsNullOrEmpty(clientVersion) ? clientVersion : "-")
            );

            // Plain string comparison, so it is exact and case-sensitive: with a required value of
            // "2.1", a header of "2.1.0" fails and so does a missing header.
            if (clientVersion != Config.DS_CLIENT_VERSION)
            {
                string errorMessage = (
                    "Client version " +
                    (!String.IsNullOrEmpty(clientVersion) ? clientVersion : "(empty)") +
                    " differs from required " + Config.DS_CLIENT_VERSION
                );

                Logger.Warn(Context, errorMessage);

                // The full stop is added only to the thrown message, not to the logged warning.
                // The exception ends the request, and the web service framework returns it to the
                // client as a fault.
                throw new ApplicationException(errorMessage + ".");
            }
        }

        /// <summary>
        /// Lists every station that has a STATION_DATA row and a group linked to a BSPS row, since
        /// all three joins are inner; stations missing any of these are left out. Rows are sorted
        /// by station name.
        /// </summary>
        [WebMethod]
        public DataTable IB_Stations_GetList()
        {
            // Reflection supplies the method's own name for the log and for the DB call, so
            // renaming the method changes what gets logged.
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
			string sql = @"
SELECT
  STATIONS.ST_ID,
  STATIONS.ST_NAME,
  STATION_DATA.CONTRACT_ACTIVE
FROM STATIONS
INNER JOIN STATION_DATA ON STATION_DATA.SD_ID = STATIONS.ST_ID
INNER JOIN STATION_GROUPS ON STATION_GROUPS.SG_ID = STATIONS.ST_SG_ID
INNER JOIN BSPS ON BSPS.BSP_ID = STATION_GROUPS.SG_BSP_ID
ORDER BY STATIONS.ST_NAME
            ";

            return DB.ExecuteDataTable(IB_ConnectionName, sql, parameters, MethodBase.GetCurrentMethod().Name, "ST_ID");
        }

        /// <summary>
        /// Same joins as IB_Stations_GetList, filtered to CONTRACT_ACTIVE = 1 and without that
        /// column in the output. There is no ORDER BY, so row order is whatever the database
        /// returns.
        /// </summary>
        [WebMethod]
        public DataTable IB_Stations_GetList_ActiveOnly()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT
  STATIONS.ST_ID,
  STATIONS.ST_NAME
FROM STATIONS
INNER JOIN STATION_DATA ON STATION_DATA.SD_ID = STATIONS.ST_ID
INNER JOIN STATION_GROUPS ON STATION_GROUPS.SG_ID = STATIONS.ST_SG_ID
INNER JOIN BSPS ON BSPS.BSP_ID = STATION_GROUPS.SG_BSP_ID
WHERE STATION_DATA.CONTRACT_ACTIVE = 1
            ";

            return DB.ExecuteDataTable(IB_ConnectionName, sql, parameters, MethodBase.GetCurrentMethod().Name, "ST_ID");
        }

        /// <summary>
        /// Returns zero or one row for the given station id. The inner joins drop the station if
        /// its data, group or BSP row is missing. The three LEFT JOINs keep it and yield null CITY,
        /// AREA or STORE_TYPE when the lookup id is empty or unmatched.
        /// </summary>
        [WebMethod]
        public DataTable IB_Stations_GetDetails(int ST_ID)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            // Values reach the SQL only as named parameters, in this query and in every other one
            // here, and are never joined into the SQL text.
            parameters.Add("@ST_ID", DbType.Int32, DB.FromInt32(ST_ID));
            string sql = @"
SELECT
  STATIONS.ST_ID,
  STATIONS.ST_NAME,
  STATION_DATA.STORE_NAME,
  STATION_GROUPS.SG_NAME,
  BSPS.BSP_NAME,
  STATION_DATA.AFM,
  STATION_DATA.DOY,
  STATION_DATA.STORE_ADDRESS,
  STATION_DATA.STORE_POB,
  STATION_DATA.EDRA,
  STATION_DATA.CPHONE,
  STATION_DATA.CPHONE1,
  STORE_CITIES.CITY,
  STORE_AREAS.AREA,
  STORE_TYPES.STORE_TYPE,
  STATION_DATA.CNAME,
  STATION_DATA.CSNAME
FROM STATIONS
INNER JOIN STATION_DATA ON STATION_DATA.SD_ID = STATIONS.ST_ID
INNER JOIN STATION_GROUPS ON STATION_GROUPS.SG_ID = STATIONS.ST_SG_ID
INNER JOIN BSPS ON BSPS.BSP_ID = STATION_GROUPS.SG_BSP_ID
LEFT JOIN STORE_CITIES ON STORE_CITIES.SC_ID = STATION_DATA.STORE_SC_ID
LEFT JOIN STORE_AREAS ON STORE_AREAS.SA_ID = STATION_DATA.STORE_SA_ID
LEFT JOIN STORE_TYPES ON STORE_TYPES.STORE_TYPE_ID = STATION_DATA.STORE_TYPE
WHERE STATIONS.ST_ID = @ST_ID
            ";

            return DB.ExecuteDataTable(IB_ConnectionName, sql, parameters, MethodBase.GetCurrentMethod().Name, "ST_ID");
        }

        /// <summary>
        /// Lists the users attached to a station through USER_STATIONS, one row per link, ordered
        /// by user id. A station with no links yields an empty table.
        /// </summary>
        [WebMethod]
        public DataTable IB_Station_GetUsers(int ST_ID)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@ST_ID", DbType.Int32, DB.FromInt32(ST_ID));
			string sql = @"
SELECT USERS.UID, USERS.UFULLNAME, USERS.UNAME, USERS.UPASS
FROM USERS
INNER JOIN USER_STATIONS ON USER_STATIONS.US_UID = USERS.UID
WHERE USER_STATIONS.US_ST_ID = @ST_ID
ORDER BY USERS.UID
            ";

            return DB.ExecuteDataTable(IB_ConnectionName, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Returns the USERS row with the given UID, or an empty table when there is none.
        /// </summary>
        [WebMethod]
        public DataTable IB_User_GetDetails(int UID)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@UID", DbType.Int32, DB.FromInt32(UID));
            string sql = @"
SELECT UID, UFULLNAME, UNAME, UPASS
FROM USERS
WHERE UID = @UID
            ";

            return DB.ExecuteDataTable(IB_ConnectionName, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Reads from the default connection rather than the IB_ one and lists store types sorted
        /// by description.
        /// </summary>
        [WebMethod]
        public DataTable StoreType_GetList()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Id, Description
FROM StoreType
ORDER BY Description
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Looks up a store type's id by its Code column, with the parameter sized at 16
        /// characters. The query itself does not limit the result to one row, so if codes repeat,
        /// which Id comes back is not fixed.
        /// </summary>
        [WebMethod]
        public Guid StoreType_GetIdByCode(string code)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            string sql = @"
SELECT Id
FROM StoreType
WHERE Code = @Code
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Resolves the store type for a save inside the caller's transaction and writes the
        /// resolved id back through recordId. It tries, in order, the given id if its Description
        /// matches, then any row whose Description matches, and finally a new row with a fresh
        /// NEWID. Matching uses Greek_CI_AI, so case and accents are ignored. Returns 1 when it
        /// inserted and 0 otherwise, which SaveStoreTerminalUser adds to its insert count.
        /// </summary>
        private int StoreType_EnsureExists(IDbTransaction transaction, ref Guid recordId, string description)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(recordId));
            // The description also becomes the new row's Code, through a parameter sized at 16
            // characters, while Description gets 64.
            parameters.Add("@Code", DbType.String, 16, DB.FromString(description));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            // Example: recordId = A, description "abc", and a row B stored as "ABC". Step one
            // fails because A does not carry that description, step two finds B, no insert
            // happens, recordId becomes B and the method returns 0. When @Id arrives as NULL, step
            // one is skipped.
            string sql = @"
DECLARE @New_Id uniqueidentifier
DECLARE @Inserted bit
IF @Id IS NOT NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM StoreType WHERE Id = @Id AND Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM StoreType WHERE Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = NEWID()
  INSERT INTO StoreType
  (Id, Code, Description, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
  VALUES
  (@New_Id, @Code, @Description, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
  SET @Inserted = 1
END
SELECT @New_Id AS New_Id, @Inserted AS [Inserted]
            ";

            DataRow dataRow = DB.ExecuteSingleRow(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
            recordId = DB.ToGuid(dataRow["New_Id"]);
            // @Inserted is set only inside the insert branch and is NULL otherwise; the result is
            // 1 only when DB.ToBoolean reads the column as true.
            return DB.ToBoolean(dataRow["Inserted"]) ? 1 : 0;
        }

        /// <summary>
        /// Lists store groups from the default connection, sorted by description.
        /// </summary>
        [WebMethod]
        public DataTable StoreGroup_GetList()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Id, Description
FROM StoreGroup
ORDER BY Description
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Same lookup by Code as StoreType_GetIdByCode, run against StoreGroup.
        /// </summary>
        [WebMethod]
        public Guid StoreGroup_GetIdByCode(string code)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            string sql = @"
SELECT Id
FROM StoreGroup
WHERE Code = @Code
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Same three-step find-or-insert as StoreType_EnsureExists, run against StoreGroup.
        /// recordId ends up holding the group id that the store row will reference.
        /// </summary>
        private int StoreGroup_EnsureExists(IDbTransaction transaction, ref Guid recordId, string description)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(recordId));
            parameters.Add("@Code", DbType.String, 16, DB.FromString(description));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @New_Id uniqueidentifier
DECLARE @Inserted bit
IF @Id IS NOT NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM StoreGroup WHERE Id = @Id AND Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM StoreGroup WHERE Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = NEWID()
  INSERT INTO StoreGroup
  (Id, Code, Description, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
  VALUES
  (@New_Id, @Code, @Description, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
  SET @Inserted = 1
END
SELECT @New_Id AS New_Id, @Inserted AS [Inserted]
            ";

            DataRow dataRow = DB.ExecuteSingleRow(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
            recordId = DB.ToGuid(dataRow["New_Id"]);
            return DB.ToBoolean(dataRow["Inserted"]) ? 1 : 0;
        }

        /// <summary>
        /// Lists Doy rows from the default connection, sorted by description.
        /// </summary>
        [WebMethod]
        public DataTable Doy_GetList()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Id, Description
FROM Doy
ORDER BY Description
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Same lookup by Code as StoreType_GetIdByCode, run against Doy.
        /// </summary>
        [WebMethod]
        public Guid Doy_GetIdByCode(string code)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            string sql = @"
SELECT Id
FROM Doy
WHERE Code = @Code
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Same find-or-insert as StoreType_EnsureExists, run against Doy, with the resolved id
        /// written back through recordId.
        /// </summary>
        private int Doy_EnsureExists(IDbTransaction transaction, ref Guid recordId, string description)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(recordId));
            parameters.Add("@Code", DbType.String, 16, DB.FromString(description));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @New_Id uniqueidentifier
DECLARE @Inserted bit
IF @Id IS NOT NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM Doy WHERE Id = @Id AND Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM Doy WHERE Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = NEWID()
  INSERT INTO Doy
  (Id, Code, Description, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
  VALUES
  (@New_Id, @Code, @Description, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
  SET @Inserted = 1
END
SELECT @New_Id AS New_Id, @Inserted AS [Inserted]
            ";

            DataRow dataRow = DB.ExecuteSingleRow(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
            recordId = DB.ToGuid(dataRow["New_Id"]);
            return DB.ToBoolean(dataRow["Inserted"]) ? 1 : 0;
        }

        /// <summary>
        /// Lists City rows from the default connection, sorted by description.
        /// </summary>
        [WebMethod]
        public DataTable City_GetList()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Id, Description
FROM City
ORDER BY Description
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Same lookup by Code as StoreType_GetIdByCode, run against City.
        /// </summary>
        [WebMethod]
        public Guid City_GetIdByCode(string code)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            string sql = @"
SELECT Id
FROM City
WHERE Code = @Code
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Same find-or-insert as StoreType_EnsureExists, run against City, with the resolved id
        /// written back through recordId.
        /// </summary>
        private int City_EnsureExists(IDbTransaction transaction, ref Guid recordId, string description)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(recordId));
            parameters.Add("@Code", DbType.String, 16, DB.FromString(description));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @New_Id uniqueidentifier
DECLARE @Inserted bit
IF @Id IS NOT NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM City WHERE Id = @Id AND Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = (SELECT TOP 1 Id FROM City WHERE Description COLLATE Greek_CI_AI = @Description)
END
IF @New_Id IS NULL BEGIN
  SET @New_Id = NEWID()
  INSERT INTO City
  (Id, Code, Description, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
  VALUES
  (@New_Id, @Code, @Description, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
  SET @Inserted = 1
END
SELECT @New_Id AS New_Id, @Inserted AS [Inserted]
            ";

            DataRow dataRow = DB.ExecuteSingleRow(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
            recordId = DB.ToGuid(dataRow["New_Id"]);
            return DB.ToBoolean(dataRow["Inserted"]) ? 1 : 0;
        }

        /// <summary>
        /// Lists counties sorted by description. There is no County_EnsureExists, so
        /// SaveStoreTerminalUser writes the client's County_Id as it arrives.
        /// </summary>
        [WebMethod]
        public DataTable County_GetList()
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Id, Description
FROM County
ORDER BY Description
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Lists the terminals whose Topup_StationId equals the given station id, oldest first by
        /// CreatedOn; an unknown id gives an empty table.
        /// </summary>
        [WebMethod]
        public DataTable Terminal_GetList_ByStationId(int stationId)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Topup_StationId", DbType.Int32, DB.FromInt32(stationId));
            string sql = @"
SELECT Id, TerminalType
FROM Terminal
WHERE Topup_StationId = @Topup_StationId
ORDER BY CreatedOn
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Returns one row for the terminal together with its store and the store's lookups, each
        /// column prefixed by its table so the several Id and Description columns stay apart.
        /// Store, StoreGroup and StoreType are inner joins, so a terminal missing any of them
        /// yields no row; Doy, County and City may come back null.
        /// </summary>
        [WebMethod]
        public DataTable Terminal_GetDetails(Guid terminalId)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
            string sql = @"
SELECT
  Terminal.Id AS Terminal_Id,
  Terminal.TerminalType,
  Terminal.SerialNumber AS Terminal_SerialNumber,
  Terminal.ActivationCode AS Terminal_ActivationCode,
  Terminal.Topup_StationId AS Terminal_StationId,
  Store.Id AS Store_Id,
  Store.Code AS Store_Code,
  Store.Description AS Store_Description,
  Store.AFM AS Store_AFM,
  Store.Address1 AS Store_Address1,
  Store.PostalCode AS Store_PostalCode,
  Store.Telephone1 AS Store_Telephone1,
  Store.Telephone2 AS Store_Telephone2,
  StoreGroup.Id AS StoreGroup_Id,
  StoreGroup.Description AS StoreGroup_Description,
  StoreType.Id AS StoreType_Id,
  StoreType.Description AS StoreType_Description,
  Doy.Id AS Doy_Id,
  Doy.Description AS Doy_Description,
  County.ID AS County_Id,
  County.Description AS County_Description,
  City.ID AS City_Id,
  City.Description AS City_Description
FROM Terminal
INNER JOIN Store ON Store.Id = Terminal.Store_Id
INNER JOIN StoreGroup ON StoreGroup.Id = Store.StoreGroup_Id
INNER JOIN StoreType ON StoreType.Id = Store.StoreType_Id
LEFT JOIN Doy ON Doy.Id = Store.Doy_Id
LEFT JOIN County ON County.Id = Store.County_Id
LEFT JOIN City ON City.Id = Store.City_Id
WHERE Terminal.Id = @Terminal_Id
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Chooses a single user attached to the terminal. The ranking puts a user whose Topup_User
        /// equals the given name first, then active users, then POS_ADMIN level, then the oldest.
        /// Topup_User_Matched tells the caller whether the row won by name or is only a fallback.
        /// </summary>
        [WebMethod]
        public DataTable User_GetByTerminalIdAndTopupUsername(Guid terminalId, string topupUsername)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
            parameters.Add("@Topup_User", DbType.String, 16, DB.FromString(topupUsername));
            // Example: the terminal links an inactive user U1 whose top-up name matches and an
            // active POS_ADMIN user U2. U1 is returned with Topup_User_Matched = 1, because the
            // name match outranks Active; without a match, U2 comes back with 0. A null name
            // compares as unknown and never matches.
            string sql = @"
SELECT TOP 1
  [User].Id AS User_Id,
  [User].FirstName AS User_FirstName,
  [User].LastName AS User_LastName,
  [User].Username AS User_Username,
  [User].UserPassword AS User_Password,
  [User].Topup_User AS User_TopupUsername,
  [User].Topup_Password AS User_TopupPassword,
  CONVERT(bit, CASE WHEN [User].Topup_User = @Topup_User THEN 1 ELSE 0 END) AS Topup_User_Matched,
  TerminalUser.Id AS TerminalUser_Id
FROM [User]
INNER JOIN TerminalUser ON TerminalUser.User_Id = [User].Id
WHERE TerminalUser.Terminal_Id = @Terminal_Id
ORDER BY
  CASE WHEN [User].Topup_User = @Topup_User THEN 1 ELSE 0 END DESC,
  [User].Active DESC,
  CASE WHEN [User].User_Level = 'POS_ADMIN' THEN 1 ELSE 0 END DESC,
  [User].CreatedOn ASC
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Inserts a store with a NEWID generated in the batch and returns that id from the final
        /// SELECT. VatState comes from StaticVatStateId and both audit columns from
        /// StaticCreatedBy; the first read of either may query the database and throw, which aborts
        /// the caller's transaction. Emails, Region_Id and Activity are stored as NULL and Active
        /// as 1.
        /// </summary>
        private Guid Store_Insert(
            IDbTransaction transaction,
            Guid storeGroupId,
            Guid storeTypeId,
            string code,
            string description,
            string afm,
            string address1,
            string telephone1,
            string telephone2,
            Guid doyId,
            Guid countyId,
            Guid cityId,
            string postalCode
        )
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@StoreGroup_Id", DbType.Guid, DB.FromGuid(storeGroupId));
            parameters.Add("@StoreType_Id", DbType.Guid, DB.FromGuid(storeTypeId));
            parameters.Add("@VatState_Id", DbType.Guid, DB.FromGuid(StaticVatStateId));
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            // AFM is sized at 9 characters; the other text parameters are sized at 16 or 64.
            parameters.Add("@AFM", DbType.String, 9, DB.FromString(afm));
            parameters.Add("@Address1", DbType.String, 64, DB.FromString(address1));
            parameters.Add("@Telephone1", DbType.String, 64, DB.FromString(telephone1));
            parameters.Add("@Telephone2", DbType.String, 64, DB.FromString(telephone2));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            parameters.Add("@Doy_Id", DbType.Guid, DB.FromGuid(doyId));
            parameters.Add("@County_Id", DbType.Guid, DB.FromGuid(countyId));
            parameters.Add("@City_Id", DbType.Guid, DB.FromGuid(cityId));
            parameters.Add("@PostalCode", DbType.String, 16, DB.FromString(postalCode));
            string sql = @"
DECLARE @Id uniqueidentifier; SET @Id = NEWID()
INSERT INTO Store
(Id, StoreGroup_Id, StoreType_Id, VatState_Id, Code, Description, AFM, Address1, Telephone1, Telephone2, email1, email2, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Doy_Id, County_Id, Region_Id, City_Id, PostalCode, Activity, Active)
VALUES
(@Id, @StoreGroup_Id, @StoreType_Id, @VatState_Id, @Code, @Description, @AFM, @Address1, @Telephone1, @Telephone2, NULL, NULL, @CreatedBy, GETDATE(), @CreatedBy, GETDATE(), @Doy_Id, @County_Id, NULL, @City_Id, @PostalCode, NULL, 1)
SELECT @Id
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Overwrites the editable store columns for storeId and stamps ModifiedBy with
        /// StaticCreatedBy. VatState_Id, Active, the emails and the Created columns are left as
        /// they are. Returns the affected row count, which is 0 when no store has that id.
        /// </summary>
        private int Store_Update(
            IDbTransaction transaction,
            Guid storeId,
            Guid storeGroupId,
            Guid storeTypeId,
            string code,
            string description,
            string afm,
            string address1,
            string telephone1,
            string telephone2,
            Guid doyId,
            Guid countyId,
            Guid cityId,
            string postalCode
        )
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(storeId));
            parameters.Add("@StoreGroup_Id", DbType.Guid, DB.FromGuid(storeGroupId));
            parameters.Add("@StoreType_Id", DbType.Guid, DB.FromGuid(storeTypeId));
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            parameters.Add("@Description", DbType.String, 64, DB.FromString(description));
            parameters.Add("@AFM", DbType.String, 9, DB.FromString(afm));
            parameters.Add("@Address1", DbType.String, 64, DB.FromString(address1));
            parameters.Add("@Telephone1", DbType.String, 64, DB.FromString(telephone1));
            parameters.Add("@Telephone2", DbType.String, 64, DB.FromString(telephone2));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            parameters.Add("@Doy_Id", DbType.Guid, DB.FromGuid(doyId));
            parameters.Add("@County_Id", DbType.Guid, DB.FromGuid(countyId));
            parameters.Add("@City_Id", DbType.Guid, DB.FromGuid(cityId));
            parameters.Add("@PostalCode", DbType.String, 16, DB.FromString(postalCode));
            string sql = @"
UPDATE Store
SET
  StoreGroup_Id = @StoreGroup_Id,
  StoreType_Id = @StoreType_Id,
  Code = @Code,
  Description = @Description,
  AFM = @AFM,
  Address1 = @Address1,
  Telephone1 = @Telephone1,
  Telephone2 = @Telephone2,
  ModifiedBy = @CreatedBy,
  ModifiedOn = GETDATE(),
  Doy_Id = @Doy_Id,
  County_Id = @County_Id,
  City_Id = @City_Id,
  PostalCode = @PostalCode
WHERE Id = @Id
            ";

            return DB.ExecuteNonQuery(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Inserts an active terminal for the store and station, takes TerminalModel from
        /// configuration, and returns the new id. Instance_Id is the first Instance flagged
        /// IsCentralDataBase. The subquery gives NULL when none is flagged, and with several
        /// flagged and no ORDER BY the pick is not fixed.
        /// </summary>
        private Guid Terminal_Insert(
            IDbTransaction transaction,
            Guid storeId,
            string terminalType,
            string activationCode,
            int stationId
        )
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Store_Id", DbType.Guid, DB.FromGuid(storeId));
            parameters.Add("@TerminalType", DbType.String, 64, DB.FromString(terminalType));
            parameters.Add("@TerminalModel", DbType.String, 64, DB.FromString(Config.DS_NEW_TERMINAL_TERMINAL_MODEL));
            parameters.Add("@ActivationCode", DbType.String, 64, DB.FromString(activationCode));
            parameters.Add("@Topup_StationId", DbType.Int32, DB.FromInt32(stationId));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @Id uniqueidentifier; SET @Id = NEWID()
INSERT INTO Terminal
(Id, Store_Id, TerminalType, TerminalModel, ActivationCode, Topup_StationId, Active, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Instance_Id)
VALUES
(@Id, @Store_Id, @TerminalType, @TerminalModel, @ActivationCode, @Topup_StationId, 1, @CreatedBy, GETDATE(), @CreatedBy, GETDATE(), (SELECT TOP 1 Id FROM Instance WHERE IsCentralDataBase = 1))
SELECT @Id
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Changes only the type, the activation code and the Modified audit columns; Store_Id,
        /// Topup_StationId and Active stay as inserted. Returns the affected row count.
        /// </summary>
        private int Terminal_Update(IDbTransaction transaction, Guid terminalId, string terminalType, string activationCode)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(terminalId));
            parameters.Add("@TerminalType", DbType.String, 64, DB.FromString(terminalType));
            parameters.Add("@ActivationCode", DbType.String, 64, DB.FromString(activationCode));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
UPDATE Terminal
SET
  TerminalType = @TerminalType,
  ActivationCode = @ActivationCode,
  ModifiedBy = @CreatedBy,
  ModifiedOn = GETDATE()
WHERE Id = @Id
            ";

            return DB.ExecuteNonQuery(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Writes the top-up credentials onto the terminal without touching the Modified audit
        /// columns. SaveStoreTerminalUser calls it after both the insert and the update branch and
        /// ignores the count.
        /// </summary>
        private int Terminal_UpdateTopupCredentials(IDbTransaction transaction, Guid terminalId, string topupUser, string topupPassword)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(terminalId));
            parameters.Add("@Topup_User", DbType.String, 64, DB.FromString(topupUser));
            parameters.Add("@Topup_Password", DbType.String, 64, DB.FromString(topupPassword));
            string sql = @"
UPDATE Terminal
SET
  Topup_User = @Topup_User,
  Topup_Password = @Topup_Password
WHERE Id = @Id
            ";

            return DB.ExecuteNonQuery(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Inserts an active, approved, non-admin user under the provider from StaticProviderId,
        /// with User_Level from configuration, and returns the new id. Username, password, first
        /// name and last name parameters are sized 30, 20, 20 and 40.
        /// </summary>
        private Guid User_Insert(
            IDbTransaction transaction,
            string username,
            string userPassword,
            string firstName,
            string lastName,
            string topupUser,
            string topupPassword
        )
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Provider_Id", DbType.Guid, DB.FromGuid(StaticProviderId));
            parameters.Add("@Username", DbType.String, 30, DB.FromString(username));
            parameters.Add("@UserPassword", DbType.String, 20, DB.FromString(userPassword));
            parameters.Add("@User_Level", DbType.String, 20, DB.FromString(Config.DS_NEW_USER_USERLEVEL));
            parameters.Add("@FirstName", DbType.String, 20, DB.FromString(firstName));
            parameters.Add("@LastName", DbType.String, 40, DB.FromString(lastName));
            parameters.Add("@Topup_User", DbType.String, 64, DB.FromString(topupUser));
            parameters.Add("@Topup_Password", DbType.String, 64, DB.FromString(topupPassword));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @Id uniqueidentifier; SET @Id = NEWID()
INSERT INTO [User]
(Id, Provider_Id, Username, UserPassword, AdminUser, User_Level, FirstName, LastName, Topup_User, Topup_Password, Active, IsApproved, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
VALUES
(@Id, @Provider_Id, @Username, @UserPassword, 0, @User_Level, @FirstName, @LastName, @Topup_User, @Topup_Password, 1, 1, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
SELECT @Id
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Overwrites the name, login and top-up fields for userId. Provider_Id, User_Level,
        /// Active, IsApproved and AdminUser are not changed. Returns the affected row count.
        /// </summary>
        private int User_Update(
            IDbTransaction transaction,
            Guid userId,
            string username,
            string userPassword,
            string firstName,
            string lastName,
            string topupUser,
            string topupPassword
        )
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Id", DbType.Guid, DB.FromGuid(userId));
            parameters.Add("@Username", DbType.String, 30, DB.FromString(username));
            parameters.Add("@UserPassword", DbType.String, 20, DB.FromString(userPassword));
            parameters.Add("@FirstName", DbType.String, 20, DB.FromString(firstName));
            parameters.Add("@LastName", DbType.String, 40, DB.FromString(lastName));
            parameters.Add("@Topup_User", DbType.String, 64, DB.FromString(topupUser));
            parameters.Add("@Topup_Password", DbType.String, 64, DB.FromString(topupPassword));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
UPDATE [User]
SET
  Username = @Username,
  UserPassword = @UserPassword,
  FirstName = @FirstName,
  LastName = @LastName,
  Topup_User = @Topup_User,
  Topup_Password = @Topup_Password,
  ModifiedBy = @CreatedBy,
  ModifiedOn = GETDATE()
WHERE Id = @Id
            ";

            return DB.ExecuteNonQuery(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Links a terminal to a user with a new row and returns its id. This method does not look
        /// for an existing link; SaveStoreTerminalUser calls it only when the client sent an empty
        /// TerminalUser id.
        /// </summary>
        private Guid TerminalUser_Insert(IDbTransaction transaction, Guid terminalId, Guid userId)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Terminal_Id", DbType.Guid, DB.FromGuid(terminalId));
            parameters.Add("@User_Id", DbType.Guid, DB.FromGuid(userId));
            parameters.Add("@CreatedBy", DbType.Guid, DB.FromGuid(StaticCreatedBy));
            string sql = @"
DECLARE @Id uniqueidentifier; SET @Id = NEWID()
INSERT INTO TerminalUser
(Id, Terminal_Id, User_Id, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
VALUES
(@Id, @Terminal_Id, @User_Id, @CreatedBy, GETDATE(), @CreatedBy, GETDATE())
SELECT @Id
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(transaction, sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Returns each store once, with the Active flag of at most one terminal. The correlated
        /// subquery picks that store's active terminals first and, among equals, the newest. A
        /// store with an old active terminal and a new inactive one therefore reports the old one,
        /// and Terminal_Active is NULL for a store without terminals.
        /// </summary>
        [WebMethod]
        public DataTable GetStores()
        {
            Validate(MethodBase.GetCurrentMethod().Name);
            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT Store.Id, Store.Code, Store.Active, Terminal.Active AS Terminal_Active
FROM Store
LEFT JOIN Terminal ON Terminal.Id = (
  SELECT TOP 1 Id
  FROM Terminal
  WHERE Store_Id = Store.Id
  ORDER BY Active DESC, CreatedOn DESC
)
ORDER BY Store.Code
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name, "Id");
        }

        /// <summary>
        /// Counts active stores and all stores in one row. NULLIF turns Active = 0 into NULL, which
        /// COUNT skips, so Active values 1, 0 and NULL give Count_Active 1 and Count_All 3.
        /// </summary>
        [WebMethod]
        public DataTable GetStores_Statistics()
        {
            Validate(MethodBase.GetCurrentMethod().Name);
            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT COUNT(NULLIF(Active, 0)) AS Count_Active, COUNT(*) AS Count_All
FROM Store
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Same counting as GetStores_Statistics, run over Terminal.
        /// </summary>
        [WebMethod]
        public DataTable GetTerminals_Statistics()
        {
            Validate(MethodBase.GetCurrentMethod().Name);
            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT COUNT(NULLIF(Active, 0)) AS Count_Active, COUNT(*) AS Count_All
FROM Terminal
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Same counting as GetStores_Statistics, run over [User].
        /// </summary>
        [WebMethod]
        public DataTable GetUsers_Statistics()
        {
            Validate(MethodBase.GetCurrentMethod().Name);
            DB.Parameters parameters = new DB.Parameters();
            string sql = @"
SELECT COUNT(NULLIF(Active, 0)) AS Count_Active, COUNT(*) AS Count_All
FROM [User]
            ";

            return DB.ExecuteDataTable(sql, parameters, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Saves one store, terminal, user and terminal-user link, sent as single-row tables, in
        /// one transaction, and returns their ids with insert and update counts. An Empty Guid id
        /// means insert and any other id means update; for the link, a non-empty id means nothing
        /// is written. The client can send the returned ids back so that a repeated save updates
        /// instead of inserting again.
        /// </summary>
        [WebMethod]
        public DataTable SaveStoreTerminalUser(DataSet dataSet)
        {
            Validate(MethodBase.GetCurrentMethod().Name);

            // Only row 0 of each named table is read. A missing table or an empty one throws here,
            // before any connection is opened.
            string storeType_Description = DB.ToString(dataSet.Tables["StoreType"].Rows[0]["Description"]);
            string storeGroup_Description = DB.ToString(dataSet.Tables["StoreGroup"].Rows[0]["Description"]);
            string doy_Description = DB.ToString(dataSet.Tables["Doy"].Rows[0]["Description"]);
            string city_Description = DB.ToString(dataSet.Tables["City"].Rows[0]["Description"]);

            // These ids may be replaced below: the lookup ids by the EnsureExists calls, and the
            // Empty ones by the ids that the inserts return.
            Guid store_Id = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["Id"]);
            Guid store_StoreGroupId = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["StoreGroup_Id"]);
            Guid store_StoreTypeId = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["StoreType_Id"]);
            string store_Code = DB.ToString(dataSet.Tables["Store"].Rows[0]["Code"]);
            string store_Description = DB.ToString(dataSet.Tables["Store"].Rows[0]["Description"]);
            string store_AFM = DB.ToString(dataSet.Tables["Store"].Rows[0]["AFM"]);
            string store_Address1 = DB.ToString(dataSet.Tables["Store"].Rows[0]["Address1"]);
            string store_Telephone1 = DB.ToString(dataSet.Tables["Store"].Rows[0]["Telephone1"]);
            string store_Telephone2 = DB.ToString(dataSet.Tables["Store"].Rows[0]["Telephone2"]);
            Guid store_DoyId = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["Doy_Id"]);
            Guid store_CountyId = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["County_Id"]);
            Guid store_CityId = DB.ToGuid(dataSet.Tables["Store"].Rows[0]["City_Id"]);
            string store_PostalCode = DB.ToString(dataSet.Tables["Store"].Rows[0]["PostalCode"]);

			// No terminal type is read from the client; the store description is used for it on
			// both insert and update.
			Guid terminal_Id = DB.ToGuid(dataSet.Tables["Terminal"].Rows[0]["Id"]);
            string terminal_ActivationCode = DB.ToString(dataSet.Tables["Terminal"].Rows[0]["ActivationCode"]);
            int terminal_TopupStationId = DB.ToInt32(dataSet.Tables["Terminal"].Rows[0]["Topup_StationId"]);

            Guid user_Id = DB.ToGuid(dataSet.Tables["User"].Rows[0]["Id"]);
            string user_Username = DB.ToString(dataSet.Tables["User"].Rows[0]["Username"]);
            string user_UserPassword = DB.ToString(dataSet.Tables["User"].Rows[0]["UserPassword"]);
            string user_FirstName = DB.ToString(dataSet.Tables["User"].Rows[0]["FirstName"]);
            string user_LastName = DB.ToString(dataSet.Tables["User"].Rows[0]["LastName"]);
            string user_TopupUser = DB.ToString(dataSet.Tables["User"].Rows[0]["Topup_User"]);
            string user_TopupPassword = DB.ToString(dataSet.Tables["User"].Rows[0]["Topup_Password"]);

            Guid terminalUser_Id = DB.ToGuid(dataSet.Tables["TerminalUser"].Rows[0]["Id"]);

            ///
            /// Setup database connection
            ///
            IDbConnection connection = DB.CreateConnection();
            // Stays null until BeginTransaction succeeds, so the catch block can tell whether
            // there is anything to roll back.
            IDbTransaction transaction = null;
            // Each step adds at most 1 to one counter. Example: a new store, an existing terminal,
            // a new user, no link yet and a City description that is new give inserted = 1 (City)
            // + 1 + 1 + 1 = 4 and updated = 1.
            int records_Inserted = 0;
            int records_Updated = 0;

            try
            {
                ///
                /// Open connection and begin transaction
                ///
                connection.Open();
                // Every helper below receives this transaction, so either all writes commit or
                // none do.
                transaction = connection.BeginTransaction();

                // The lookups run first because Store_Insert and Store_Update need the ids they
                // resolve; the County id is not checked.
                records_Inserted += StoreType_EnsureExists(transaction, ref store_StoreTypeId, storeType_Description);
                records_Inserted += StoreGroup_EnsureExists(transaction, ref store_StoreGroupId, storeGroup_Description);
                records_Inserted += Doy_EnsureExists(transaction, ref store_DoyId, doy_Description);
                records_Inserted += City_EnsureExists(transaction, ref store_CityId, city_Description);

                if (store_Id == Guid.Empty)
                {
                    store_Id = Store_Insert(
                        transaction,
                        store_StoreGroupId,
                        store_StoreTypeId,
                        store_Code,
                        store_Description,
                        store_AFM,
                        store_Address1,
                        store_Telephone1,
                        store_Telephone2,
                        store_DoyId,
                        store_CountyId,
                        store_CityId,
                        store_PostalCode
                    );
                    
                    records_Inserted += 1;
                }
                else
                {
                    // Math.Min caps the count at 1 per record; an id that matches no store adds 0
                    // and no store is inserted.
                    records_Updated += Math.Min(Store_Update(
                        transaction,
                        store_Id,
                        store_StoreGroupId,
                        store_StoreTypeId,
                        store_Code,
                        store_Description,
                        store_AFM,
                        store_Address1,
                        store_Telephone1,
                        store_Telephone2,
                        store_DoyId,
                        store_CountyId,
                        store_CityId,
                        store_PostalCode
                    ), 1);
                }

                // Runs after the store step so that a newly inserted store's id is available for
                // the terminal's Store_Id.
                if (terminal_Id == Guid.Empty)
                {
                    terminal_Id = Terminal_Insert(
                        transaction,
                        store_Id,
                        store_Description,
                        terminal_ActivationCode,
                        terminal_TopupStationId
                    );

                    // The top-up user and password come from the User table row and are copied
                    // onto the terminal in both branches.
                    Terminal_UpdateTopupCredentials(transaction, terminal_Id, user_TopupUser, user_TopupPassword);

                    records_Inserted += 1;

                }
                else
                {
                    records_Updated += Math.Min(Terminal_Update(transaction, terminal_Id, store_Description, terminal_ActivationCode), 1);
                    Terminal_UpdateTopupCredentials(transaction, terminal_Id, user_TopupUser, user_TopupPassword);
                }

                // The user is saved on its own; only the link step below ties it to the terminal.
                if (user_Id == Guid.Empty)
                {
                    user_Id = User_Insert(
                        transaction,
                        user_Username,
                        user_UserPassword,
                        user_FirstName,
                        user_LastName,
                        user_TopupUser,
                        user_TopupPassword
                    );

                    records_Inserted += 1;
                }
                else
                {
                    records_Updated += Math.Min(User_Update(
                        transaction,
                        user_Id,
                        user_Username,
                        user_UserPassword,
                        user_FirstName,
                        user_LastName,
                        user_TopupUser,
                        user_TopupPassword
                    ), 1);
                }

                // Needs both terminal_Id and user_Id, which is why it comes last. A non-empty
                // TerminalUser id leaves the existing link untouched and is not counted as an
                // update.
                if (terminalUser_Id == Guid.Empty)
                {
                    terminalUser_Id = TerminalUser_Insert(transaction, terminal_Id, user_Id);

                    records_Inserted += 1;
                }

                /// Commit transaction, close connection and return results
                transaction.Commit();
                // Everything after Commit only builds the reply and the log line; the data is
                // already stored.
                connection.Close();

                // One-row reply carrying the resolved ids, including ones just generated, plus the
                // two counters.
                DataTable dataTable = new DataTable("Result");
                dataTable.Columns.Add("Store_Id", typeof(Guid));
                dataTable.Columns.Add("Terminal_Id", typeof(Guid));
                dataTable.Columns.Add("User_Id", typeof(Guid));
                dataTable.Columns.Add("TerminalUser_Id", typeof(Guid));
                dataTable.Columns.Add("Records_Inserted", typeof(int));
                dataTable.Columns.Add("Records_Updated", typeof(int));
                dataTable.Rows.Add(store_Id, terminal_Id, user_Id, terminalUser_Id, records_Inserted, records_Updated);

                List<string> logMessages = new List<string>();
                string clientUserName = Context.Request.Headers["ClientUserName"];
                // The terminal id is written in the "n" format, 32 hex digits without hyphens; the
                // client user falls back to "(unknown)" when the header is missing or empty.
                logMessages.Add(
                    "Terminal saved " + terminal_Id.ToString("n") + " (" + store_Description + ") from station #" + terminal_TopupStationId +
                    " by user " + (!String.IsNullOrEmpty(clientUserName) ? clientUserName : "(unknown)")
                );

                // The insert and update messages are appended only when their counts are above
                // zero, and all parts are joined with " - ".
                if (records_Inserted > 0)
                {
                    logMessages.Add(String.Format("Επιτυχής εισαγωγή {0} εγγραφών", records_Inserted));
                }
                if (records_Updated > 0)
                {
                    logMessages.Add(String.Format("Επιτυχής μεταβολή {0} εγγραφών", records_Updated));
                }
                Logger.Info(String.Join(" - ", logMessages.ToArray()));

                return dataTable;
            }
            catch
            {
                /// In case of a failure rollback the transaction, close
                /// the connection and re-throw the original Exception.
                try
                {
                    // transaction is still null when Open or BeginTransaction threw. The finally
                    // closes the connection even if Rollback throws; in that case Rollback's
                    // exception propagates in place of the original, since the throw below is not
                    // reached.
                    if (transaction != null)
                        transaction.Rollback();
                }
                finally
                {
                    connection.Close();
                }

                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Id of the user named by Config.DS_NEW_STORE_CREATED_BY, written as CreatedBy or
        /// ModifiedBy by each helper that sets audit columns. It is looked up on first use and
        /// cached. If no such user exists an ApplicationException is thrown and nothing is cached,
        /// so the next access queries again.
        /// </summary>
        private static Guid StaticCreatedBy
        {
            get
            {
                return (Guid)GetStaticValue("StaticCreatedBy", delegate()
                {
                    Guid userId = User_GetIdByUsername(Config.DS_NEW_STORE_CREATED_BY);
                    if (userId == Guid.Empty)
                    {
                        throw new ApplicationException("Δε βρέθηκε χρήστης με username " + Config.DS_NEW_STORE_CREATED_BY);
                    }
                    return userId;
                });
            }
        }

        /// <summary>
        /// VatState id for new stores, found by the configured enum value, cached the same way and
        /// throwing when no VatState carries that enum.
        /// </summary>
        private static Guid StaticVatStateId
        {
            get
            {
                return (Guid)GetStaticValue("StaticVatStateId", delegate()
                {
                    Guid vatStateId = VatState_GetIdByEnum(Config.DS_NEW_STORE_VATSTATE_ENUM);
                    if (vatStateId == Guid.Empty)
                    {
                        throw new ApplicationException("Δε βρέθηκε VatState με enum " + Config.DS_NEW_STORE_VATSTATE_ENUM);
                    }
                    return vatStateId;
                });
            }
        }

        /// <summary>
        /// Provider id for new users, found by the configured code, with the same caching and the
        /// same failure rule.
        /// </summary>
        private static Guid StaticProviderId
        {
            get
            {
                return (Guid)GetStaticValue("StaticProviderId", delegate()
                {
                    Guid providerId = Provider_GetIdByCode(Config.DS_NEW_USER_PROVIDER_CODE);
                    if (providerId == Guid.Empty)
                    {
                        throw new ApplicationException("Δε βρέθηκε provider με κωδικό " + Config.DS_NEW_USER_PROVIDER_CODE);
                    }
                    return providerId;
                });
            }
        }

        /// <summary>
        /// Returns the cached value for key, or computes it with getter and stores it. The single
        /// lock also covers the getter's database query, so concurrent first callers wait instead
        /// of querying twice, and a slow lookup for one key delays the others. If getter throws,
        /// nothing is stored.
        /// </summary>
        private static object GetStaticValue(string key, Func<object> getter)
        {
            object value;

            lock (StaticValues)
            {
                if (!StaticValues.TryGetValue(key, out value))
                {
                    value = getter();
                    StaticValues[key] = value;
                }
            }

            return value;
        }

        /// <summary>
        /// Static because the static properties call it. It picks TOP 1 without ORDER BY, so with
        /// duplicate usernames the chosen id is not fixed.
        /// </summary>
        private static Guid User_GetIdByUsername(string username)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Username", DbType.String, 30, DB.FromString(username));
            string sql = @"
SELECT TOP 1 Id
FROM [User]
WHERE Username = @Username
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        private static Guid VatState_GetIdByEnum(byte vatStateEnum)
        {
            DB.Parameters parameters = new DB.Parameters();
            // The byte goes in as the parameter value directly, without the DB.From conversion
            // that the other parameters use.
            parameters.Add("@Enum", DbType.Byte, vatStateEnum);
            string sql = @"
SELECT TOP 1 Id
FROM VatState
WHERE Enum = @Enum
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// When several providers share a code, the oldest by CreatedOn wins.
        /// </summary>
        private static Guid Provider_GetIdByCode(string code)
        {
            DB.Parameters parameters = new DB.Parameters();
            parameters.Add("@Code", DbType.String, 16, DB.FromString(code));
            string sql = @"
SELECT TOP 1 Id
FROM Provider
WHERE Code = @Code
ORDER BY CreatedOn ASC
            ";

            return DB.ToGuid(DB.ExecuteSingleValue(sql, parameters, MethodBase.GetCurrentMethod().Name));
        }
    }
}
