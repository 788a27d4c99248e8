/*
 * Backs the sign-in screen. It only toggles its own visibility and opens the sign-in or sign-up
 * page in the browser through UriHelper, so no credentials pass through this code.
 */
using Client.Core.Model;
using Client.Core.ViewModel.Helpers;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Input;

namespace Client.Core.ViewModel
{
    public sealed class LoginViewModel : ViewModel
    {
        /// <summary>
        /// Starts hidden. Show and Hide switch between Visible and Hidden, never Collapsed, so the
        /// view keeps its layout space while hidden.
        /// </summary>
        private Visibility visibility = Visibility.Hidden;

        public LoginViewModel()
          : base(typeof(ILogger<LoginViewModel>))
        {
            // Both commands wrap parameterless methods, so any command parameter is ignored.
            SignInCommand = new DelegateCommand(SignIn);
            SignUpCommand = new DelegateCommand(SignUp);
        }

        public Visibility Visibility
        {
            get => visibility;
            private set
            {
                visibility = value;
                OnPropertyChanged(nameof(Visibility));
            }
        }

        public string Version => HostHelper.AppVersion;

        public ICommand SignInCommand { get; }

        public ICommand SignUpCommand { get; }

        internal void Show()
        {
            Visibility = Visibility.Visible;
        }

        internal void Hide()
        {
            Visibility = Visibility.Hidden;
        }

        private void SignIn()
        {
            UriHelper.OpenInBrowser(UriHelper.SignIn);
        }

        private void SignUp()
        {
            UriHelper.OpenInBrowser(UriHelper.SignUp);
        }
    }
}
