using System;
using System.Web;
using log4net;

namespace Ixvelia
{
  /// <summary>
  /// A named log4net logger.
  /// </summary>
  public class Logger
  {
    private readonly ILog log;

    public Logger(string name)
    {
      log = LogManager.GetLogger(name);
    }

    public void Debug(string message)
    {
      log.Debug(message);
    }

    public void Info(string message)
    {
      log.Info(message);
    }

    public void Warn(string message)
    {
      log.Warn(message);
    }

    /// <summary>
    /// Logs the message with the path of the request that it belongs to.
    /// </summary>
    public void Info(HttpContext context, string message)
    {
      log.Info(WithRequestPath(context, message));
    }

    public void Warn(HttpContext context, string message)
    {
      log.Warn(WithRequestPath(context, message));
    }

    public void Error(string message, Exception exception)
    {
      log.Error(message, exception);
    }

    private static string WithRequestPath(HttpContext context, string message)
    {
      return context == null ? message : context.Request.Path + " " + message;
    }
  }
}
