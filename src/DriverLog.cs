/*
 * Appends timestamped lines to a log file under the user's local application data folder. The
 * folder is created on every write, and any I/O failure is swallowed so logging never throws into
 * a driver call.
 */
using System;
using System.Globalization;
using System.IO;
namespace Revizor.Tsd
{
    public static class DriverLog
    {
        internal static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RevizorTSD");

        internal static readonly string FilePath = Path.Combine(DirectoryPath, "driver.log");

        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
                File.AppendAllText(FilePath, line);
            }
            catch { }
        }
    }
}
