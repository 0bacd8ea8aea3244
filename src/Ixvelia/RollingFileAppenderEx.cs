/*
 * Opens the rolling log file, but on a LogException logs it internally, restores the earlier file
 * name and append mode, and does not rethrow.
 */
using log4net.Core;
using log4net.Util;
using System;
using System.IO;

namespace Ixvelia
{
    public class RollingFileAppenderEx : log4net.Appender.RollingFileAppender
    {
        protected override void OpenFile(String fileName, Boolean append)
        {
            // Saved before the base call so the catch block can put them back.
            Boolean initAppendToFile = base.AppendToFile;
            String initFile = base.File;

            try
            {
                base.OpenFile(fileName, append);
            }
            catch (LogException ex)
            {
                LogLog.Error(this.GetType(), "OpenFile, base.OpenFile (fileName, append) threw an exception", ex);
                base.File = initFile;
                base.AppendToFile = initAppendToFile;
                // Re-runs the base's initialisation against the restored settings.
                base.ExistingInit();
            }
        }
    }
}
