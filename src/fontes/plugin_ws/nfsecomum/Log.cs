/*
 * Appends one timestamped line per call to plugin_ws.log in the application base directory,
 * opening and closing the file each time.
 */
using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        public static void WriteLine(string texto)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_ws.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
        }
    }
}
