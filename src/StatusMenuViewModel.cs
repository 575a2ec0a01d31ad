/*
 * Holds one StatusMenuModel in a static list shared by all instances. Each constructor call
 * replaces that list with a fresh one-element list. No member here raises PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace MelvoRio
{
   public class StatusMenuViewModel : INotifyPropertyChanged
   {
      static private List<StatusMenuModel> _status;

      public static List<StatusMenuModel> status
      {
         get { return _status; }
         set { _status = value; }
      }

      public StatusMenuViewModel()
      {
         _status = new List<StatusMenuModel>() { new StatusMenuModel() };
      }

      public event PropertyChangedEventHandler PropertyChanged;

      protected virtual void OnPropertyChanged(string propertyName)
      {
         if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }

   }
}
