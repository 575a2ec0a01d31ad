/*
 * Mirrors the application log for data binding. The constructor starts a one-second
 * DispatcherTimer that takes App.Logs.WorkLogsOutput as this model's list and raises
 * PropertyChanged for WorkLogsOutput. Each read of that property joins the newest entries into one
 * string. clear and openLogsFolder pass straight through to App.Logs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace MelvoRio
{
    public class LogsModel : INotifyPropertyChanged
    {
        private List<String> workLogsOutput = new List<String>();      
            
        public LogsModel()
        {            
            this.getRealTimeLogs();
        }

        public String WorkLogsOutput
        {
            get { return this.parseWorkLogs(this.workLogsOutput); }            
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {           
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Joins only the last 100 entries with nothing between them, so any line breaks must
        /// already be in the entries. For example, 250 entries start at index 150, 40 entries start
        /// at 0, and an empty list gives an empty string.
        /// </summary>
        public String parseWorkLogs(List<String> logs)
        {
            String allString = "";
            int counter = 0;

            if (logs.Count > 100)
            {
                counter = logs.Count - 100;
            }

            for (int logIndex = counter; logIndex < logs.Count; logIndex++)
            {
                allString += logs[logIndex];
            }

            return allString;
        }

        public void getRealTimeLogs()
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            // Ticks run on the dispatcher of the thread that built the model, so the swap and the
            // notification stay on that thread. Bound views refresh at most once a second.
            dispatcherTimer.Tick += new EventHandler((object s, EventArgs ee) =>
            {
                this.workLogsOutput = App.Logs.WorkLogsOutput;
                this.OnPropertyChanged("WorkLogsOutput");
            });
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            dispatcherTimer.IsEnabled = true;
        }       

        public void clear()
        {
            App.Logs.clear();
        }

        public void openLogsFolder()
        {
            App.Logs.openLogsFolder();
        }      
    }
}
