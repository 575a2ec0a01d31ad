using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;

namespace MelvoRio
{
    /// <summary>
    /// Builds the configured number of transcoding processes from saved settings. Constructing
    /// them can launch ffmpeg at once because of autostart.
    /// </summary>
    public class ProcessViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so all instances share one list; each constructor replaces it, and no change
        /// notice is raised when it does.
        /// </summary>
        static private ObservableCollection<ProcessModel> _processes;

        public static ObservableCollection<ProcessModel> processes
        {
            get { return _processes; }
            set { _processes = value; }
        }

        private RelayCommand startProcess;
        public RelayCommand StartProcess
        {
            get
            {
                // Created on first read and reused afterwards; the same applies to the other
                // commands.
                return startProcess ??
                  (startProcess = new RelayCommand(obj =>
                  {
                      // A missing CommandParameter gives null here and then a
                      // NullReferenceException; a non-ProcessModel parameter throws
                      // InvalidCastException.
                      ProcessModel process = (ProcessModel)obj;
                      // A manual restart doesn't count toward the switch to the backup process.
                      if (process.Enable)
                      {
                          process.restart(false);
                      }
                      else
                      {
                          process.start();
                      }
                  }));
            }
        }

        private RelayCommand stopProcess;
        public RelayCommand StopProcess
        {
            get
            {
                return stopProcess ??
                  (stopProcess = new RelayCommand(obj =>
                  {
                      ProcessModel process = (ProcessModel)obj;
                      // Stopping a process that isn't enabled does nothing.
                      if (process.Enable)
                      {
                          process.stop();
                      }
                  }));
            }
        }

        private RelayCommand openProcessBlockCommand;
        public RelayCommand OpenProcessBlockCommand
        {
            get
            {
                return openProcessBlockCommand ??
                  (openProcessBlockCommand = new RelayCommand(obj =>
                  {
                      ProcessModel change = (ProcessModel)obj;
                      // Any value other than "Collapsed", including null, becomes "Collapsed".
                      change.AdditionalBlockStatus = change.AdditionalBlockStatus == "Collapsed" ? "Visible" : "Collapsed";
                      // CmdOutput shows 3 lines while collapsed and all of them while visible.
                      change.OnPropertyChanged("CmdOutput");
                  }));
            }
        }

        private RelayCommand openSettingsBlockCommand;
        public RelayCommand OpenSettingsBlockCommand
        {
            get
            {
                return openSettingsBlockCommand ??
                  (openSettingsBlockCommand = new RelayCommand(obj =>
                  {
                      ProcessModel change = (ProcessModel)obj;
                      change.AdditionalSettingsBlockStatus = change.AdditionalSettingsBlockStatus == "Collapsed" ? "Visible" : "Collapsed";
                  }));
            }
        }

        private RelayCommand selectExeCommand;
        public RelayCommand SelectExeCommand
        {
            get
            {
                return selectExeCommand ??
                  (selectExeCommand = new RelayCommand(obj =>
                  {
                      // A cancelled dialog gives null, and the current path stays as it was.
                      string path = selectFile(exeFilter);
                      if (path != null)
                      {
                          ((ProcessModel)obj).Ffmpeg = path;
                      }
                  }));
            }
        }

        private RelayCommand selectBackupExeCommand;
        public RelayCommand SelectBackupExeCommand
        {
            get
            {
                return selectBackupExeCommand ??
                  (selectBackupExeCommand = new RelayCommand(obj =>
                  {
                      string path = selectFile(exeFilter);
                      if (path != null)
                      {
                          ((ProcessModel)obj).BackupFfmpeg = path;
                      }
                  }));
            }
        }

        private RelayCommand selectConfigCommand;
        public RelayCommand SelectConfigCommand
        {
            get
            {
                return selectConfigCommand ??
                  (selectConfigCommand = new RelayCommand(obj =>
                  {
                      string path = selectFile(configFilter);
                      if (path != null)
                      {
                          ((ProcessModel)obj).Config = path;
                      }
                  }));
            }
        }

        private RelayCommand selectBackupConfigCommand;
        public RelayCommand SelectBackupConfigCommand
        {
            get
            {
                return selectBackupConfigCommand ??
                  (selectBackupConfigCommand = new RelayCommand(obj =>
                  {
                      string path = selectFile(configFilter);
                      if (path != null)
                      {
                          ((ProcessModel)obj).BackupConfig = path;
                      }
                  }));
            }
        }

        /// <summary>
        /// Filter strings are "label|pattern" pairs.
        /// </summary>
        private const string exeFilter = "Exe Files (.exe)|*.exe";
        private const string configFilter = "All Files (*.*)|*.*";

        /// <summary>
        /// Returns the picked file, or null when the dialog is cancelled, so the path is kept.
        /// </summary>
        private static string selectFile(string filter)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = filter;
            // FilterIndex is 1-based, so 1 picks the first pair.
            dlg.FilterIndex = 1;
            // ShowDialog returns bool?; false and null are both treated as cancel.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        public ProcessViewModel()
        {
            // A byte, so there are at most 255 processes.
            byte count = Properties.Settings.Default.processCount;
            ObservableCollection<ProcessModel> processes = new ObservableCollection<ProcessModel>();
            ObservableCollection<ProcessModel> savedProcesses = Properties.Settings.Default.processes;
            string defFfmpegPath = @"C:\EC\ffmpeg\ffmpeg.exe";
            for (int i = 0; i < count; i++)
            {
                // Saved entries beyond count are ignored; positions past the saved ones get
                // defaults.
                if (i < savedProcesses.Count)
                {
                    // Copied field by field, so each process gets fresh runtime state and
                    // autostart starts it here.
                    ProcessModel saved = savedProcesses[i];
                    processes.Add(new ProcessModel(saved.Name, saved.Ffmpeg, saved.Config, saved.IsAutostart, saved.IsRestart, saved.ProcessStartDelay, saved.ErrorCheckStartDelay, saved.ProcessExistCheckStartDelay, saved.MinFPS, saved.CheckMinFps, saved.СheckFreezes, saved.ProcessErrorLimit, saved.ProcessFreezesLimit, saved.ProcessMinFPSLimit, saved.ProcessFreezesCheckDelay, saved.BackupFfmpeg, saved.BackupConfig, saved.RestartsCountLimit, saved.UseBackupProccess));
                }
                else
                {
                    // Same argument order as above: autostart off, so a default process is never
                    // launched here; start delay 0, error check delay 10000, exist check delay
                    // 5000, min FPS 20 with its check off, freeze check off, error, freeze and min
                    // FPS limits 10 each, freeze check delay 10000, backup paths as the main ones,
                    // 3 restarts, backup process off. The name is null if the resource is missing.
                    processes.Add(new ProcessModel((string)Application.Current.TryFindResource("processProcessName"), defFfmpegPath, "Default config", false, false, 0, 10000, 5000, 20, false, false, 10, 10, 10, 10000, defFfmpegPath, "Default config", 3, false));
                }
            }
            // Assigned once the loop ends, so the static list is never seen half built.
            _processes = processes;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
