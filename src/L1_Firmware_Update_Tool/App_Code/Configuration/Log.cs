using System;
using System.IO;

namespace L1_Firmware_Update_Tool.App_Code.Configuration
{
    /// <summary>
    /// Appends time-stamped lines to a log file beside the program.
    /// </summary>
    static class Log
    {
        private static readonly object writeLock = new object();


        public static void Write(string message)
        {
            lock (writeLock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "FirmwareUpdater.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
