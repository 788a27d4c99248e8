using System.ComponentModel;

namespace Client.Core.ViewModel.Specified
{
    /// <summary>
    /// Base of every view model: raises PropertyChanged for the named property. Callers pass
    /// nameof(...) and may call from any thread; WPF bindings marshal the change themselves.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
