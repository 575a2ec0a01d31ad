/*
 * When RTMP is active in settings, the constructor sets a shared one-element list holding a new
 * RTMPModel; otherwise the list is not assigned. The start command restarts an enabled model and
 * otherwise starts it with status shown. The stop command stops the model only when it is enabled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Management;

namespace MelvoRio
{
    public class RTMPViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static and shared. It stays unassigned while RTMP is inactive in settings.
        /// </summary>
        static private List<RTMPModel> _rtmp;

        public static List<RTMPModel> RTMP
        {
            get { return _rtmp; }
            set { _rtmp = value; }
        }

        private RelayCommand startProcess;
        public RelayCommand StartProcess
        {
            get
            {
                // The command parameter must be an RTMPModel. A second press on an enabled model
                // restarts it instead of calling start again.
                return startProcess ??
                  (startProcess = new RelayCommand(obj =>
                  {
                     RTMPModel start = (RTMPModel)obj;
                     if (start.Enable)
                     {
                        start.restart();

                     }
                     else
                     {
                        start.start(true);
                     }
                  }));
            }
        }

        private RelayCommand stopProcess;
        public RelayCommand StopProcess
        {
            get
            {
                // Stopping a model that is not enabled is a no-op.
                return stopProcess ??
                  (stopProcess = new RelayCommand(obj =>
                  {
                     RTMPModel rtmp = (RTMPModel)obj;
                     if (rtmp.Enable)
                     {
                        rtmp.stop(true);

                     }
                  }));
            }
        }

        public RTMPViewModel()
        {
            if (Properties.Settings.Default.isActiveRTMP == true)
            {
                _rtmp = new List<RTMPModel>() { new RTMPModel() };
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
