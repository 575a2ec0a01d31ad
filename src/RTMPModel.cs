/*
 * Runs a local nginx server as a child process and keeps it alive. The constructor starts it at
 * once. After a one-second delay, start begins a five-second check that restarts the server when
 * its process can no longer be found by ID. stop sends nginx its stop signal through a second
 * nginx.exe run, then kills the launched process and its descendants found through WMI. restart
 * runs stop, sets the restart status and calls start. Both the delay timer and the check timer are
 * held in fields so stop can cancel them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Management;

namespace MelvoRio
{
    [Serializable]
    public class RTMPModel : INotifyPropertyChanged
    {
        [NonSerialized]
        private ProcessStatus status = new ProcessStatus();
        [NonSerialized]
        private DispatcherTimer errorTimer;
        [NonSerialized]
        private DispatcherTimer startProcessDelayTimer;
        [NonSerialized]
        private Process process;
        private Boolean enable = false;

        /// <summary>
        /// Every construction launches nginx immediately; a failed launch only logs and sets the
        /// status to stopped.
        /// </summary>
        public RTMPModel()
        {            
            this.start();            
        }

        public Boolean Enable
        {
            get { return enable; }
            set
            {
                enable = value;
                OnPropertyChanged("Enable");
            }
        }

        public ProcessStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        public Process Process
        {
            get { return process; }
            set { process = value; }
        }

        public void start(Boolean showStatus = true)
        {
            status.changeStatus("starting");
            OnPropertyChanged("Status");
            try
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "C:\\nginx\\nginx.exe",
                    // nginx takes its current directory as prefix, for conf\nginx.conf and its
                    // pid file.
                    WorkingDirectory = "C:\\nginx",
                    Arguments = "",
                    UseShellExecute = false,                  
                    CreateNoWindow = true,
                };
                process.StartInfo = startInfo;
                process.Start();

                App.Logs.add("INFO", "RTMP", "Start RTMP module");

                // The previous Process object is disposed, not killed, before the new one replaces
                // it.
                if (this.process != null) this.process.Dispose();
                this.process = process;
                this.enable = true;

                // Waits 1 second before error checking starts and before the status reads
                // "started", giving nginx time to come up. stop cancels the wait.
                startProcessDelayTimer = new DispatcherTimer();
                startProcessDelayTimer.Tick += new EventHandler((object s, EventArgs ee) =>
                {
                    // Stopped first so this one-shot delay cannot fire again and add a second
                    // check timer.
                    startProcessDelayTimer.Stop();
                    createErrorCheckerTimer();                    
                    status.changeStatus("started");
                    OnPropertyChanged("Status");
                });
                startProcessDelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
                startProcessDelayTimer.IsEnabled = true;
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "RTMP", "RTMP module starting error: " + e);
                status.changeStatus("stopped");
                OnPropertyChanged("Status");
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        
        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public void stop(Boolean showStatus = true)
        {
            App.Logs.add("INFO", "RTMP", "Stop RTMP module");

            // The status is set to stopped whatever showStatus is, so during a restart it shows
            // stopped briefly before restart.
            status.changeStatus("stopped");
            OnPropertyChanged("Status");
           
            // Timers are stopped before any killing, so a pending delay or check cannot start
            // another nginx in the middle of a stop.
            if (this.errorTimer != null)
            {
                this.errorTimer.Stop();
                this.errorTimer = null;
            }
            if (this.startProcessDelayTimer != null)
            {
                this.startProcessDelayTimer.Stop();
                this.startProcessDelayTimer = null;
            }

            try
            {
                // The stop request is a separate nginx.exe run with -s stop in the same working
                // directory. It is started but not awaited, and the using block disposes only the
                // Process object.
                using (Process process = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "C:\\nginx\\nginx.exe",
                        WorkingDirectory = "C:\\nginx",
                        Arguments = " -s stop",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                }

                this.enable = false;

                // GetProcessById throws if the launched process has already exited, and a null
                // process throws as well. Either way the kill is skipped and the exception is
                // logged.
                Process.GetProcessById(this.process.Id);
                KillProcessAndChildrens(this.process.Id);                                 
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "RTMP", "RTMP module stopping error: " + e);
            }
        }

        /// <summary>
        /// Kills the process first and then recurses into each child found by parent ID. Only
        /// ArgumentException, which GetProcessById throws for an ID no longer running, is caught;
        /// it also skips the children of a process that has already exited.
        /// </summary>
        private void KillProcessAndChildrens(int pid)
        {
            try
            {
                using (ManagementObjectSearcher processSearcher = new ManagementObjectSearcher
                    ("Select * From Win32_Process Where ParentProcessID=" + pid.ToString()))
                using (ManagementObjectCollection processCollection = processSearcher.Get())
                using (Process process = Process.GetProcessById(pid))
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }

                    if (processCollection != null)
                    {
                        foreach (ManagementObject managementObj in processCollection)
                        {
                            KillProcessAndChildrens(Convert.ToInt32(managementObj["ProcessID"]));
                        }
                    }
                }
            }
            catch (System.ArgumentException e)
            {
                App.Logs.add("ERROR", "RTMP", "Kill rtmp and childrens error: " + e);
            }
        }

        public void restart()
        {
            App.Logs.add("INFO", "RTMP", "Restart RTMP module");

            this.stop(false);

            status.changeStatus("restart");
            OnPropertyChanged("Status");

            this.start();
        }

        public void createErrorCheckerTimer()
        {            
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler((object s, EventArgs e) =>
            {
                this.checkProcess();
            });
            // Checks every 5 seconds, ten times less often than the player's check, and one
            // missing process is enough for a restart.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 5000);
            dispatcherTimer.IsEnabled = true;

            App.Logs.add("INFO", "RTMP", "Running a cyclic check for rtmp errors");

            this.errorTimer = dispatcherTimer;
        }

        /// <summary>
        /// Any exception from the lookup restarts the server at once; unlike the player's freeze
        /// check, there is no hit counter.
        /// </summary>
        public void checkProcess()
        {
            try
            {
                App.Logs.add("INFO", "RTMP", "Checking rtmp for errors");
                Process.GetProcessById(this.process.Id);
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "RTMP", "Check rtmp process error: " + e);
                this.restart();
            }
        }
    }
}
