// Stand-in for the maker's application library (Rendario.Applications.Common).
using System.ComponentModel;

namespace Rendario.Applications.Common
{
    /// <summary>Base of objects that tell their views when a property changes.</summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
