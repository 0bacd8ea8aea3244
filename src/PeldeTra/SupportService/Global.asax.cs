/*
 * Hooks the web application's lifecycle. At startup it configures log4net from a file named in the
 * settings, initialises the database layer and subscribes a handler that logs each completed query
 * with its duration. On each request it gives a fixed identity to clients whose address is on the
 * configured list. Logging is configured before the first log call, and the handler is attached
 * after the database layer is initialised.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using log4net;
using log4net.Util;
using Ixvelia;

namespace PeldeTra.SupportService
{
  public class Global : HttpApplication
  {
    private static readonly Logger Logger = new Logger("Global");
    private static readonly Logger DbLogger = new Logger("DB");

    protected void Application_Start(object sender, EventArgs e)
    {
      string log4netConfigPath = Server.MapPath(Config.LOG4NET_CONFIG_PATH);

      // A missing logging configuration file stops startup with an exception rather than running
      // without logs.
      if (!File.Exists(log4netConfigPath))
      {
        throw new ApplicationException("Failed to obtain logging configuration info");
      }

      // The output folder is set as a global property before configuring, so it is already in
      // place when the XML configuration is read.
      GlobalContext.Properties["Path"] = Server.MapPath(Config.LOG4NET_OUTPUT_PATH);
      log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netConfigPath));

      Logger.Info("Application Start");

      DB.Init("RETAIL", Config.DB_TIMEOUT_DEFAULT);
      DB.ExecutionCompleted += DB_ExecutionCompleted;

      Logger.Info("Database Initialized");
    }

    private static void DB_ExecutionCompleted(DB.ExecutionCompletedEventArgs e)
    {
      // Builds a line such as "INFO1000.SomeQuery (1,234 msec)"; a null connection name becomes
      // "UNKNOWN".
      var info = (e.ConnectionName ?? "UNKNOWN") + "." + e.QueryName + " (" + e.Duration.TotalMilliseconds.ToString("#,0") + " msec)";

      if (e.Exception == null)
      {
        // Successful queries on the INFO1000 connection log at Info and all others only at Debug;
        // failures log at Error with the exception.
        if (string.Equals(e.ConnectionName, "INFO1000", StringComparison.CurrentCultureIgnoreCase))
        {
          DbLogger.Info(info);
        }
        else
        {
          DbLogger.Debug(info);
        }
      }
      else
      {
        DbLogger.Error(info, e.Exception);
      }
    }

    protected void Application_BeginRequest(object sender, EventArgs e)
    {
    }

    protected void Application_AuthenticateRequest(object sender, EventArgs e)
    {
      // check whether client IP is on white list
      if (IsWhiteListed(Request.UserHostAddress))
      {
        // Listed callers get a principal named WHITE_LIST_IP with no roles; for any other request
        // this code leaves Context.User unchanged.
        Context.User = new GenericPrincipal(new GenericIdentity("WHITE_LIST_IP"), null);
      }
    }

    private static bool IsWhiteListed(string address)
    {
      if (string.IsNullOrEmpty(address)) return false;

      var entries = Regex.Split(Config.WHITE_LIST_IPS, @"[^0-9A-Za-z.:%]+");
      return Array.Exists(entries, entry => string.Equals(entry, address, StringComparison.OrdinalIgnoreCase));
    }

    protected void Application_AuthorizeRequest(object sender, EventArgs e)
    {
    }

    protected void Application_AcquireRequestState(object sender, EventArgs e)
    {
    }

    protected void Application_PostMapRequestHandler(object sender, EventArgs e)
    {
    }

    protected void Application_PostRequestHandlerExecute(object sender, EventArgs e)
    {
    }

    protected void Application_ReleaseRequestState(object sender, EventArgs e)
    {
    }

    protected void Application_PreSendRequestHeaders(object sender, EventArgs e)
    {
    }

    protected void Application_EndRequest(object sender, EventArgs e)
    {
    }

    protected void Application_Error(object sender, EventArgs e)
    {
    }

    protected void Application_End(object sender, EventArgs e)
    {
      Logger.Info("Application End");
    }
  }
}
