/*
 * Builds the shared list of stream writers from settings and provides per-writer commands, each
 * receiving the StreamWriterModel as its parameter. The constructor creates as many writers as the
 * configured count, copying the saved entry at each position or filling in defaults. Writers with
 * autostart begin recording while they are being constructed. Focus commands swap the placeholder
 * name in and out and restore the default ffmpeg path. Dialog commands pick the executable or the
 * record folder. Start and stop forward to the model, and start on an enabled writer means
 * restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;

namespace MelvoRio
{
    public class StreamWriterViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, and replaced by every constructor call.
        /// </summary>
        static private List<StreamWriterModel> _streamWriter;

        public static List<StreamWriterModel> StreamWriter
        {
            get { return _streamWriter; }
            set { _streamWriter = value; }
        }

        private RelayCommand openStreamWriterBlockCommand;
        public RelayCommand OpenStreamWriterBlockCommand
        {
            get
            {
                // Toggles the extra settings block. Any value other than Collapsed becomes
                // Collapsed.
                return openStreamWriterBlockCommand ??
                  (openStreamWriterBlockCommand = new RelayCommand((obj) =>
                  {
                     StreamWriterModel change = (StreamWriterModel)obj;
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

        private RelayCommand gotFocusProcessNameCommand;
        public RelayCommand GotFocusProcessNameCommand
        {
            get
            {
                return gotFocusProcessNameCommand ??
                  (gotFocusProcessNameCommand = new RelayCommand(obj =>
                  {
                     StreamWriterModel change = (StreamWriterModel)obj;
                     // When the box gains focus while still holding the localized placeholder
                     // name, it is emptied for typing.
                     if (change.Name == (string)Application.Current.TryFindResource("processProcessName"))
                     {
                        change.Name = "";
                     }
                  }));
            }
        }
        private RelayCommand lostFocusProcessNameCommand;
        public RelayCommand LostFocusProcessNameCommand
        {
            get
            {
                return lostFocusProcessNameCommand ??
                  (lostFocusProcessNameCommand = new RelayCommand(obj =>
                  {
                     StreamWriterModel change = (StreamWriterModel)obj;
                     // An empty name brings the placeholder back. The Name setter trims, so input
                     // that is only whitespace has already become empty by this check.
                     if (change.Name == "")
                     {
                        change.Name = (string)Application.Current.TryFindResource("processProcessName");
                     }
                  }));
            }
        }

        private RelayCommand lostFocusProcessExeCommand;
        public RelayCommand LostFocusProcessExeCommand
        {
            get
            {
                return lostFocusProcessExeCommand ??
                  (lostFocusProcessExeCommand = new RelayCommand(obj =>
                  {
                     StreamWriterModel change = (StreamWriterModel)obj;
                     // Ffmpeg is trimmed on set, so a path left blank or made only of whitespace
                     // restores the default.
                     if (change.Ffmpeg == "")
                     {
                        change.Ffmpeg = @"C:\EC\ffmpeg\ffmpeg.exe";
                     }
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
                     StreamWriterModel change = (StreamWriterModel)obj;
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

        private RelayCommand selectRecordFolderCommand;
        public RelayCommand SelectRecordFolderCommand
        {
            get
            {
                return selectRecordFolderCommand ??
                  (selectRecordFolderCommand = new RelayCommand(obj =>
                  {
                     StreamWriterModel change = (StreamWriterModel)obj;
                     System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
                     // Only OK changes the record folder; a cancelled dialog keeps it.
                     if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                     {
                        change.RecordFolder = dlg.SelectedPath;
                     }
                  }));
            }
        }

        private RelayCommand startProcess;
        public RelayCommand StartProcess
        {
            get
            {
                return startProcess ??
                  (startProcess = new RelayCommand(obj =>
                  {
                     StreamWriterModel streamWriter = (StreamWriterModel)obj;
                     // An enabled writer is restarted, which rebuilds the command line from the
                     // current fields and recomputes the dated folder.
                     if (streamWriter.Enable)
                     {
                        streamWriter.restart();

                     }
                     else
                     {
                        streamWriter.start();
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
                     StreamWriterModel streamWriter = (StreamWriterModel)obj;
                     // Calls stop only on an enabled writer, so an idle writer keeps its status.
                     if (streamWriter.Enable)
                     {
                        streamWriter.stop();

                     }
                  }));
            }
        }

        public StreamWriterViewModel()
        {
            // The count comes from settings independently of the saved list, so it may exceed
            // the saved list.
            byte count = Properties.Settings.Default.StreamWriterCount;
            List<StreamWriterModel> streamWriter = new List<StreamWriterModel>();
            List<StreamWriterModel> savedStreamWriters = Properties.Settings.Default.streamWriters;
            string defFfmpegPath = @"C:\EC\ffmpeg\ffmpeg.exe";
            int defArchDeepDays = Properties.Settings.Default.defaultArchiveDeepDays;
            // The byte type caps the list at 255 writers. For example, count 3 with one saved
            // entry gives the saved writer at index 0 and two default writers. Saved entries
            // beyond the count are dropped.
            for (int i = 0; i < count; i++)
            {
                // Slots past the saved list get the default path, placeholder name and default
                // archive depth, with autostart and restart off.
                if (i >= savedStreamWriters.Count)
                {
                    // Defaults also leave the record folder, input and stream type empty. An empty
                    // stream type adds no input options when the writer starts.
                    streamWriter.Add(new StreamWriterModel(defFfmpegPath, (string)Application.Current.TryFindResource("processProcessName"), "", defArchDeepDays, "", "", false, false));
                }
                else
                {
                    // Builds a new model from the saved values, so each one gets fresh runtime
                    // state and its autostart flag takes effect here.
                    streamWriter.Add(new StreamWriterModel(savedStreamWriters[i].Ffmpeg, savedStreamWriters[i].Name, savedStreamWriters[i].RecordFolder, savedStreamWriters[i].ArchiveDeepDays, savedStreamWriters[i].InputStream, savedStreamWriters[i].StreamType, savedStreamWriters[i].IsAutostart, savedStreamWriters[i].IsRestart));
                }
            }
            // Published only after every writer has been built, including any that autostarted.
            _streamWriter = streamWriter;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
