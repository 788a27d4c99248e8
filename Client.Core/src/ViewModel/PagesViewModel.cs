/*
 * Builds the main window's side-menu pages, the separate feedback page and the FAQ list, and
 * switches between pages and shows a confirmation before sign-out. The constructor builds the page
 * items first, then the commands, then subscribes to sign-in, sign-out and language events. The
 * owner calls Initialize later to create the settings and VPN view models, attach them to the
 * first two page controls and run VPN loading. OpenDefaultPage then selects the first page. Error
 * and CriticalError are shared with the VPN and feedback view models. Dispose detaches the events
 * and disposes the pages and dialogs.
 */
using Client.Core.Controls;
using Client.Core.Model;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Converters;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Client.Core.ViewModel
{
    /// <summary>
    /// View Model for the pages
    /// </summary>
    public sealed class PagesViewModel : ViewModel
    {
        /// <summary>
        /// Assigned only after CreatePages and CreateDelegates have run, so neither of them can use
        /// it. Its SignedIn and SignedOut events both end in a change notice for Email, and Dispose
        /// removes the handlers.
        /// </summary>
        private readonly TokenStorage tokenStorage;
        private ObservableCollection<ViewModel> pages = [];

        /// <summary>
        /// Currently open page
        /// </summary>
        private PageItemViewModel activePage;
        private VpnViewModel vpn;
        private SettingsViewModel settings;
        private FeedbackViewModel feedback;
        private bool disposed;

        /// <summary>
        /// The order matters: Error must exist before CreatePages hands it to FeedbackViewModel,
        /// and the page list must exist before Initialize indexes into it.
        /// </summary>
        public PagesViewModel(MainViewModel parent) : base(typeof(Microsoft.Extensions.Logging.ILogger<PagesViewModel>))
        {
            Parent = parent;
            Error = new ErrorViewModel();
            CriticalError = new ErrorViewModel();

            CreatePages();
            CreateDelegates();

            tokenStorage = ServiceProvider.GetRequiredService<TokenStorage>();
            tokenStorage.SignedIn += TokenStorageEmailChanged;
            tokenStorage.SignedOut += TokenStorageEmailChanged;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        /// <summary>
        /// Gets the email of the person who is currently signed in
        /// </summary>
        public string Email => tokenStorage.Email;
        public MainViewModel Parent { get; }
        public VpnViewModel Vpn { get => vpn; private set { vpn = value; OnPropertyChanged(nameof(Vpn)); } }
        public SettingsViewModel Settings { get => settings; private set { settings = value; OnPropertyChanged(nameof(Settings)); } }
        public FeedbackViewModel Feedback { get => feedback; private set { feedback = value; OnPropertyChanged(nameof(Feedback)); } }
        public ErrorViewModel Error { get; }
        public ErrorViewModel CriticalError { get; }

        /// <summary>
        /// Collection of all pages that will show up in the side menu
        /// </summary>
        public ObservableCollection<ViewModel> Pages { get => pages; private set { pages = value; OnPropertyChanged(nameof(Pages)); } }

        /// <summary>
        /// Separated page - it will appear at the bottom of the page
        /// </summary>
        public PageItemViewModel FeedbackPage { get; private set; }

        public ObservableCollection<QuestionItemViewModel> Questions { get; private set; }

        /// <summary>
        /// Each time a page becomes active, its control's Reset is called. OpenPage skips the
        /// assignment when the same page is chosen again, so reopening the current page does not
        /// reset it.
        /// </summary>
        public PageItemViewModel ActivePage
        {
            get => activePage;
            private set
            {
                activePage = value;
                value.Page?.Reset();
                OnPropertyChanged(nameof(ActivePage));
            }
        }

        public ICommand GoToMyAccountCommand { get; private set; }
        public ICommand LogOutCommand { get; private set; }
        public ICommand OpenPageCommand { get; private set; }

        /// <summary>
        /// The view-model setup runs synchronously on the UI thread because it touches controls and
        /// the main window. Vpn.Initialize then runs on the caller's thread, and the load screen is
        /// marked complete only after it returns.
        /// </summary>
        internal void Initialize(LoadScreenViewModel loadScreen)
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                // Settings is null only on the first call, so later calls skip the setup and only
                // rerun VPN initialization. Indices 0 and 1 are the VPN and settings entries, in
                // the order CreatePages builds them.
                if (Settings == null)
                {
                    Settings ??= ServiceProvider.GetRequiredService<SettingsViewModel>();
                    Vpn ??= new VpnViewModel(this, Error, CriticalError);

                    ((Pages[0] as PageItemViewModel).Page as FrameworkElement).DataContext = vpn;
                    ((Pages[1] as PageItemViewModel).Page as FrameworkElement).DataContext = settings;

                    // On a first run SettingsViewModel.RunMinimized returns false, so the window
                    // is hidden only when a later start has the option saved as true.
                    if (Settings.RunMinimized)
                    {
                        Application.Current.MainWindow.Visibility = Visibility.Hidden;
                    }
                }
            });

            loadScreen.Percent = LoadScreenViewModel.LOADDATAPERCENT;
            Vpn.Initialize(loadScreen);

            loadScreen.Complete();
        }

        internal void OpenDefaultPage()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                // The first entry is the VPN page, which is also what CreatePages stores in
                // activePage.
                ActivePage = Pages.First() as PageItemViewModel;
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Only the side-menu items are in Pages. FeedbackPage is not in the list,
                    // which is why the feedback view model is disposed separately below.
                    foreach (ViewModel page in Pages)
                    {
                        page.Dispose();
                    }

                    feedback?.Dispose();
                    Error?.Dispose();
                    CriticalError?.Dispose();
                    tokenStorage.SignedIn -= TokenStorageEmailChanged;
                    tokenStorage.SignedOut -= TokenStorageEmailChanged;
                    LocalizedResources.LanguageChanged -= LanguageChanged;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

        [MemberNotNull(nameof(pages))]
        [MemberNotNull(nameof(activePage))]
        [MemberNotNull(nameof(Questions))]
        [MemberNotNull(nameof(feedback))]
        [MemberNotNull(nameof(FeedbackPage))]
        private void CreatePages()
        {
            // The FAQ control gets this object as its DataContext so that it can bind to
            // Questions. If the control is not found, the FAQ page item is created with a null
            // control.
            var faqControl = HostHelper.GetControl<PageControl>("control.faq");
            if (faqControl != null)
            {
                faqControl.DataContext = this;
            }

            pages =
            [
                new PageItemViewModel(Icons.Vpn, HostHelper.GetControl<PageControl>("control.vpn")),
                    new PageItemViewModel(Icons.Settings2, HostHelper.GetControl<PageControl>("control.settings")),
                    new PageItemViewModel(Icons.Question, faqControl)
            ];

            // Setting the field directly skips the property setter, so no Reset call and no change
            // notice happen during construction.
            activePage = pages.First() as PageItemViewModel;
            Questions =
            [
                new QuestionItemViewModel("Faq.WhatIsVpn.Question", "Faq.WhatIsVpn.Answer"),
                    new QuestionItemViewModel("Faq.HowDoesItWork.Question", "Faq.HowDoesItWork.Answer"),
                    new QuestionItemViewModel("Faq.DoYouKeepLogs.Question", "Faq.DoYouKeepLogs.Answer"),
                    new QuestionItemViewModel("Faq.Trust.Question", "Faq.Trust.Answer")
            ];

            // The field is set directly, so no Feedback change notice is raised. The getter on the
            // next lines already returns this instance.
            feedback = new FeedbackViewModel(this, Error);
            var feedbackControl = HostHelper.GetControl<PageControl>("control.feedback");
            if (feedbackControl != null)
            {
                feedbackControl.DataContext = Feedback;
            }
            // This item is kept out of Pages so the view can place it apart from the other menu
            // entries. OpenPage still accepts it.
            FeedbackPage = new PageItemViewModel(Icons.Feedback, feedbackControl);
        }

        [MemberNotNull(nameof(OpenPageCommand))]
        [MemberNotNull(nameof(GoToMyAccountCommand))]
        [MemberNotNull(nameof(LogOutCommand))]
        private void CreateDelegates()
        {
            OpenPageCommand = new DelegateCommand<PageItemViewModel>(OpenPage);
            GoToMyAccountCommand = new DelegateCommand((p) => UriHelper.OpenInBrowser(UriHelper.MyAccount));
            LogOutCommand = new DelegateCommand(LogOut);
        }

        private void LogOut()
        {
            // Opens a confirm/cancel dialog through the shared Error view model. Confirming calls
            // the parent's sign-out and then hides the dialog, and cancelling only hides it.
            Error.ShowError("Logout.Title", "Logout.Description", "Logout.Ok", "Logout.Cancel", true, () =>
            {
                Parent.LogOut();
                Error.Hide();
            }, Error.Hide);
        }

        private void OpenPage(PageItemViewModel p)
        {
            // Choosing a different page also closes any error that is showing, so an error from
            // one page is not carried over to the next.
            if (activePage != p)
            {
                ActivePage = p;

                if (Error.Visibility == Visibility.Visible)
                {
                    Error.CloseCommand.Execute(null);
                }
            }
        }

        private void TokenStorageEmailChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Email));
        }

        private void LanguageChanged(object sender, EventArgs e)
        {
            // The items are copied into a list, cleared and added back in the same order. The
            // collection raises remove and add notices, so bound views recreate the rows and pick
            // up text in the new language.
            var questions = Questions.ToList();
            Questions.Clear();
            foreach (var item in questions)
            {
                Questions.Add(item);
            }
        }
    }
}
