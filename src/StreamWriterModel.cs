/*
 * Runs one ffmpeg recording job. start builds a command line that copies the input stream into
 * hourly MPEG-TS segments under a dated subfolder, launches the executable and keeps the newest
 * three stderr lines. Ten seconds later a one-shot timer confirms the process and arms two
 * dispatcher timers. A 500 ms checker restarts or stops the writer on a vanished process, frozen
 * output or repeated known error messages. A 10 s timer restarts at the top of each hour and
 * deletes old recordings. stop halts the checker and startup timers and kills the process tree;
 * restart is stop followed by start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;

namespace MelvoRio
{
    /// <summary>
    /// Persisted through the settings store; every runtime field (process, timers, status, output
    /// buffers) is marked non-serialized, so only the configuration fields survive. A deserialized
    /// instance gets its status, output buffer, counters and patterns made anew; the process and
    /// timers stay null until start.
    /// </summary>
    [Serializable]
    public class StreamWriterModel : INotifyPropertyChanged
    {
        private string name;
        private string ffmpeg;
        private string recordFolder;
        private int archiveDeepDays;
        private string inputStream;
        private string streamType;
        private bool isAutostart;
        private bool isRestart;
        /// <summary>
        /// Arms the top-of-hour restart: true means a restart is due the next time a timer tick
        /// sees minute 0. start and the hourly timer set it whenever the minute is not 0, and stop
        /// clears it.
        /// </summary>
        private bool zeroFfmpeg;
        private bool enable;
        /// <summary>
        /// Visibility of the extra settings block, held for the view as the string Collapsed or
        /// Visible.
        /// </summary>
        private string additionalBlockStatus = "Collapsed";

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [NonSerialized]
        private Process process;

        [NonSerialized]
        private DispatcherTimer checkStartedProcessTimer;

        [NonSerialized]
        private DispatcherTimer errorTimer;

        [NonSerialized]
        private DispatcherTimer streamWriterTimer;

        [NonSerialized]
        private ProcessStatus status = new ProcessStatus();
        [NonSerialized]
        private List<string> cmdOutput = new List<string>();
        /// <summary>
        /// Seven counters. Index 0 counts frozen output, and index j+2 counts hits of
        /// outputErrorPatterns[j]. checkProcess replaces the whole list with zeros once any counter
        /// reaches 10.
        /// </summary>
        [NonSerialized]
        private List<int> errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Substrings searched for in the newest stderr line by checkProcess. Their order fixes
        /// which counter each one feeds.
        /// </summary>
        [NonSerialized]
        private string[] outputErrorPatterns = new string[] { "Non-monotonous DTS", "real-time buffer too full", "PES packet size mismatch", "Past duration", "av_interleaved_write_frame" };
        /// <summary>
        /// With isAutostart true, the writer launches straight from the constructor, so building
        /// the list in StreamWriterViewModel already starts recording. The guard in start passes
        /// because enable is false and process is null at this point.
        /// </summary>
        public StreamWriterModel(string ffmpeg, string name, string recordFolder, int archiveDeepDays,  string inputStream, string streamType, bool isAutostart, bool isRestart)
        {
            this.ffmpeg = ffmpeg;
            this.name = name;
            this.recordFolder = recordFolder;
            this.archiveDeepDays = archiveDeepDays;
            this.inputStream = inputStream;
            this.streamType = streamType;
            this.isAutostart = isAutostart;
            this.isRestart = isRestart;
            if (isAutostart)
            {
                start();
            }
        }

        /// <summary>
        /// Leaves every field at its default and starts nothing.
        /// </summary>
        public StreamWriterModel()
        {
        }

        /// <summary>
        /// These values must match the initializers above, because checkProcess indexes
        /// errorCounters by pattern position.
        /// </summary>
        [OnDeserialized]
        private void onDeserialized(StreamingContext context)
        {
            status = new ProcessStatus();
            cmdOutput = new List<string>();
            errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
            outputErrorPatterns = new string[] { "Non-monotonous DTS", "real-time buffer too full", "PES packet size mismatch", "Past duration", "av_interleaved_write_frame" };
        }

        public string Name
        {
            get { return name; }
            set
            {
                // The value must not be null, since Trim would throw. The trimmed text is stored
                // and the save button is activated.
                value = value.Trim();
                name = value;
                OnPropertyChanged("Name");
                App.activeSaveSettingsMenuButton();
            }
        }
        /// <summary>
        /// Not trimmed, but it still activates the save button like the other configuration
        /// setters.
        /// </summary>
        public string AdditionalBlockStatus
        {
            get { return additionalBlockStatus; }
            set
            {
                additionalBlockStatus = value;
                OnPropertyChanged("AdditionalBlockStatus");
                App.activeSaveSettingsMenuButton();
            }
        }
        public string Ffmpeg
        {
            get { return ffmpeg; }
            set
            {
                value = value.Trim();
                ffmpeg = value;
                OnPropertyChanged("Ffmpeg");
                App.activeSaveSettingsMenuButton();
            }
        }
        public string RecordFolder
        {
            get { return recordFolder; }
            set
            {
                value = value.Trim();
                recordFolder = value;
                OnPropertyChanged("RecordFolder");
                App.activeSaveSettingsMenuButton();
            }
        }
        /// <summary>
        /// Any int is accepted here. The hourly timer raises zero or negative values to one day
        /// when it next ticks.
        /// </summary>
        public int ArchiveDeepDays
        {
            get { return archiveDeepDays; }
            set
            {
                archiveDeepDays = value;
                OnPropertyChanged("ArchiveDeepDays");
                App.activeSaveSettingsMenuButton();
            }
        }
        public string InputStream
        {
            get { return inputStream; }
            set
            {
                value = value.Trim();
                inputStream = value;
                OnPropertyChanged("InputStream");
                App.activeSaveSettingsMenuButton();
            }
        }
        public string StreamType
        {
            get { return streamType; }
            set
            {
                value = value.Trim();
                streamType = value;
                OnPropertyChanged("StreamType");
                App.activeSaveSettingsMenuButton();
            }
        }
        public bool IsAutostart
        {
            get { return isAutostart; }
            set
            {
                isAutostart = value;
                OnPropertyChanged("IsAutostart");
                App.activeSaveSettingsMenuButton();
            }
        }
        public bool IsRestart
        {
            get { return isRestart; }
            set
            {
                isRestart = value;
                OnPropertyChanged("IsRestart");
                App.activeSaveSettingsMenuButton();
            }
        }
        /// <summary>
        /// Runtime flag. Unlike the configuration setters, it does not activate the save button.
        /// start and stop write the field directly, so those changes raise no Enable notification.
        /// </summary>
        public bool Enable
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
        public string CmdOutput
        {
            get {
                // Joins the three buffered stderr lines, oldest first. With fewer than three it
                // shows the default text resource, which is null if the resource cannot be found.
                return (cmdOutput.Count > 2) ? cmdOutput[0] + "\n" + cmdOutput[1] + "\n" + cmdOutput[2] : (string)Application.Current.TryFindResource("processDefaultCmdOutput");
            }
        }
        public Process Process
        {
            get { return process; }
            set { process = value; }
        }
        public void start(bool showStatus = true) 
        {
            // Blocks a second launch: a writer that is enabled, or still holds a process, returns
            // without doing anything.
            if (enable || process != null)
                return;
            // A missing ffmpeg path shows a message and returns with enable still false and the
            // status unchanged.
            if (ffmpeg == "" || ffmpeg == null)
            {
                MessageBox.Show((string)Application.Current.TryFindResource("provideFfmpegPath"));
                return;
            }
            //Time mod
            if(DateTime.Now.Minute != 0)
            {
                // Starting at 14:07 arms the hourly restart. Starting at 14:00 leaves it off, so
                // the timer does not restart, within that same minute, the writer it has just
                // launched.
                zeroFfmpeg = true;
            }
            else
            {
                zeroFfmpeg = false;
            }
            //Time mod
            if (showStatus)
            {
                status.changeStatus("starting");
                OnPropertyChanged("Status");
            }
            // Set before the launch succeeds. Every failure path below calls stop, which clears it
            // again.
            enable = true;
            // The input options for the configured stream type; unknown types get none.
            string inputOptions = "";
            if (this.streamType == "HLS")
            {
                inputOptions = "-re ";
            }
            else if (this.streamType == "RTSP over UDP")
            {
                inputOptions = "-rtsp_transport udp ";
            }
            else if (this.streamType == "RTSP over TCP")
            {
                inputOptions = "-rtsp_transport tcp ";
            }

            // Month and day are not zero-padded: year Y, month 3, day 5 gives the subfolder Y-3-5.
            // The path is fixed at launch, so segments keep going into this folder until the next
            // restart rebuilds it.
            string pathDirectory = recordFolder + "\\" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString();
            if (!Directory.Exists(pathDirectory))
            {
                Directory.CreateDirectory(pathDirectory);
            }
            
            // Quotes are stripped so that a quote inside the input does not end the quoted -i
            // argument early. A null input concatenates as an empty quoted argument.
            string safeInputStream = inputStream == null ? null : inputStream.Replace("\"", "");
            // Copies the stream without re-encoding and cuts 3600-second segments. Each segment's
            // name comes from the local time at its cut, so one begun at 14:00 ends in __14-00.ts.
            string arguments = inputOptions + "-i \"" + safeInputStream + "\" -c copy -flags -global_header -f segment  -segment_format mpegts -segment_time 3600 -strftime 1  " + "\"" + pathDirectory + "\\rec_%Y-%m-%d__%H-%M.ts\"";
            // If the executable path does not exist nothing is launched; it is logged and the
            // writer stopped.
            if (File.Exists(ffmpeg))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                Process p = new Process();
                // The encoder writes its progress to stderr; keep only the newest three lines for
                // display and freeze checks. This runs on a thread-pool thread, so each line is
                // handed to the dispatcher, where the timers and stop() use the list too.
                p.ErrorDataReceived += (s, ee) =>
                {
                    // Null data marks the end of the stream, and blank lines are skipped.
                    if (!String.IsNullOrEmpty(ee.Data))
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            cmdOutput.Add(ee.Data);
                            // Keeps at most three entries: adding a fourth line pushes out the
                            // oldest.
                            if (cmdOutput.Count > 3)
                            {
                                cmdOutput.RemoveAt(0);
                            }
                            OnPropertyChanged("CmdOutput");
                        }));
                    }
                };
                p.StartInfo = startInfo;
                try
                {
                    // If Start throws, process is still null, and the catch below stops the
                    // writer.
                    p.Start();
                    App.Logs.add("INFO", "StreamWriter", "Start stream writer");
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Assigned only after the reads begin. stop, checkProcess and the startup
                    // check find the process through this field.
                    process = p;

                    // Ten seconds after launch, confirm the process still exists before starting
                    // the 500 ms error checker and the hourly restart and archive timer, and
                    // reporting "started".
                    checkStartedProcessTimer = new DispatcherTimer();
                    checkStartedProcessTimer.Tick += new EventHandler((ss, ev) =>
                    {
                        // One-shot: the timer stops itself before it checks anything.
                        checkStartedProcessTimer.Stop();
                        try
                        {
                            // Throws ArgumentException when no process has that id, which sends
                            // control to the catch.
                            Process.GetProcessById(process.Id);
                            createErrorCheckerTimer();
                            // One hourly restart and archive timer a writer: across a restart the
                            // first one still runs.
                            if (streamWriterTimer == null || !streamWriterTimer.IsEnabled)
                            {
                                createStreamWriterTimer();
                            }
                            status.changeStatus("started");
                            OnPropertyChanged("Status");
                        }
                        catch (Exception err)
                        {
                            /*сообщение об ошибке*/
                            App.Logs.add("ERROR", "StreamWriter", "Process exist after start error: " + err);
                            /*если флаг рестарт отмечен, то рестартуем*/
                            if (isRestart) {
                                restart();
                            }
                            else
                            {
                                stop();
                            }
                        }
                    });
                    checkStartedProcessTimer.Interval = new TimeSpan(0, 0, 0, 0, 10000);
                    checkStartedProcessTimer.IsEnabled = true;

                }
                catch (Exception err)
                {
                    App.Logs.add("ERROR", "StreamWriter", "StreamWriter process start error: " + err);
                    stop();
                }
            }
            else
            {
                App.Logs.add("ERROR", "StreamWriter", "Ffmpeg not found: " + ffmpeg);
                stop();
            }
        }

        public void stop(bool showStatus = true) 
        {
            App.Logs.add("INFO", "StreamWriter", "Stop stream writer");
            // Also used as the failure path of start, so it runs when nothing was launched; each
            // teardown step checks for null first.
            enable = false;

            /*Time mod*/
            zeroFfmpeg = false;
            /*Time mod*/
            cmdOutput.Clear();
            // The cleared buffer makes CmdOutput fall back to the default text. It also makes
            // checkProcess return early until new lines arrive.
            OnPropertyChanged("CmdOutput");
            // The hourly streamWriterTimer is not stopped here. Its next tick sees enable false
            // and stops itself, unless a restart has re-enabled the writer first.
            if (errorTimer != null)
            {
                errorTimer.Stop();
                errorTimer = null;
            }
            if (checkStartedProcessTimer != null)
            {
                checkStartedProcessTimer.Stop();
                checkStartedProcessTimer = null;
            }
            if (process != null)
            {
                // Kills the whole process tree before disposing, so child processes of ffmpeg end
                // too.
                KillProcessAndChildrens(process.Id);
                process.Dispose();
                process = null;
            }
            if (showStatus)
            {
                status.changeStatus("stopped");
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Recursive. It queries the children of pid through WMI before killing pid, while they
        /// still report it as their parent, then descends into each child. Only ArgumentException
        /// is caught, as when the process has already exited; other errors reach the caller.
        /// </summary>
        private void KillProcessAndChildrens(int pid)
        {
            try
            {
                using (ManagementObjectSearcher processSearcher = new ManagementObjectSearcher
                  ("Select * From Win32_Process Where ParentProcessID=" + pid))
                using (ManagementObjectCollection processCollection = processSearcher.Get())
                using (Process proc = Process.GetProcessById(pid))
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                    }
                    if (processCollection != null)
                    {
                        foreach (ManagementObject mo in processCollection)
                        {
                            KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));
                        }
                    }
                }
            }
            catch (System.ArgumentException exc)
            {
                App.Logs.add("ERROR", "StreamWriter", "Kill process and childrens error: " + exc);
            }
        }

        /// <summary>
        /// Passing false to stop keeps the status from showing stopped. It shows restart, and then
        /// start sets starting; if start returns early, restart remains the status.
        /// </summary>
        public void restart() 
        {
            App.Logs.add("INFO", "StreamWriter", "Restart stream writer");
            stop(false);
            status.changeStatus("restart");
            OnPropertyChanged("Status");
            start();
        }

        //Котроллер времени для ffmpeg
        public void createStreamWriterTimer()
        {
            // Each call creates a new timer and overwrites the reference to the previous one.
            // start calls this only when no enabled timer exists.
            streamWriterTimer = new DispatcherTimer();
            streamWriterTimer.Tick += new EventHandler((ss, ev) =>
            {
                // The restart at minute 0 starts again with zeroFfmpeg false, so later ticks in that
                // minute do not restart again. Any other minute sets it again, so the restart comes
                // at minute 0 of every hour.
                if (DateTime.Now.Minute == 00 && zeroFfmpeg)
                {
                    // в minute добавить нужную минуту в которую будет перезапускаться ffmpeg
                    restart();
                    return;
                }
                else if (DateTime.Now.Minute != 00)
                {
                    zeroFfmpeg = true;
                }

                //Чистильщик архива
                if (this.archiveDeepDays <= 0)
                {
                    // Raised to one day and stored back in the field, without notifying the view
                    // or marking settings as changed.
                    this.archiveDeepDays = 1;
                }
                // A disabled writer stops this timer, but the current tick still runs the archive
                // cleanup once more.
                if (enable == false)
                {

                    streamWriterTimer.Stop();
                }
                // Scans every subfolder for the recordings that start() writes (rec_*.ts), so no
                // other file under the record folder is deleted. A record folder that is empty or
                // missing is logged.
                try
                {
                    DirectoryInfo di = new DirectoryInfo(recordFolder);
                    foreach (FileInfo file in di.GetFiles("rec_*.ts", SearchOption.AllDirectories))
                    {
                        // Age is measured from file creation in UTC. With 7 days, a file created 7
                        // days and 1 minute ago is deleted, while one exactly 7 days old is kept
                        // until a later tick.
                        if (DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(this.archiveDeepDays))
                        {
                            try
                            {
                                File.Delete(file.FullName);
                                App.Logs.add("INFO", "StreamWriter", "Remove old video file: " + file.FullName);
                            }
                            catch (Exception efile)
                            {
                                App.Logs.add("ERROR", "StreamWriter", "Delete video file error: " + efile);
                            }
                        }
                    }
                }
                catch (Exception escan)
                {
                    App.Logs.add("ERROR", "StreamWriter", "Archive cleaner error: " + escan);
                }

            });
            // Ticks every 10 seconds, so the minute-0 check runs several times within that minute.
            streamWriterTimer.Interval = new TimeSpan(0, 0, 0, 0, 10000);
            streamWriterTimer.IsEnabled = true;
        }

        public void createErrorCheckerTimer()
        {
            // Builds a new timer on every call. start calls this once per confirmed launch, and
            // stop stops the timer and nulls errorTimer.
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler((s, e) => {
                checkProcess();
            });
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            dispatcherTimer.IsEnabled = true;
            App.Logs.add("INFO", "StreamWriter", "Running a cyclic check for process errors");
            errorTimer = dispatcherTimer;
        }

        public void checkProcess() 
        {
            string line = null;
            string prevLine = null;

            try
            {
                // A vanished or missing process leads to restart or stop. Both clear the buffer,
                // so the count check below then returns.
                Process.GetProcessById(process.Id);
            }
            catch (Exception err)
            {
                /*сообщение об ошибке*/
                App.Logs.add("ERROR", "StreamWriter", "Process exist error: " + err);
                /*если флаг рестарт отмечен, то рестартуем*/
                if (isRestart)
                {
                    restart();
                }
                else
                {
                    stop();
                }
            }
            // Two lines are needed for a comparison; a fresh or cleared buffer holds fewer.
            if (cmdOutput.Count < 2)
            {
                return;
            }
            else
            {
                // Runs of whitespace collapse to single spaces before comparing. For example,
                // "frame=  10" and "frame= 10" count as the same line.
                line = Regex.Replace(cmdOutput[cmdOutput.Count - 1], @"\s+", " ");
                prevLine = Regex.Replace(cmdOutput[cmdOutput.Count - 2], @"\s+", " ");
            }
            // Identical consecutive lines mean the progress output stopped changing. Each 500 ms
            // tick counts again, so an unchanged buffer reaches 10 in about 5 seconds; a changed
            // line ends the run.
            if (line == prevLine) {
                App.Logs.add("ERROR", "StreamWriter", "Process freezes error");
                errorCounters[0]++;
            }
            else
            {
                errorCounters[0] = 0;
            }

            // Only the newest line is searched, and each pattern found adds one to its own
            // counter.
            for (int j = 0; j < outputErrorPatterns.Length; j++)
            {
                string p = outputErrorPatterns[j];
                if (line.IndexOf(p) != -1)
                {
                    App.Logs.add("ERROR", "StreamWriter", "Process output error");
                    errorCounters[j+2]++;
                }
            }
            // The first counter to reach 10 resets all counters and ends the check with a restart
            // or stop. Pattern counters are reset only all together, so 10 hits spread over any
            // length of time add up.
            for (int i = 0; i < errorCounters.Count; i++)
            {
                if (errorCounters[i] >= 10)
                {
                    errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
                    if(isRestart)
                    {
                        restart();
                        return;
                    }
                    else
                    {
                        stop();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills prop with the caller's name when it is omitted. Every call in
        /// this class passes a name explicitly.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string prop = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
