using System.Windows;
using System.Windows.Input;
using Client.Core.Model;
using Client.Core.ViewModel.Specified;

namespace Client.Core.ViewModel
{
    /// <summary>
    /// Content of one NotificationWindow: the full path of the icon image and the message text.
    /// CloseCommand closes the window it was made for.
    /// </summary>
    internal sealed class NotificationViewModel : ViewModelBase
    {
        private string icon;
        private string message;

        public NotificationViewModel(Window window)
        {
            // DelegateCommand runs on the thread pool, so the close goes through the window's dispatcher.
            CloseCommand = new DelegateCommand(() => window.Dispatcher.Invoke(window.Close));
        }

        public ICommand CloseCommand { get; }

        public string Icon
        {
            get => icon;
            set
            {
                icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        public string Message
        {
            get => message;
            set
            {
                message = value;
                OnPropertyChanged(nameof(Message));
            }
        }
    }
}
