using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MelvoRio
{
    /// <summary>
    /// The program's log (App.Logs): keeps the newest entries for the Logs window and appends
    /// every entry to C:\EC\logs\work.txt.
    /// </summary>
    public class LogsWorker
    {
        private const string logsFolder = "C:\\EC\\logs";
        private const int maxEntries = 1000;
        private List<String> workLogsOutput = new List<String>();

        public List<String> WorkLogsOutput
        {
            get { return workLogsOutput; }
        }

        /// <summary>
        /// Each entry carries its own line break, because LogsModel joins entries without
        /// separators. Never throws: a failed file write leaves the entry in memory only.
        /// </summary>
        public void add(string level, string module, string message)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + module + ": " + message + Environment.NewLine;
            lock (workLogsOutput)
            {
                workLogsOutput.Add(entry);
                if (workLogsOutput.Count > maxEntries)
                {
                    workLogsOutput.RemoveAt(0);
                }
                try
                {
                    // App logs before MainWindow creates C:\EC, so the folder may be missing.
                    Directory.CreateDirectory(logsFolder);
                    File.AppendAllText(Path.Combine(logsFolder, "work.txt"), entry);
                }
                catch (Exception)
                {
                }
            }
        }

        public void clear()
        {
            lock (workLogsOutput)
            {
                workLogsOutput.Clear();
            }
        }

        public void openLogsFolder()
        {
            try
            {
                Directory.CreateDirectory(logsFolder);
                Process.Start("explorer.exe", logsFolder);
            }
            catch (Exception ex)
            {
                add("ERROR", "Logs", "Open logs folder error: " + ex);
            }
        }
    }
}
