/*
 * Lets view models tell bindings which property changed by name, and raising the event with no
 * subscribers does nothing.
 */
using System.ComponentModel;

namespace Viewer_D2.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
