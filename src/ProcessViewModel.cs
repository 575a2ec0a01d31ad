using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace MelvoRio
{
    /// <summary>
    /// Builds the configured number of transcoding processes from saved settings. Constructing
    /// them can launch ffmpeg at once because of autostart.
    /// </summary>
    public class ProcessViewModel : INotifyPropertyChanged
    {
        static private ObservableCollection<ProcessModel> _processes;

        public static ObservableCollection<ProcessModel> processes
        {
            get { return _processes; }
            set { _processes = value; }
        }

        public ProcessViewModel()
        {
            byte count = Properties.Settings.Default.processCount;
            ObservableCollection<ProcessModel> processes = new ObservableCollection<ProcessModel>();
            ObservableCollection<ProcessModel> savedProcesses = Properties.Settings.Default.processes;
            string defFfmpegPath = @"C:\EC\ffmpeg\ffmpeg.exe";
            for (int i = 0; i < count; i++)
            {
                if (i < savedProcesses.Count)
                {
                    // Copied field by field, so each process gets fresh runtime state and
                    // autostart starts it here.
                    ProcessModel saved = savedProcesses[i];
                    processes.Add(new ProcessModel(saved.Name, saved.Ffmpeg, saved.Config, saved.IsAutostart, saved.IsRestart, saved.ProcessStartDelay, saved.ErrorCheckStartDelay, saved.ProcessExistCheckStartDelay, saved.MinFPS, saved.CheckMinFps, saved.СheckFreezes, saved.ProcessErrorLimit, saved.ProcessFreezesLimit, saved.ProcessMinFPSLimit, saved.ProcessFreezesCheckDelay, saved.BackupFfmpeg, saved.BackupConfig, saved.RestartsCountLimit, saved.UseBackupProccess));
                }
                else
                {
                    processes.Add(new ProcessModel((string)Application.Current.TryFindResource("processProcessName"), defFfmpegPath, "Default config", false, false, 0, 10000, 5000, 20, false, false, 10, 10, 10, 10000, defFfmpegPath, "Default config", 3, false));
                }
            }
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
