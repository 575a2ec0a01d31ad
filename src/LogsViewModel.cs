/*
 * Exposes one shared LogsModel to the view, plus two commands that act on whichever LogsModel the
 * view passes as the command parameter. One command clears it and the other opens its logs folder.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelvoRio
{
   public class LogsViewModel : INotifyPropertyChanged
   {

      /// <summary>
      /// Static, so every instance shares it. Each constructor call replaces it with a fresh
      /// one-element list.
      /// </summary>
      static private List<LogsModel> _logs;

      public static List<LogsModel> Logs
      {
         get { return _logs; }
         set { _logs = value; }
      }

      private RelayCommand clearLogsCommand;
      public RelayCommand ClearLogsCommand
      {
         get
         {
            // Created on first read and then cached. The parameter must be a LogsModel, or the
            // cast throws.
            return clearLogsCommand ??
              (clearLogsCommand = new RelayCommand(obj =>
              {
                 LogsModel logs = (LogsModel)obj;
                 logs.clear();
              }));
         }
      }

      private RelayCommand openLogsFolder;
      public RelayCommand OpenLogsFolder
      {
         get
         {
            return openLogsFolder ??
              (openLogsFolder = new RelayCommand(obj =>
              {
                 LogsModel open = (LogsModel)obj;
                 open.openLogsFolder();
              }));
         }
      }

      public LogsViewModel()
      {
         _logs = new List<LogsModel>() { new LogsModel() };
      }

      public event PropertyChangedEventHandler PropertyChanged;

      protected virtual void OnPropertyChanged(string propertyName)
      {
         if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
   }
}
