using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

/// <summary>
/// Appends a timestamped line to the log file that Web.config names ("LogFile"); never throws.
/// </summary>
public class LogWriter
{
    private static readonly object fileLock = new object();

    public static void WriteLog(string message)
    {
        try
        {
            string file = ConfigurationManager.AppSettings["LogFile"];
            if (file.StartsWith("~"))
            {
                file = HostingEnvironment.MapPath(file);
            }
            lock (fileLock)
            {
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
        catch { }
    }
}
