/*
 * Launches and watches one ffmpeg process using either a primary or a backup pair of executable
 * and config, and exposes its settings, status and recent stderr lines as bindable properties.
 * start reads the config text, decrypts it when marked, launches ffmpeg and, after a delay,
 * confirms the pid, records it in a JSON db file and calls createCheckerTimer. The checker timers
 * call checkProcess and checkFreezes every 500 ms on the dispatcher. Both read the shared stderr
 * buffer and errorCounters, and call restart or stop once a limit is reached. stop cancels timers,
 * removes the pid from the db file and kills the process tree.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace MelvoRio
{
    /// <summary>
    /// Settings fields are serialized; the runtime fields marked NonSerialized are rebuilt in
    /// onDeserialized.
    /// </summary>
    [Serializable]
    public class ProcessModel : INotifyPropertyChanged
    {
        private string name;
        /// <summary>
        /// ffmpeg and config form the pair used when workingProcessIndex is 1; backupFfmpeg and
        /// backupConfig are used for any other index.
        /// </summary>
        private string ffmpeg;
        private string config;
        private string backupFfmpeg;
        private string backupConfig;
        private bool isAutostart;
        private bool isRestart;
        private int processStartDelay;
        /// <summary>
        /// errorCheckStartDelay, processExistCheckStartDelay and processFreezesCheckDelay are read
        /// as milliseconds, because each is passed as the millisecond part of a TimeSpan.
        /// </summary>
        private int errorCheckStartDelay;
        private int processExistCheckStartDelay;
        private int processFreezesCheckDelay;
        private int minFPS;
        private bool сheckMinFps;
        private bool сheckFreezes;
        /// <summary>
        /// Limits compared with errorCounters: processErrorLimit for output-pattern counts,
        /// processFreezesLimit for the freeze and missing-output counts, and processMinFPSLimit for
        /// the low-fps count.
        /// </summary>
        private int processErrorLimit;
        private int processFreezesLimit;
        private int processMinFPSLimit;
        /// <summary>
        /// Counts error restarts since the last switch between pairs; restart flips the pair when
        /// it reaches restartsCountLimit.
        /// </summary>
        private int restartsCount;
        private int restartsCountLimit;
        private bool useBackupProccess;
        /// <summary>
        /// Visibility strings for UI blocks; "Collapsed" in additionalBlockStatus also limits
        /// CmdOutput to three lines.
        /// </summary>
        private string additionalBlockStatus = "Collapsed";
        private string additionalSettingsBlockStatus = "Collapsed";
        /// <summary>
        /// Set at the top of start and cleared by stop; together with process != null it makes
        /// start return early while a run is in progress.
        /// </summary>
        private bool enable;
        private int workingProcessIndex = 1;

        [NonSerialized]
        private ProcessStatus status = new ProcessStatus();
        [NonSerialized]
        private Process process;
        [NonSerialized]
        private DispatcherTimer errorTimer;
        [NonSerialized]
        private DispatcherTimer checkStartedProcessTimer;
        [NonSerialized]
        private DispatcherTimer checkFreezesTimer;
        [NonSerialized]
        private DispatcherTimer delayCreateErrorTimer;
        [NonSerialized]
        private DispatcherTimer delayCreateFreezesTimer;
        /// <summary>
        /// Rolling buffer of at most 15 non-empty stderr lines, oldest first, appended only on the
        /// dispatcher thread.
        /// </summary>
        [NonSerialized]
        private List<string> cmdOutput = new List<string>();
        /// <summary>
        /// The second-to-last output line as seen by the last checkProcess that reached its end
        /// without restarting; checkFreezes compares against it.
        /// </summary>
        [NonSerialized]
        private string prevCmdOutput = "";
        /// <summary>
        /// Index 0 counts freezes, 1 low-fps readings, 2 checks with under two output lines, and 3
        /// to 7 hits of the five outputErrorPatterns.
        /// </summary>
        [NonSerialized]
        private List<int> errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Pattern i is counted in errorCounters[i + 3].
        /// </summary>
        [NonSerialized]
        private string[] outputErrorPatterns = { "Non-monotonous DTS", "real-time buffer too full", "PES packet size mismatch", "Past duration", "av_interleaved_write_frame" };

        /// <summary>
        /// Copies every setting; when isAutostart is true the process is launched during
        /// construction.
        /// </summary>
        public ProcessModel(string name, string ffmpeg, string config, bool isAutostart, bool isRestart, int processStartDelay, int errorCheckStartDelay, int processExistCheckStartDelay, int minFPS, bool сheckMinFps, bool сheckFreezes, int processErrorLimit, int processFreezesLimit, int processMinFPSLimit, int processFreezesCheckDelay, string backupFfmpeg, string backupConfig, int restartsCountLimit, bool useBackupProccess)
        {
            this.name = name;
            this.ffmpeg = ffmpeg;
            this.config = config;
            this.isAutostart = isAutostart;
            this.isRestart = isRestart;
            this.processStartDelay = processStartDelay;
            this.errorCheckStartDelay = errorCheckStartDelay;
            this.processExistCheckStartDelay = processExistCheckStartDelay;
            this.minFPS = minFPS;
            this.сheckMinFps = сheckMinFps;
            this.сheckFreezes = сheckFreezes;
            this.processErrorLimit = processErrorLimit;
            this.processFreezesLimit = processFreezesLimit;
            this.processMinFPSLimit = processMinFPSLimit;
            this.processFreezesCheckDelay = processFreezesCheckDelay;
            this.backupFfmpeg = backupFfmpeg;
            this.backupConfig = backupConfig;
            this.restartsCountLimit = restartsCountLimit;
            this.useBackupProccess = useBackupProccess;
            if (isAutostart)
            {
                start();
            }
        }

        /// <summary>
        /// Field initializers don't run when a serialized object is rebuilt, so the NonSerialized
        /// runtime fields are recreated here before use.
        /// </summary>
        [OnDeserialized]
        private void onDeserialized(StreamingContext context)
        {
            status = new ProcessStatus();
            cmdOutput = new List<string>();
            prevCmdOutput = "";
            errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };
            outputErrorPatterns = new string[] { "Non-monotonous DTS", "real-time buffer too full", "PES packet size mismatch", "Past duration", "av_interleaved_write_frame" };
        }

        /// <summary>
        /// Name and the two block-status setters only raise PropertyChanged; Name trims its value
        /// first.
        /// </summary>
        public string Name { get { return name; } set { value = value.Trim(); name = value; OnPropertyChanged("Name"); } }
        public string AdditionalBlockStatus { get { return additionalBlockStatus; } set { additionalBlockStatus = value; OnPropertyChanged("AdditionalBlockStatus"); } }
        public string AdditionalSettingsBlockStatus { get { return additionalSettingsBlockStatus; } set { additionalSettingsBlockStatus = value; OnPropertyChanged("AdditionalSettingsBlockStatus"); } }
        /// <summary>
        /// Each settings setter stores the value, raises PropertyChanged and calls
        /// App.activeSaveSettingsMenuButton; the path setters trim their value first.
        /// </summary>
        public int RestartsCountLimit { get { return restartsCountLimit; } set { restartsCountLimit = value; OnPropertyChanged("RestartsCountLimit"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessErrorLimit { get { return processErrorLimit; } set { processErrorLimit = value; OnPropertyChanged("ProcessErrorLimit"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessFreezesLimit { get { return processFreezesLimit; } set { processFreezesLimit = value; OnPropertyChanged("ProcessFreezesLimit"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessMinFPSLimit { get { return processMinFPSLimit; } set { processMinFPSLimit = value; OnPropertyChanged("ProcessMinFPSLimit"); App.activeSaveSettingsMenuButton(); } }
        public string Ffmpeg { get { return ffmpeg; } set { value = value.Trim(); ffmpeg = value; OnPropertyChanged("Ffmpeg"); App.activeSaveSettingsMenuButton(); } }
        public string Config { get { return config; } set { value = value.Trim(); config = value; OnPropertyChanged("Config"); App.activeSaveSettingsMenuButton(); } }
        public string BackupFfmpeg { get { return backupFfmpeg; } set { value = value.Trim(); backupFfmpeg = value; OnPropertyChanged("BackupFfmpeg"); App.activeSaveSettingsMenuButton(); } }
        public string BackupConfig { get { return backupConfig; } set { value = value.Trim(); backupConfig = value; OnPropertyChanged("BackupConfig"); App.activeSaveSettingsMenuButton(); } }
        public bool IsAutostart { get { return isAutostart; } set { isAutostart = value; OnPropertyChanged("IsAutostart"); App.activeSaveSettingsMenuButton(); } }
        public bool IsRestart { get { return isRestart; } set { isRestart = value; OnPropertyChanged("IsRestart"); App.activeSaveSettingsMenuButton(); } }
        public bool CheckMinFps { get { return сheckMinFps; } set { сheckMinFps = value; OnPropertyChanged("CheckMinFps"); App.activeSaveSettingsMenuButton(); } }
        public bool СheckFreezes { get { return сheckFreezes; } set { сheckFreezes = value; OnPropertyChanged("СheckFreezes"); App.activeSaveSettingsMenuButton(); } }
        public bool UseBackupProccess { get { return useBackupProccess; } set { useBackupProccess = value; OnPropertyChanged("UseBackupProccess"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessStartDelay { get { return processStartDelay; } set { processStartDelay = value; OnPropertyChanged("ProcessStartDelay"); App.activeSaveSettingsMenuButton(); } }
        public int ErrorCheckStartDelay { get { return errorCheckStartDelay; } set { errorCheckStartDelay = value; OnPropertyChanged("ErrorCheckStartDelay"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessFreezesCheckDelay { get { return processFreezesCheckDelay; } set { processFreezesCheckDelay = value; OnPropertyChanged("ProcessFreezesCheckDelay"); App.activeSaveSettingsMenuButton(); } }
        public int ProcessExistCheckStartDelay { get { return processExistCheckStartDelay; } set { processExistCheckStartDelay = value; OnPropertyChanged("ProcessExistCheckStartDelay"); App.activeSaveSettingsMenuButton(); } }
        public int MinFPS { get { return minFPS; } set { minFPS = value; OnPropertyChanged("MinFPS"); App.activeSaveSettingsMenuButton(); } }
        public bool Enable { get { return enable; } set { enable = value; OnPropertyChanged("Enable"); } }
        public ProcessStatus Status { get { return status; } set { status = value; OnPropertyChanged("Status"); } }
        public string CmdOutput
        {
            get
            {
                string cmdString = "";
                int index = 0;
                cmdOutput.ForEach(delegate (string cmdItem) {
                    if ((AdditionalBlockStatus == "Collapsed" && index < 3) || AdditionalBlockStatus != "Collapsed")
                    {
                        cmdString += cmdItem + "\n";
                        index++;

                    }
                });
                // With an empty buffer the text comes from the application resource
                // processDefaultCmdOutput.
                return cmdOutput.Count > 0 ? cmdString : (string)Application.Current.TryFindResource("processDefaultCmdOutput");
            }
        }

        /// <summary>
        /// restart sets this through the property so the UI sees a switch to the backup pair.
        /// </summary>
        public int WorkingProcessIndex { get { return workingProcessIndex; } set { workingProcessIndex = value; OnPropertyChanged("WorkingProcessIndex"); } }
        public Process Process { get { return process; } set { process = value; } }

        /// <summary>
        /// Builds a Rijndael decryptor whose 16-byte key is derived from the passphrase in value;
        /// the parameter named key holds the ciphertext bytes, wrapped in a read-mode CryptoStream.
        /// </summary>
        private static CryptoStream InternalDecrypt(byte[] key, string value)
        {
            ICryptoTransform res = Rijndael.Create().CreateDecryptor(new PasswordDeriveBytes(value, null).GetBytes(0x10), new byte[0x10]);
            return new CryptoStream(new MemoryStream(key), res, CryptoStreamMode.Read);
        }

        [DebuggerNonUserCode]
        public static string decrypt(string str, string keyCrypt)
        {
            string result;
            try
            {
                CryptoStream input = InternalDecrypt(Convert.FromBase64String(str), keyCrypt);
                StreamReader reader = new StreamReader(input);
                result = reader.ReadToEnd();
                input.Close();
                input.Dispose();
                reader.Close();
                reader.Dispose();
            }
            catch (CryptographicException err)
            {
                App.Logs.add("ERROR", "Process", "Decrypt config error: " + err);
                return null;
            }
            return result;
        }

        private string readConfigFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// showStatus false skips only the "starting" status; the launch itself is the same.
        /// </summary>
        public void start(bool showStatus = true)
        {
            if (enable || process!=null)
                return;

            if (showStatus)
            {
                status.changeStatus("starting");
                OnPropertyChanged("Status");
            }
            enable = true;
            string configRootPath = "C:\\EC\\config.txt";
            // workingProcessIndex 1 picks the primary executable and config, any other value the
            // backup pair.
            string currentFfmpegPath = (workingProcessIndex == 1 ? ffmpeg : backupFfmpeg);
            string configPath = workingProcessIndex == 1 ? config : backupConfig;
         
            // The literal "Default config" selects the fixed root config file; any other value is
            // a file path, and configPath then holds that file's text rather than a path.
            if (configPath != "Default config")
            {
                configPath = readConfigFile(configPath);
                // Text containing "ffc" is treated as encrypted and replaced by its decrypted form
                // before being used as arguments.
                if (configPath.IndexOf("ffc") != -1)
                {
                    try
                    {
                        configPath = decrypt(configPath, "CONFIG_KEY_PLACEHOLDER");
                    }
                    catch (Exception e)
                    {
                        // Stopped, not restarted: a restart would read the same config and fail
                        // again, over and over.
                        App.Logs.add("ERROR", "Process", "Can`t decrypt config: " + e + ", " +Name);                      
                        stop();
                        return;
                    }
                }
            }
            else
            {
                configPath = readConfigFile(configRootPath);
            }
            
            // Without the executable nothing is launched; the error is logged and stop resets
            // enable.
            if (File.Exists(currentFfmpegPath))
            {
                Process cmdProcess = new Process();
                // ffmpeg is run itself with the config text as its arguments, so no shell reads
                // that text. The text is trimmed, as a line break at its end would be kept in the
                // last argument.
                ProcessStartInfo cmdStartInfo = new ProcessStartInfo()
                {

                    FileName = currentFfmpegPath,
                    Arguments = configPath?.Trim(),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Each stderr line is handed to the dispatcher, so the output list is only used on
                // the UI thread, where the check timers and CmdOutput read it.
                cmdProcess.ErrorDataReceived += new DataReceivedEventHandler((s, ee) =>
                   {
                       // Empty lines and the null that marks the end of the stream are skipped.
                       if (!string.IsNullOrEmpty(ee.Data))
                       {
                           Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                           {
                               cmdOutput.Add(ee.Data);
                               // The 16th line pushes out the oldest, keeping the buffer at 15.
                               if (cmdOutput.Count > 15)
                               {
                                   cmdOutput.RemoveAt(0);
                               }
                               OnPropertyChanged("CmdOutput");
                           }));
                       }
                   });
                cmdProcess.StartInfo = cmdStartInfo;
               
                try
                {
                    //start process
                    cmdProcess.Start();
                    App.Logs.add("INFO", "Process", "Starting process, " + Name);
                    // Stdout is read asynchronously though no handler is attached; stderr lines
                    // feed the buffer. Both reads need the process already started.
                    cmdProcess.BeginOutputReadLine();
                    cmdProcess.BeginErrorReadLine();
                    // process is set only after a successful launch; the guard in start and the
                    // cleanup in stop depend on it.
                    process = cmdProcess;
                    //create timer on check exist process delay      
                    checkStartedProcessTimer = new DispatcherTimer();
                    // One-shot check: the timer stops itself first so the body runs once, after
                    // processExistCheckStartDelay ms. If the pid is gone, GetProcessById throws
                    // and the catch restarts or stops.
                    checkStartedProcessTimer.Tick += new EventHandler((ss, ev) =>
                    {
                        checkStartedProcessTimer.Stop();
                        try
                        {
                            //delay check exist process
                            Process.GetProcessById(process.Id);
                            //create times (error timer and process freezes timer)
                            createCheckerTimer();
                            //add process pid in db
                            JObject dbObject = JObject.Parse(System.IO.File.ReadAllText("C:\\EC\\db.json"));
                            // The whole db file is read, the pid appended to oldPids and the file
                            // rewritten; stop removes the same pid later.
                            JArray oldPids = (JArray)dbObject["oldPids"];
                            oldPids.Add(process.Id);
                            System.IO.File.WriteAllText("C:\\EC\\db.json", dbObject.ToString(Newtonsoft.Json.Formatting.None));
                            //success start status
                            status.changeStatus("started");
                            OnPropertyChanged("Status");
                            App.Logs.add("INFO", "Process", "Process started, " + Name);
                        }
                        catch (Exception err)
                        {
                            App.Logs.add("ERROR", "Process", "Process exist after start error: " + err + ", " + Name);
                            //restart or stop
                            if (isRestart)
                            {
                                restart();
                            }
                            else
                            {
                                stop();
                            }
                        }
                    });
                    // For example 3000 gives a check three seconds after launch.
                    checkStartedProcessTimer.Interval = new TimeSpan(0, 0, 0, 0, processExistCheckStartDelay);                  
                    checkStartedProcessTimer.IsEnabled = true;

                }
                catch (Exception err)
                {
                    // Reached when launching or reading the output streams fails; isRestart
                    // chooses restart over stop.
                    App.Logs.add("ERROR", "Process", "processDelay timer error: " + err + ", " + Name);
                    //restart or stop
                    if (isRestart)
                    {
                        restart();
                    }
                    else
                    {
                        stop();
                    }
                }
            }
            else
            {
                App.Logs.add("ERROR", "Process", "Ffmpeg not found: " + currentFfmpegPath + ", " + Name);
                stop();
            }
        }


        /// <summary>
        /// Clears runtime state, cancels timers, drops the pid from the db file and kills the
        /// process tree. restart passes showStatus false, which skips both the log line and the
        /// "stopped" status so it can set "restart" itself.
        /// </summary>
        public void stop(bool showStatus = true)
        {
            if (showStatus)
            {
                App.Logs.add("INFO", "Process", "Process stop, " + Name);
            }
            enable = false;
            cmdOutput.Clear();
            // A fresh counter list, so the next run starts every limit from zero.
            errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };
            OnPropertyChanged("CmdOutput");
            // All five timers are stopped and nulled, so a pending one-shot delay can't create
            // checker timers after stop.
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
            if (checkFreezesTimer != null)
            {
                checkFreezesTimer.Stop();
                checkFreezesTimer = null;
            }
            if (delayCreateErrorTimer != null)
            {
                delayCreateErrorTimer.Stop();
                delayCreateErrorTimer = null;
            }
            if (delayCreateFreezesTimer != null)
            {
                delayCreateFreezesTimer.Stop();
                delayCreateFreezesTimer = null;
            }


            // Only the first matching pid entry is removed; any failure in the db update is
            // ignored so the kill below still runs.
            if (process != null)
            {
                //remove process pid in db
             
                try {
                    JObject dbObject = JObject.Parse(System.IO.File.ReadAllText("C:\\EC\\db.json"));
                    JArray oldPids = (JArray)dbObject["oldPids"];
                    for (int i = 0; i < oldPids.Count(); i++)
                    {
                        if ((int)oldPids[i] == process.Id)
                        {
                            oldPids[i].Remove();
                            break;
                        }
                    }
                    System.IO.File.WriteAllText("C:\\EC\\db.json", dbObject.ToString(Newtonsoft.Json.Formatting.None));
                }
                catch (Exception)
                {
                }
                
                // Kill, dispose, then null, so a later start passes its guard.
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
        /// Kills the process with pid, then every process whose ParentProcessID is pid, recursing
        /// so grandchildren follow.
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
                    // The parent is killed only if it hasn't exited; the children are then taken
                    // from the WMI query result.
                    if (!proc.HasExited) proc.Kill();

                    if (processCollection != null)
                    {
                        foreach (ManagementObject mo in processCollection)
                        {
                            KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"])); //kill child processes(also kills childrens of childrens etc.)
                        }
                    }
                }
            }
            catch (ArgumentException err)
            {
                App.Logs.add("ERROR", "Process", "Kill process and childrens error: " + err + ", " + Name);
            }
        }

        /// <summary>
        /// Error restarts with useBackupProccess count toward a switch. With restartsCountLimit 3,
        /// the third such restart flips the index from 1 to 2 (or 2 to 1) and resets the count. A
        /// call with errorRestart false resets the count instead.
        /// </summary>
        public void restart(bool errorRestart=true)
        {
            App.Logs.add("INFO", "Process", "Process restart, " + Name);
            //get current index process (if current - 1 then check restart limit and switch on backup process)
            if (errorRestart && useBackupProccess)
            {
                restartsCount++;
                if (restartsCount >= restartsCountLimit)
                {
                    WorkingProcessIndex = workingProcessIndex == 1 ? 2 : 1;
                    restartsCount = 0;
                    App.Logs.add("INFO", "Process", "Switch process " + Name + " to index "+ workingProcessIndex);
                }
            }
            else
            {
                restartsCount = 0;
            }
            // stop(false) clears enable and process, so the start below passes its guard, and the
            // status shows "restart" until start sets "starting".
            stop(false);
            status.changeStatus("restart");
            OnPropertyChanged("Status");
            start();
        }
        /// <summary>
        /// The error check is always scheduled after errorCheckStartDelay ms; the freeze check only
        /// when сheckFreezes is set, after ProcessFreezesCheckDelay ms. Each delay timer stops
        /// itself and creates a repeating 500 ms checker.
        /// </summary>
        public void createCheckerTimer()
        {
            // The delay timers are kept, so that stop can cancel them before they fire.
            delayCreateErrorTimer = new DispatcherTimer();
            delayCreateErrorTimer.Tick += new EventHandler((ss, ev) =>
            {
                delayCreateErrorTimer.Stop();
                try
                {
                    App.Logs.add("INFO", "Process", "Running a cyclic check for process errors, " + Name);
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Tick += new EventHandler((s, e) => { checkProcess(); });
                    timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                    timer.IsEnabled = true;
                    errorTimer = timer;
                }
                catch (Exception e)
                {
                    App.Logs.add("ERROR", "Process", "Setup error check timer error: " + e + ", " + Name);
                    //restart or stop
                    if (isRestart)
                    {
                        restart();
                    }
                }

            });
            delayCreateErrorTimer.Interval = new TimeSpan(0, 0, 0, 0, errorCheckStartDelay);
            delayCreateErrorTimer.IsEnabled = true;
            if (сheckFreezes)
            {
                delayCreateFreezesTimer = new DispatcherTimer();
                delayCreateFreezesTimer.Tick += new EventHandler((ss, ev) =>
                {
                    delayCreateFreezesTimer.Stop();
                    try
                    {
                        App.Logs.add("INFO", "Process", "Running a cyclic check for process freezes, " + Name);
                        DispatcherTimer timer = new DispatcherTimer();
                        timer.Tick += new EventHandler((s, e) => { checkFreezes(); });
                        timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                        timer.IsEnabled = true;
                        checkFreezesTimer = timer;
                    }
                    catch (Exception e)
                    {
                        App.Logs.add("ERROR", "Process", "Setup check freezes timer error: " + e + ", " + Name);
                        //restart or stop
                        if (isRestart)
                        {
                            restart();
                        }
                        else
                        {
                            stop();
                        }
                    }

                });
                delayCreateFreezesTimer.Interval = new TimeSpan(0, 0, 0, 0, ProcessFreezesCheckDelay);
                delayCreateFreezesTimer.IsEnabled = true;
            }
        }
        /// <summary>
        /// Each tick counts a freeze when the last two lines match, or the previous line matches
        /// prevCmdOutput, and resets the count on a change. With processFreezesLimit 4 and no new
        /// lines, four ticks (two seconds) trigger a restart or stop.
        /// </summary>
        public void checkFreezes()
        {
            try
            {
                App.Logs.add("INFO", "Process", "Checking process for freezes, " + Name);
                // Fewer than two lines adds to errorCounters[2], which only stop resets; it is
                // compared with processFreezesLimit below.
                if (cmdOutput.Count < 2)
                {
                    //if cmdoutput.length < 2 then error
                    errorCounters[2]++;
                    return;
                }
                // Runs of whitespace collapse to one space so that changes in padding alone don't
                // count as new output.
                string currentOutput = Regex.Replace(cmdOutput[cmdOutput.Count - 1], @"\s+", " ");
                string prevOutput = Regex.Replace(cmdOutput[cmdOutput.Count - 2], @"\s+", " ");
                if (currentOutput == prevOutput || (prevOutput == prevCmdOutput))
                {
                    errorCounters[0]++;
                }
                else if (currentOutput != prevOutput || (prevOutput != prevCmdOutput))
                {
                    errorCounters[0] = 0;
                }
                // Either the freeze count or the missing-output count reaching processFreezesLimit
                // ends the run.
                if (errorCounters[0] >=this.processFreezesLimit || errorCounters[2] >= processFreezesLimit)
                {
                    App.Logs.add("ERROR", "Process", "Process freezes error, " + Name);
                    if (isRestart)
                    {
                        restart();
                    }
                    else
                    {
                        stop();
                    }
                }
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Process", "Check process freezes error: " + e + ", " + Name);
            }
        }
        /// <summary>
        /// Each tick confirms the process still exists, then checks the latest stderr line for low
        /// fps and error patterns. Counters only grow between stops, so the first counter to reach
        /// its limit triggers restart or stop.
        /// </summary>
        public void checkProcess()
        {
            try
            {
                // Before two lines exist, not even the existence check runs.
                if (cmdOutput.Count < 2)
                {
                    return;
                }
                App.Logs.add("INFO", "Process", "Checking process for errors, "+Name);
                try
                {
                    Process.GetProcessById(process.Id);
                }
                catch (Exception err)
                {
                    App.Logs.add("ERROR", "Process", "Process exist error: " + err + ", " + Name);
                    //restart or stop
                    if (isRestart)
                    {
                        restart();
                    }
                    else
                    {
                        stop();
                    }
                    return;
                }
                string currentOutput = Regex.Replace(cmdOutput[cmdOutput.Count-1], @"\s+", " ");
                string prevOutput= Regex.Replace(cmdOutput[cmdOutput.Count-2], @"\s+", " ");
                try
                {
                    //parse output min fps row if check min fps mode activated and check error code
                    if (CheckMinFps == true)
                    {
                        // Spaces are removed and the text after "fps=" is cut at the first 'q'.
                        // "frame= 100 fps= 25 q=28.0" becomes "25", so with minFPS 30
                        // errorCounters[1] grows.
                        string[] outputStatusItems = currentOutput.Replace(" ", "").Split(new[] { "fps=" }, StringSplitOptions.None);
                        double fps = -1;
                        if (outputStatusItems.Length > 1)
                        {
                            fps = Double.Parse(outputStatusItems[1].Split('q')[0], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // fps stays -1 when the line has no "fps=", and such lines are never
                        // counted.
                        if (fps < minFPS && fps != -1)
                        {
                            App.Logs.add("ERROR", "Process", "Process min fps error, "+Name);
                            errorCounters[1]++;
                        }

                    }
                }
                catch (Exception e)
                {

                    App.Logs.add("ERROR", "Process", "Parse and check min process fps error: " + e + ", " + Name);
                }
                // Only the latest line is matched. A line that stays latest is counted again every
                // tick, so with processErrorLimit 5 it triggers after five ticks.
                for (int i = 0; i < outputErrorPatterns.Length; i++)
                {
                    string pattern = outputErrorPatterns[i];
                    if (currentOutput.IndexOf(pattern) != -1)
                    {
                        App.Logs.add("ERROR", "Process", "Process output error, " + Name);
                        //if pattern finds then error+1
                        errorCounters[i + 3]++;

                    }

                }
                // Index 2, the missing-output count, belongs to checkFreezes and its freeze limit.
                for (int i = 1; i < errorCounters.Count; i++)
                {
                    // Indices above 2 are compared with processErrorLimit and index 1 with
                    // processMinFPSLimit; index 0 belongs to checkFreezes. The first hit returns,
                    // leaving prevCmdOutput unchanged.
                    if (i > 2 && errorCounters[i] >= processErrorLimit || (i == 1 && errorCounters[i] >= processMinFPSLimit))
                    {                        
                        if (isRestart)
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
                // Stores the second-to-last line for checkFreezes' comparison on its later ticks.
                prevCmdOutput = prevOutput;
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Process", "Process check error, " + Name + " : " + e);

            }

        }

        /// <summary>
        /// The field target keeps subscribers, such as bound UI, out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Without an argument the caller's member name is used; the calls in this class pass the
        /// name explicitly.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName]string prop = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }        
    }
}
