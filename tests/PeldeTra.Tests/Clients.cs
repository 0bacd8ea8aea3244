/*
 * SOAP client proxies for the two ASMX services that the tests drive over HTTP. Each proxy method
 * passes its arguments, in order, to SoapHttpClientProtocol.Invoke under its own method name, then
 * casts the first value of the reply. The binding attributes' namespaces must be the ones the
 * services declare, or the calls fail. DataSyncClient also overrides GetWebRequest, so every
 * request it sends carries the client headers that the data-sync service checks and logs.
 */
using System;
using System.Data;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace PeldeTra.Tests
{
  /// <summary>
  /// A SOAP client of SManager.asmx, with the methods that the tests call.
  /// </summary>
  [WebServiceBinding(Name = "SManagerSoap", Namespace = "http://www.ixveliaretail.gr/")]
  [SoapDocumentService(Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
  public class SManagerClient : SoapHttpClientProtocol
  {
    /// <summary>
    /// The URL must point at SManager.asmx itself. The tests build it from the running site.
    /// </summary>
    public SManagerClient(string url) { Url = url; }

    /// <summary>
    /// The name given to Invoke must be the name of a method on this class that has
    /// SoapDocumentMethod. The proxy finds the method's SOAP description by that name.
    /// </summary>
    [SoapDocumentMethod]     public DateTime GD() { return (DateTime)Invoke("GD", new object[0])[0]; }
    /// <summary>
    /// The three strings go into the request in the order they are declared, and the reply's first
    /// value is cast to DateTime.
    /// </summary>
    [SoapDocumentMethod]     public DateTime GLBD(string s, string t, string u) { return (DateTime)Invoke("GLBD", new object[] { s, t, u })[0]; }
    /// <summary>
    /// The data set goes as one literal parameter. DBTests asserts that the reply is true for each
    /// batch it uploads.
    /// </summary>
    [SoapDocumentMethod]     public bool UDS(DataSet ds) { return (bool)Invoke("UDS", new object[] { ds })[0]; }
  }

  /// <summary>
  /// A SOAP client of DAServer_DataSync.asmx that sends the back-office client's request headers.
  /// </summary>
  [WebServiceBinding(Name = "DAServer_DataSyncSoap", Namespace = "http://pos-services.example/")]
  [SoapDocumentService(Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
  public class DataSyncClient : SoapHttpClientProtocol
  {
    /// <summary>
    /// The value is read again on each request, so changing it between calls affects the next call.
    /// Null leaves the header off. The default matches the version that the service requires in the
    /// tests.
    /// </summary>
    public string ClientVersion = "1.0.0";

    public DataSyncClient(string url) { Url = url; }

    /// <summary>
    /// Because every call, including the ones made through Call, ends up creating its request here,
    /// each of them carries these headers.
    /// </summary>
    protected override WebRequest GetWebRequest(Uri uri)
    {
      var request = base.GetWebRequest(uri);
      // With the header left off, the service reports the version as "(empty)", as
      // EveryCall_ChecksTheClientVersion asserts.
      if (ClientVersion != null) request.Headers["ClientVersion"] = ClientVersion;
      // The user and machine names are fixed, and the service writes them into its log line, which
      // StationData_FromINFO1000_AndItsLogLines matches.
      request.Headers["ClientUserName"] = "tester";
      request.Headers["ClientMachine"] = "test-machine";
      return request;
    }

    /// <summary>Calls a method declared below by its name.</summary>
    internal object Call(string method, params object[] args) { return Invoke(method, args)[0]; }

    /// <summary>
    /// Call looks up the method by the name it is given, so tests that call by a built-up name,
    /// such as City_GetIdByCode, work only for methods declared on this class.
    /// </summary>
    [SoapDocumentMethod]     public DataTable IB_Stations_GetList() { return (DataTable)Call("IB_Stations_GetList"); }
    [SoapDocumentMethod]     public DataTable IB_Stations_GetList_ActiveOnly() { return (DataTable)Call("IB_Stations_GetList_ActiveOnly"); }
    [SoapDocumentMethod]     public DataTable IB_Stations_GetDetails(int ST_ID) { return (DataTable)Call("IB_Stations_GetDetails", ST_ID); }
    [SoapDocumentMethod]     public DataTable IB_Station_GetUsers(int ST_ID) { return (DataTable)Call("IB_Station_GetUsers", ST_ID); }
    [SoapDocumentMethod]     public DataTable IB_User_GetDetails(int UID) { return (DataTable)Call("IB_User_GetDetails", UID); }
    [SoapDocumentMethod]     public DataTable StoreType_GetList() { return (DataTable)Call("StoreType_GetList"); }
    /// <summary>
    /// For a code that matches nothing the service returns Guid.Empty, as
    /// ReferenceLists_AreOrderedByDescription_AndIdsFoundByCode checks.
    /// </summary>
    [SoapDocumentMethod]     public Guid StoreType_GetIdByCode(string code) { return (Guid)Call("StoreType_GetIdByCode", code); }
    [SoapDocumentMethod]     public DataTable StoreGroup_GetList() { return (DataTable)Call("StoreGroup_GetList"); }
    [SoapDocumentMethod]     public Guid StoreGroup_GetIdByCode(string code) { return (Guid)Call("StoreGroup_GetIdByCode", code); }
    [SoapDocumentMethod]     public DataTable Doy_GetList() { return (DataTable)Call("Doy_GetList"); }
    [SoapDocumentMethod]     public Guid Doy_GetIdByCode(string code) { return (Guid)Call("Doy_GetIdByCode", code); }
    [SoapDocumentMethod]     public DataTable City_GetList() { return (DataTable)Call("City_GetList"); }
    [SoapDocumentMethod]     public Guid City_GetIdByCode(string code) { return (Guid)Call("City_GetIdByCode", code); }
    [SoapDocumentMethod]     public DataTable County_GetList() { return (DataTable)Call("County_GetList"); }
    [SoapDocumentMethod]     public DataTable Terminal_GetList_ByStationId(int stationId) { return (DataTable)Call("Terminal_GetList_ByStationId", stationId); }
    [SoapDocumentMethod]     public DataTable Terminal_GetDetails(Guid terminalId) { return (DataTable)Call("Terminal_GetDetails", terminalId); }
    [SoapDocumentMethod]     public DataTable User_GetByTerminalIdAndTopupUsername(Guid terminalId, string topupUsername) { return (DataTable)Call("User_GetByTerminalIdAndTopupUsername", terminalId, topupUsername); }
    [SoapDocumentMethod]     public DataTable GetStores() { return (DataTable)Call("GetStores"); }
    [SoapDocumentMethod]     public DataTable GetStores_Statistics() { return (DataTable)Call("GetStores_Statistics"); }
    [SoapDocumentMethod]     public DataTable GetTerminals_Statistics() { return (DataTable)Call("GetTerminals_Statistics"); }
    [SoapDocumentMethod]     public DataTable GetUsers_Statistics() { return (DataTable)Call("GetUsers_Statistics"); }
    [SoapDocumentMethod]     public DataTable SaveStoreTerminalUser(DataSet dataSet) { return (DataTable)Call("SaveStoreTerminalUser", dataSet); }
  }
}
