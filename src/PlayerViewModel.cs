/*
 * Backs the player panel. When settings mark the player active, the constructor builds a
 * one-element shared list from the first saved PlayerModel, or from default executable paths and
 * empty fields if none is saved. Each command receives the PlayerModel as its parameter. Some
 * commands edit its fields: block visibility and the two executable paths. Others drive it through
 * start, restart, stop and toggleVolume. The four start commands differ only in the stream index
 * they pass, 0 to 3. When the model is already enabled, they restart that index instead of
 * starting it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MelvoRio
{
    public class PlayerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances. It is left unassigned, and so possibly null, when the player is
        /// inactive in settings.
        /// </summary>
        static private List<PlayerModel> _player;

        public static List<PlayerModel> Player
        {
            get { return _player; }
            set { _player = value; }
        }

        private RelayCommand openPlayerBlockCommand;
        public RelayCommand OpenPlayerBlockCommand
        {
            get
            {
                // Created once on first read. It flips the visibility string between Collapsed and
                // Visible, so any value other than Collapsed becomes Collapsed on the first
                // toggle.
                return openPlayerBlockCommand ??
                  (openPlayerBlockCommand = new RelayCommand((obj) =>
                  {
                     PlayerModel change = (PlayerModel)obj;
                     if (change.AdditionalBlockStatus == "Collapsed")
                     {
                        change.AdditionalBlockStatus = "Visible";
                     }
                     else
                     {
                        change.AdditionalBlockStatus = "Collapsed";
                     }

                  }));
            }
        }

        private RelayCommand lostFocusProcessExeCommand;
        public RelayCommand LostFocusProcessExeCommand
        {
            get
            {
                // Runs when the ffmpeg path box loses focus. Only an exactly empty string is
                // replaced with the default path; null or any other text is left as it is.
                return lostFocusProcessExeCommand ??
                  (lostFocusProcessExeCommand = new RelayCommand(obj =>
                  {
                     PlayerModel change = (PlayerModel)obj;
                     if (change.Ffmpeg == "")
                     {
                        change.Ffmpeg = @"C:\EC\ffmpeg\ffmpeg.exe";
                     }
                  }));
            }
        }

        /// <summary>
        /// Opens an .exe picker. An accepted pick overwrites the ffmpeg path whatever it held
        /// before.
        /// </summary>
        private RelayCommand selectExeCommand;
        public RelayCommand SelectExeCommand
        {
            get
            {
                return selectExeCommand ??
                  (selectExeCommand = new RelayCommand(obj =>
                  {
                     PlayerModel change = (PlayerModel)obj;
                     OpenFileDialog dlg = new OpenFileDialog();
                     dlg.Filter = "Exe Files (.exe)|*.exe";
                     dlg.FilterIndex = 1;
                     // A cancelled pick keeps the current path; only an empty one falls back to
                     // the default.
                     if (dlg.ShowDialog() == true)
                     {
                        change.Ffmpeg = dlg.FileName;
                     }
                     else if (String.IsNullOrEmpty(change.Ffmpeg))
                     {
                        change.Ffmpeg = @"C:\EC\ffmpeg\ffmpeg.exe";
                     }
                  }));
            }
        }

        private RelayCommand lostFocusPlayerExeCommand;
        public RelayCommand LostFocusPlayerExeCommand
        {
            get
            {
                // Same rule as the ffmpeg lost-focus command, applied to the ffplay path.
                return lostFocusPlayerExeCommand ??
                  (lostFocusPlayerExeCommand = new RelayCommand(obj =>
                  {
                     PlayerModel change = (PlayerModel)obj;
                     if (change.Ffplay == "")
                     {
                        change.Ffplay = @"C:\EC\ffmpeg\ffplay.exe";
                     }
                  }));
            }
        }

        private RelayCommand selectPlayerExeCommand;
        public RelayCommand SelectPlayerExeCommand
        {
            get
            {
                // Mirrors SelectExeCommand for the ffplay path. An accepted pick replaces it, and
                // a cancel restores the default only when the path is null or empty.
                return selectPlayerExeCommand ??
                  (selectPlayerExeCommand = new RelayCommand(obj =>
                  {
                     PlayerModel change = (PlayerModel)obj;
                     OpenFileDialog dlg = new OpenFileDialog();
                     dlg.Filter = "Exe Files (.exe)|*.exe";
                     dlg.FilterIndex = 1;
                     if (dlg.ShowDialog() == true)
                     {
                        change.Ffplay = dlg.FileName;
                     }
                     else if (String.IsNullOrEmpty(change.Ffplay))
                     {
                        change.Ffplay = @"C:\EC\ffmpeg\ffplay.exe";
                     }
                  }));
            }
        }

        private RelayCommand startProcess1;
        public RelayCommand StartProcess1
        {
            get
            {
                // Button for stream 0. A player that is already enabled is restarted on that
                // stream rather than having start called again.
                return startProcess1 ??
                  (startProcess1 = new RelayCommand(obj =>
                  {
                     PlayerModel start = (PlayerModel)obj;
                     if (start.Enable)
                     {
                        start.restart(0);

                     }
                     else
                     {
                        start.start(0);
                     }
                  }));
            }
        }

        private RelayCommand startProcess2;
        public RelayCommand StartProcess2
        {
            get
            {
                // Same start-or-restart rule, for stream index 1.
                return startProcess2 ??
                  (startProcess2 = new RelayCommand(obj =>
                  {
                     PlayerModel start = (PlayerModel)obj;
                     if (start.Enable)
                     {
                        start.restart(1);

                     }
                     else
                     {
                        start.start(1);
                     }
                  }));
            }
        }

        private RelayCommand startProcess3;
        public RelayCommand StartProcess3
        {
            get
            {
                // Same start-or-restart rule, for stream index 2.
                return startProcess3 ??
                  (startProcess3 = new RelayCommand(obj =>
                  {
                     PlayerModel start = (PlayerModel)obj;
                     if (start.Enable)
                     {
                        start.restart(2);

                     }
                     else
                     {
                        start.start(2);
                     }
                  }));
            }
        }

        private RelayCommand startProcess4;
        public RelayCommand StartProcess4
        {
            get
            {
                // Same start-or-restart rule, for stream index 3.
                return startProcess4 ??
                  (startProcess4 = new RelayCommand(obj =>
                  {
                     PlayerModel start = (PlayerModel)obj;
                     if (start.Enable)
                     {
                        start.restart(3);

                     }
                     else
                     {
                        start.start(3);
                     }
                  }));
            }
        }

        private RelayCommand stopProcess;
        public RelayCommand StopProcess
        {
            get
            {
                // Does nothing when the player is not enabled.
                return stopProcess ??
                  (stopProcess = new RelayCommand(obj =>
                  {
                     PlayerModel player = (PlayerModel)obj;
                     if (player.Enable)
                     {
                        player.stop(true);

                     }
                  }));
            }
        }

        private RelayCommand toggleMutePlayer;
        public RelayCommand ToggleMutePlayer
        {
            get
            {
                // toggleVolume runs whether or not the player is enabled. Only an enabled player
                // is then also restarted, with index -1 rather than a stream number.
                return toggleMutePlayer ??
                  (toggleMutePlayer = new RelayCommand(obj =>
                  {
                     PlayerModel player = (PlayerModel)obj;
                     player.toggleVolume();
                     if (player.Enable)
                     {
                        player.restart(-1);
                     }
                  }));
            }
        }

        public PlayerViewModel()
        {
            // With the player off in settings, _player is not assigned here and keeps whatever
            // value it already had.
            if (Properties.Settings.Default.isActivePlayer == true)
            {
                List<PlayerModel> player = new List<PlayerModel>();
                List<PlayerModel> savedPlayers = Properties.Settings.Default.player;
                string defFfmpegPath = @"C:\EC\ffmpeg\ffmpeg.exe";
                string defPlayerPath = @"C:\EC\ffmpeg\ffplay.exe";
                // Only the first saved player is used, and any further saved entries are ignored.
                // With none saved, the model gets the default ffmpeg and ffplay paths plus twelve
                // empty strings for the labels, inputs and interfaces of the four streams.
                if (savedPlayers.Count == 0)
                {
                    player.Add(new PlayerModel(defFfmpegPath, defPlayerPath, "", "", "", "", "", "", "", "", "", "", "", ""));
                }
                else
                {
                    // Copies the first saved entry's fields, one by one, into a newly constructed
                    // PlayerModel.
                    player.Add(new PlayerModel(savedPlayers[0].Ffmpeg, savedPlayers[0].Ffplay, savedPlayers[0].LabelStream1, savedPlayers[0].LabelStream2, savedPlayers[0].LabelStream3, savedPlayers[0].LabelStream4, savedPlayers[0].InputStream1, savedPlayers[0].InputStream2, savedPlayers[0].InputStream3, savedPlayers[0].InputStream4, savedPlayers[0].StreamInterface1, savedPlayers[0].StreamInterface2, savedPlayers[0].StreamInterface3, savedPlayers[0].StreamInterface4));
                }
                _player = player;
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
