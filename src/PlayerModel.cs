/*
 * Embeds an ffplay preview of one of four configured input streams inside the main WPF window,
 * with a second ffplay below it showing an audio level bar drawn by ffmpeg. start builds both
 * cmd.exe command lines and launches them. It then uses 100 ms timers to find each new window,
 * reparent it into the main window and place it by DPI scale; movePlayer repositions both windows
 * when the view scrolls. Once the preview window is placed, a 500 ms check restarts the player
 * when either process disappears or the bar's stderr stops changing. stop halts every timer and
 * kills both process trees, and restart chains stop and start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Management;
using System.Text.RegularExpressions;
using System.IO;

namespace MelvoRio
{
    /// <summary>
    /// Settings model for the preview player. Process handles, timers and recent output are
    /// NonSerialized, so only configuration and a few UI flags persist, and a deserialized instance
    /// has no player running; its status, output and counters are made anew.
    /// </summary>
    [Serializable]
    public class PlayerModel : INotifyPropertyChanged
    {       
        private String name = null;
        private String ffmpeg = null;
        private String ffplay = null;
        /// <summary>
        /// Labels, inputs and interfaces come in fixed sets of four, one per stream slot. start
        /// reads only the inputs, picked by a stream index from 0 to 3.
        /// </summary>
        private String labelStream1;
        private String labelStream2;
        private String labelStream3;
        private String labelStream4;
        private String inputStream1;
        private String inputStream2;
        private String inputStream3;
        private String inputStream4;
        private String streamInterface1;
        private String streamInterface2;
        private String streamInterface3;
        private String streamInterface4;

        private String additionalBlockStatus = "Collapsed";

        [NonSerialized]
        private ProcessStatus status = new ProcessStatus();
       
        /// <summary>
        /// Handle of the embedded preview window. It stays zero until the window search in start
        /// finds the window, and movePlayer does nothing while it is zero.
        /// </summary>
        private IntPtr playerHWnd;
        private Boolean enable = false;
        /// <summary>
        /// Starts true, so a fresh player launches its preview with -an.
        /// </summary>
        private Boolean mutePlayer = true;
        public String mutePlayerImage = "/LantaNix Transcoder;component/Resources/speaker.png";
        /// <summary>
        /// Index of the stream being played. start sets it, stop resets it to -1, and restart falls
        /// back to it when passed -1.
        /// </summary>
        private int streamIndex;
        
        [NonSerialized]
        private Process playerProcess;
        [NonSerialized]
        private Process playerIndicatorProcess;
        [NonSerialized]
        private DispatcherTimer checkStartedProcessTimer;
        [NonSerialized]
        private DispatcherTimer errorTimer;       
        [NonSerialized]
        private DispatcherTimer setWindowPlayerTimer;
        [NonSerialized]
        private DispatcherTimer setWindowPlayerIndicatorTimer;
        [NonSerialized]
        private List<string> cmdOutput = new List<string>();
        [NonSerialized]
        private List<int> errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Stores the paths and the four-slot settings as given, without the trimming that the
        /// Ffmpeg and Ffplay setters apply, and raises no change notifications.
        /// </summary>
        public PlayerModel(String ffmpeg, String ffplay,
            String labelStream1, String labelStream2, String labelStream3, String labelStream4,
            String inputStream1, String inputStream2, String inputStream3, String inputStream4,
            String streamInterface1, String streamInterface2, String streamInterface3, String streamInterface4)
        {           
            this.ffmpeg = ffmpeg;
            this.ffplay = ffplay;

            this.labelStream1 = labelStream1;
            this.labelStream2 = labelStream2;
            this.labelStream3 = labelStream3;
            this.labelStream4 = labelStream4;

            this.inputStream1 = inputStream1;
            this.inputStream2 = inputStream2;
            this.inputStream3 = inputStream3;
            this.inputStream4 = inputStream4;

            this.streamInterface1 = streamInterface1;
            this.streamInterface2 = streamInterface2;
            this.streamInterface3 = streamInterface3;
            this.streamInterface4 = streamInterface4;
        }

        /// <summary>
        /// Leaves every path and slot null, so start shows the ffmpeg prompt and returns until the
        /// paths are set.
        /// </summary>
        public PlayerModel()
        {
        }

        /// <summary>
        /// Deserialization skips field initializers, so without this the NonSerialized status,
        /// output list and counters would be null. start, stop and checkProcess all dereference
        /// them.
        /// </summary>
        [OnDeserialized]
        private void onDeserialized(StreamingContext context)
        {
            status = new ProcessStatus();
            cmdOutput = new List<string>();
            errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
        }

        public String Name 
        {
            get { return name; }
            set
            {
                // A null value throws here, because Trim runs before the assignment; the Ffmpeg
                // and Ffplay setters behave the same way.
                value = value.Trim();
                name = value;
                OnPropertyChanged("Name");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String AdditionalBlockStatus
        {
            get { return additionalBlockStatus; }
            set
            {
                additionalBlockStatus = value;
                OnPropertyChanged("AdditionalBlockStatus");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String Ffmpeg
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

        public String Ffplay
        {
            get { return ffplay; }
            set
            {
                value = value.Trim();
                ffplay = value;
                OnPropertyChanged("Ffplay");
                App.activeSaveSettingsMenuButton();
            }
        }

        /// <summary>
        /// Unlike the configuration setters, Enable, Status, MutePlayer, MutePlayerImage and
        /// StreamIndex do not call App.activeSaveSettingsMenuButton. start, stop and checkProcess
        /// write the enable field directly, so those changes raise no Enable notification.
        /// </summary>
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

        /// <summary>
        /// Holds the cmd.exe process that runs the preview; stop kills its whole tree through this
        /// reference.
        /// </summary>
        public Process PlayerProcess
        {
            get { return playerProcess; }
            set { playerProcess = value; }
        }

        /// <summary>
        /// Holds the cmd.exe process of the level-bar pipe until the indicator timer in start swaps
        /// in its ffplay child.
        /// </summary>
        public Process PlayerIndicatorProcess
        {
            get { return playerIndicatorProcess; }
            set { playerIndicatorProcess = value; }
        }

        public String LabelStream1
        {
            get { return labelStream1; }
            set
            {
                labelStream1 = value;
                OnPropertyChanged("LabelStream1");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String LabelStream2
        {
            get { return labelStream2; }
            set
            {
                labelStream2 = value;
                OnPropertyChanged("LabelStream2");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String LabelStream3
        {
            get { return labelStream3; }
            set
            {
                labelStream3 = value;
                OnPropertyChanged("LabelStream3");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String LabelStream4
        {
            get { return labelStream4; }
            set
            {
                labelStream4 = value;
                OnPropertyChanged("LabelStream4");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String InputStream1
        {
            get { return inputStream1; }
            set
            {
                inputStream1 = value;
                OnPropertyChanged("InputStream1");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String InputStream2
        {
            get { return inputStream2; }
            set
            {
                inputStream2 = value;
                OnPropertyChanged("InputStream2");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String InputStream3
        {
            get { return inputStream3; }
            set
            {
                inputStream3 = value;
                OnPropertyChanged("InputStream3");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String InputStream4
        {
            get { return inputStream4; }
            set
            {
                inputStream4 = value;
                OnPropertyChanged("InputStream4");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String StreamInterface1
        {
            get { return streamInterface1; }
            set
            {
                streamInterface1 = value;
                OnPropertyChanged("StreamInterface1");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String StreamInterface2
        {
            get { return streamInterface2; }
            set
            {
                streamInterface2 = value;
                OnPropertyChanged("StreamInterface2");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String StreamInterface3
        {
            get { return streamInterface3; }
            set
            {
                streamInterface3 = value;
                OnPropertyChanged("StreamInterface3");
                App.activeSaveSettingsMenuButton();
            }
        }

        public String StreamInterface4
        {
            get { return streamInterface4; }
            set
            {
                streamInterface4 = value;
                OnPropertyChanged("StreamInterface4");
                App.activeSaveSettingsMenuButton();
            }
        }

        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public Boolean MutePlayer
        {
            get { return mutePlayer; }
            set
            {                
                mutePlayer = value;
                OnPropertyChanged("MutePlayer");
            }
        }

        public String MutePlayerImage
        {
            get { return mutePlayerImage; }
            set { 
                mutePlayerImage = value;
                OnPropertyChanged("MutePlayerImage");
            }
        }

        public int StreamIndex
        {
            get { return streamIndex; }
            set
            {
                streamIndex = value;
                OnPropertyChanged("StreamIndex");
            }
        }

        /// <summary>
        /// Flips the field directly, so no MutePlayer notification is raised; only the icon change
        /// goes through a notifying property. A running preview keeps its audio state until the
        /// next start, because -an is chosen only when start builds the arguments.
        /// </summary>
        public void toggleVolume()
        {
            mutePlayer = !mutePlayer;
            if (mutePlayer)
            {
                MutePlayerImage = "/LantaNix Transcoder;component/Resources/speaker.png";
            } else
            {
                MutePlayerImage = "/LantaNix Transcoder;component/Resources/red_speaker.png";
            }
        }

        /// <summary>
        /// Win32 calls for embedding the ffplay windows. FindWindow locates the preview by its
        /// title, SetParent makes a window a child of the main window, and MoveWindow then places
        /// it in the parent's client coordinates.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("User32.dll")]
        private static extern int FindWindow(String ClassName, String WindowName);

        /// <summary>
        /// Returns the WinForms primary-screen width as a percentage of the WPF one, truncated to
        /// an int. For example, 1920 against 1536 gives 125, which callers divide by 100 to get a
        /// scale of 1.25.
        /// </summary>
        public static int GetWindowsScaling() 
        {
            int generalWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            double visualWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            return (int)(100 * generalWidth / visualWidth);
        }

        /// <summary>
        /// Quotes a value for a command-line argument parser. Backslashes before a quote are
        /// doubled and the quote is escaped, and a trailing backslash run is doubled so it cannot
        /// escape the closing quote; for example, C:\dir\ becomes "C:\dir\\" and a"b becomes
        /// "a\"b".
        /// </summary>
        private static String QuoteArgument(String value)
        {
            String escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Puts a caret before each cmd.exe special character so cmd passes it on literally; for
        /// example, a&amp;b becomes a^&amp;b.
        /// </summary>
        private static String EscapeForCmd(String value)
        {
            return Regex.Replace(value, @"[()%!^""<>&|]", "^$0");
        }

        /// <summary>
        /// Moves both embedded windows. The vertical offset is subtracted from the base rows 380
        /// and 560 before scaling. At scale 1.25 and offset 100, the preview goes to x 96, y 350 at
        /// 400 by 225, and the bar goes to y 575 with a height of 31.
        /// </summary>
        public void movePlayer(double verticalOffset)
        {
            if (playerHWnd.ToString() == "0" || playerIndicatorProcess.MainWindowHandle.ToString() == "0")
            {
                return;
            }
                                  
            float scale = (float)(GetWindowsScaling() / 100.0);

            try
            {                            
                int x = Convert.ToInt32(77 * scale);
                int y = Convert.ToInt32((380 - Convert.ToInt32(verticalOffset)) * scale);
                int width = Convert.ToInt32(320.0 * scale);
                int height = Convert.ToInt32(180.0 * scale);
                MoveWindow(playerHWnd, x, y, width, height, true);
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Player", "Move player error: " + e);
            }

            // Each move has its own try, so a failure placing the preview is logged and does not
            // stop the bar from moving.
            try
            {
                int x = Convert.ToInt32(77 * scale);
                int y = Convert.ToInt32((560 - Convert.ToInt32(verticalOffset)) * scale);
                int width = Convert.ToInt32(320.0 * scale);
                int height = Convert.ToInt32(25.0 * scale);                
                MoveWindow(playerIndicatorProcess.MainWindowHandle, x, y, width, height, true);
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Player", "Move player indicator error: " + e);
            }
        }

        /// <summary>
        /// Launches the preview and the level bar for the given stream index and returns before
        /// either window is placed. Placement, the started status and the error checks all arrive
        /// later through timer ticks.
        /// </summary>
        public void start(int streamIndex, Boolean showStatus = true)
        {                   
            status.changeStatus("stopped");
            OnPropertyChanged("Status");

            // A start does nothing while the flag is on or either process is still held, so a
            // running player has to be stopped first; restart does this through stop(false).
            if (this.enable || playerProcess != null || playerIndicatorProcess != null)
            {                              
                return;
            }            
               
            // Both tool paths are required. A missing one shows a message from the application
            // resources and leaves nothing launched.
            if (this.ffmpeg == "" || this.ffmpeg == null)
            {
                MessageBox.Show((String)Application.Current.TryFindResource("provideFfmpegPath"));
                return;
            } 

            if (this.ffplay == "" || this.ffplay == null)
            {
                MessageBox.Show((String)Application.Current.TryFindResource("provideFfplayPath"));
                return;
            }
      
            // The preview size is 320 by 180 multiplied by the scale, so at 125 percent it becomes
            // 400 by 225.
            float scale = (float)(GetWindowsScaling() / 100.0);            
            int playerWidth = Convert.ToInt32(320.0 * scale);
            int playerHeight = Convert.ToInt32(180.0 * scale);            
            int mainWindowX = Convert.ToInt32(Application.Current.MainWindow.Left);
            int mainWindowY = Convert.ToInt32(Application.Current.MainWindow.Top);

            String streamInput = null;

            // Indexes 0 to 2 pick the first three inputs, and any other value, including -1, picks
            // the fourth.
            if (streamIndex == 0)
            {
                streamInput = this.inputStream1;
            }
            else if (streamIndex == 1)
            {
                streamInput = this.inputStream2;
            }
            else if (streamIndex == 2)
            {
                streamInput = this.inputStream3;
            }
            else 
            {
                streamInput = this.inputStream4;
            }

            // Only null ends the start here, with the status at stopped and the flag still off; an
            // empty string goes on to launch.
            if (streamInput == null)
            {
                return;
            }
  
            // showStatus false skips only this starting status. The started status is still set
            // once the window is found.
            if (showStatus)
            {
                status.changeStatus("starting");
                OnPropertyChanged("Status");
            }

            // The flag is raised before launching, so a second start during the window search
            // returns at the guard.
            enable = true;            
            this.streamIndex = streamIndex;

            // Quoting comes first and caret-escaping second, so the quotes that were added stay
            // literal for cmd; for example, a"b becomes ^"a\^"b^".
            String quotedInput = EscapeForCmd(QuoteArgument(streamInput));
            String playerArguments = "-noborder -x " + playerWidth + " -y " + playerHeight + " -window_title LantaNix_Player " + quotedInput;
            // When muted, the preview drops its own audio with -an. The level bar is silent in
            // both states.
            if (this.mutePlayer)
            {
                playerArguments = "-noborder -an -x " + playerWidth + " -y " + playerHeight + " -window_title LantaNix_Player " + quotedInput;
            } 
    
            // A missing ffplay path skips all launching; it is logged and the player stopped.
            if (File.Exists(this.ffplay))
            {
                Process process = new Process();
                // The -left and -top screen position holds only until the window timer reparents
                // the window and moves it relative to the main window.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + EscapeForCmd(this.ffplay) + " -left " + (mainWindowX + 67) + " -top " + (mainWindowY + 358) + " " + playerArguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                process.StartInfo = startInfo;

                // The bar's -top is the main window's top plus 513, multiplied by the scale; a top
                // of 100 at 1.25 gives 766.
                int barHeight = Convert.ToInt32(10.0 * scale);
                int positionBarX = Convert.ToInt32(67.0 * scale);
                int positionBarY = Convert.ToInt32((mainWindowY + 513) * scale);

                Process processBar = new Process();                
                // A single cmd pipe. ffmpeg draws a showvolume graph of the input's audio at the
                // preview's width and barHeight, drops the audio, and writes low-rate H.264 in NUT
                // format to stdout. A silent, borderless ffplay 25 pixels high reads that from
                // stdin. The pipe sign is left unescaped so cmd treats it as a pipe.
                playerArguments = EscapeForCmd(this.ffmpeg) + " -y -i " + quotedInput + " -filter_complex \"[0:a] showvolume=f=0.85:t=1:b=2:w=" + playerWidth + ":h=" + barHeight + ":v=1:ds=log:m=r:dm=1:dmc=red\" -an -c:v libx264 -pix_fmt yuv420p -b:v 200k -r 30 -g 60 -bf 2 -f nut - | " + EscapeForCmd(ffplay) + " -x " + playerWidth + " -y " + 25 + " -left " + positionBarX + " -top " + positionBarY + " -noborder -an -i -";
                ProcessStartInfo startInfoBar = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + playerArguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Keeps only the last 3 non-empty ffmpeg stderr lines. checkProcess compares the
                // final two to detect a frozen stream. The lines are handed to the dispatcher, so
                // the list is only touched on the UI thread, where checkProcess reads it.
                processBar.ErrorDataReceived += new DataReceivedEventHandler((object s, DataReceivedEventArgs ee) =>
                {
                    if (!String.IsNullOrEmpty(ee.Data))
                    {                        
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            cmdOutput.Add(ee.Data);

                            if (cmdOutput.Count > 3)
                            {
                                cmdOutput.RemoveAt(0); 
                            }                                               
                            OnPropertyChanged("CmdOutput");
                        }));
                    }
                });
                processBar.StartInfo = startInfoBar;

                try
                {
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Stored before the window search so stop can kill the process even if its
                    // window never appears.
                    this.playerProcess = process;

                    // Polls every 100 ms for the title set by -window_title. If no such window
                    // appears, polling goes on until stop and the status never reaches started.
                    setWindowPlayerTimer = new DispatcherTimer();
                    setWindowPlayerTimer.Tick += new EventHandler((object sender, EventArgs e) =>
                    {
                        IntPtr windowHandle = (IntPtr)FindWindow(null, "LantaNix_Player");

                        // When the window is found, polling stops and the window is reparented and
                        // placed at the current App.VerticalOffset. Error checks start only after
                        // this point.
                        if (windowHandle.ToString() != "0")
                        {                            
                            setWindowPlayerTimer.Stop();
                            this.playerHWnd = windowHandle;
                                                                                         
                            int x = Convert.ToInt32(77 * scale);
                            int y = Convert.ToInt32((380 - Convert.ToInt32(App.VerticalOffset)) * scale);
                            
                            SetParent(windowHandle, new WindowInteropHelper(Application.Current.MainWindow).Handle);
                            MoveWindow(windowHandle, x, y, playerWidth, playerHeight, true);

                            status.changeStatus("started");
                            OnPropertyChanged("Status");

                            createErrorCheckerTimer();
                        }
                    });
                    setWindowPlayerTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    setWindowPlayerTimer.IsEnabled = true;
                }
                catch (Exception e)
                {
                    App.Logs.add("ERROR", "Player", "Start player error: " + e);
                    this.stop();
                }

                try
                {
                    processBar.Start();
                    processBar.BeginOutputReadLine();
                    processBar.BeginErrorReadLine();

                    this.playerIndicatorProcess = processBar;

                    setWindowPlayerIndicatorTimer = new DispatcherTimer();
                    setWindowPlayerIndicatorTimer.Tick += new EventHandler((object sender, EventArgs e) =>
                    {
                        // The bar's cmd.exe has no window of its own, so each tick lists its
                        // children through WMI by parent ID. Each child's main window is
                        // reparented and moved.
                        using (ManagementObjectSearcher managementObjSearcher = new ManagementObjectSearcher
                        ("Select * From Win32_Process Where ParentProcessID=" + playerIndicatorProcess.Id.ToString()))
                        using (ManagementObjectCollection managementObjCollec = managementObjSearcher.Get())
                        {
                            if (managementObjCollec != null)
                            {
                                Process process = new Process();
                                foreach (ManagementObject managementObj in managementObjCollec)
                                {
                                    try
                                    {
                                        int x = Convert.ToInt32(77 * scale);
                                        int y = Convert.ToInt32((560 - Convert.ToInt32(App.VerticalOffset)) * scale);
                                        int height = Convert.ToInt32(25.0 * scale);

                                        process = System.Diagnostics.Process.GetProcessById(Convert.ToInt32(managementObj["ProcessID"]));
                                    
                                        SetParent(process.MainWindowHandle, new WindowInteropHelper(Application.Current.MainWindow).Handle);
                                        MoveWindow(process.MainWindowHandle, x, y, playerWidth, height, true);

                                        // Once a child named ffplay has a window, the reference is
                                        // swapped to it and polling ends, so checkProcess,
                                        // movePlayer and stop then act on that ffplay process. Any
                                        // other child is disposed and looked up again on the next
                                        // tick.
                                        if (process.MainWindowHandle.ToString() != "0" && process.ProcessName.IndexOf("ffplay") != -1)
                                        {
                                            this.playerIndicatorProcess = process;
                                            setWindowPlayerIndicatorTimer.Stop();                                        
                                        }
                                        else
                                        {
                                            process.Dispose();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        App.Logs.add("ERROR", "Player", "Move player indicator error: " + ex);
                                    }
                                }
                            }
                        }
                    });
                    setWindowPlayerIndicatorTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    setWindowPlayerIndicatorTimer.IsEnabled = true;
                }
                catch (Exception e)
                {
                    App.Logs.add("ERROR", "Player", "Start player indicator error: " + e);
                    this.stop();
                }
            }
            else
            {
                App.Logs.add("ERROR", "Player", "Ffplay not found: " + this.ffplay);
                this.stop();
            }
        }

        /// <summary>
        /// Timers are stopped first so no tick can reparent, restart or replace a process while it
        /// is being killed. The whole body shares one try, so an exception is logged and the later
        /// steps are left undone.
        /// </summary>
        public void stop(Boolean showStatus = true)
        {
            App.Logs.add("INFO", "Player", "Player stop");
            try
            {
                this.enable = false;

                if (this.setWindowPlayerTimer != null)
                {
                    this.setWindowPlayerTimer.Stop();
                    this.setWindowPlayerTimer = null;
                }
                if (this.errorTimer != null)
                {
                    this.errorTimer.Stop();
                    this.errorTimer = null;
                }
                if (this.checkStartedProcessTimer != null)
                {
                    this.checkStartedProcessTimer.Stop();
                    this.checkStartedProcessTimer = null;
                }
                if (this.setWindowPlayerIndicatorTimer != null)
                {
                    this.setWindowPlayerIndicatorTimer.Stop();
                    this.setWindowPlayerIndicatorTimer = null;
                }

                if (this.playerProcess != null)
                {
                    // The whole tree is killed because ffplay runs as a child of cmd.exe. The
                    // Process object is then disposed and cleared so start's guard lets a new
                    // start through.
                    KillProcessAndChildrens(this.playerProcess.Id);
                    this.playerProcess.Dispose();
                    this.playerProcess = null;
                }

                if (this.playerIndicatorProcess != null)
                {
                    KillProcessAndChildrens(this.playerIndicatorProcess.Id);
                    this.playerIndicatorProcess.Dispose();
                    this.playerIndicatorProcess = null;
                }

                if (showStatus)
                {
                    status.changeStatus("stopped");
                    OnPropertyChanged("Status");
                }

                // -1 marks that no stream is playing, and restart checks for it.
                this.streamIndex = -1;
            }
            catch (Exception e) 
            {
                App.Logs.add("ERROR", "Player", "Stop player error: " + e);
            }
        }

        /// <summary>
        /// Kills the given process, then recurses into each child found by parent ID, so a tree of
        /// any depth is taken down from the top. Only ArgumentException, which GetProcessById
        /// throws for an ID that is no longer running, is caught. It also ends the walk for that
        /// branch, so children of an exited parent are left alone; other exceptions reach stop's
        /// catch.
        /// </summary>
        private void KillProcessAndChildrens(int pid)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher
                    ("Select * From Win32_Process Where ParentProcessID=" + pid.ToString()))
                using (ManagementObjectCollection moc = searcher.Get())
                using (Process proc = Process.GetProcessById(pid))
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                    }

                    if (moc != null)
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));
                        }
                    }
                }
            }
            catch (System.ArgumentException e)
            {
                App.Logs.add("ERROR", "Player", "Kill process and childrens error: " + e);
            }
        }

        /// <summary>
        /// Passing -1 reuses the current stream, so restart(-1) while stream 2 plays calls
        /// start(2). When nothing is playing, -1 reaches start unchanged and picks the fourth
        /// input. stop(false) keeps the status from showing stopped before it shows restart.
        /// </summary>
        public void restart(int streamIndex)
        {
            App.Logs.add("INFO", "Player", "Player restart");

            if (streamIndex == -1 && this.streamIndex != -1)
            {
                streamIndex = this.streamIndex;
            }

            this.stop(false);

            status.changeStatus("restart");
            OnPropertyChanged("Status");

            this.start(streamIndex);
        }

        /// <summary>
        /// Stored in errorTimer so stop can end it; each start that finds the preview window
        /// creates a new one.
        /// </summary>
        public void createErrorCheckerTimer()
        {           
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler((object s, EventArgs e) =>
            {
                this.checkProcess(-1);
            });
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            dispatcherTimer.IsEnabled = true;

            App.Logs.add("INFO", "Player", "Running a cyclic check for player errors");

            this.errorTimer = dispatcherTimer;
        }

        /// <summary>
        /// Runs every 500 ms. Process.GetProcessById throws once a PID has exited, and the throw is
        /// what triggers a restart. The timer passes -1, which restart then replaces with the
        /// current stream when one is playing.
        /// </summary>
        public void checkProcess(int streamIndex)
        {
            // Logs on every tick, which adds two entries per second while the player runs.
            App.Logs.add("INFO", "Player", "Checking player for errors");

            try
            {
                // A null playerProcess also throws here and so also leads to a restart.
                Process.GetProcessById(this.playerProcess.Id);
            }              
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Player", "Check player exist error: " + e);
                this.restart(streamIndex);
            }

            try
            {
                Process.GetProcessById(this.playerIndicatorProcess.Id);
                this.enable = true;
            }
            catch (Exception e)
            {
                App.Logs.add("ERROR", "Player", "Check player indicator exist error: " + e);
                this.restart(streamIndex);
            }

            // At least two output lines are needed for a comparison; until then only the process
            // probes run.
            if (cmdOutput.Count < 2) 
            {
                return;
            }
           
            // Whitespace runs collapse to one space, so lines that differ only in padding compare
            // equal; for example, "frame=  12" matches "frame= 12". If no new stderr line arrives,
            // the last two entries stay the same and every tick counts another hit.
            String lastString = Regex.Replace(cmdOutput[cmdOutput.Count - 1], @"\s+", " ");
            String preLastString = Regex.Replace(cmdOutput[cmdOutput.Count - 2], @"\s+", " ");
            
            // Player freezes; a changed line ends the run of freeze hits.
            if (lastString == preLastString)
            {
                App.Logs.add("ERROR", "Player", "Player freezes error, " + this.Name);
                errorCounters[0]++;
            }
            else
            {
                errorCounters[0] = 0;
            }

            // With checks every 500 ms, ten freeze hits in a row take about 5 seconds before a
            // restart. All counters are reset at once.
            for (int counterIndex = 0; counterIndex < errorCounters.Count; counterIndex++)
            {
                if (errorCounters[counterIndex] >= 10)
                {
                    errorCounters = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
                    this.restart(streamIndex);
                    return;
                }
            }                      
        }
    }
}
