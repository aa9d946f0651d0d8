/*
 * Base for view models: OnPropertyChanged raises PropertyChanged with the given name, and does
 * nothing while no handler is attached.
 */
using Ambulance.BaseClasses;
using System.ComponentModel;

namespace Ambulance.UI
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
