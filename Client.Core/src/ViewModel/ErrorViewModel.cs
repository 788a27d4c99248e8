/*
 * Drives one shared panel that shows errors and short notifications. Callers fill it through one
 * of three ShowError overloads or ShowNotification, and Close or Hide takes it down again. Title,
 * button labels and message are stored as resource keys and resolved through LocalizedResources on
 * every read, so a language switch only needs to re-raise change notifications. Every Show method
 * returns with no change while the panel is Visible, so a message already on screen is never
 * replaced. The default optional action calls SendError and flips IsReporting, which also swaps
 * the optional button's label.
 */
using Client.Core.Model;
using Client.Core.Model.Inlines;
using Client.Core.Model.Lang;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Client.Core.ViewModel
{
    public sealed class ErrorViewModel : ViewModel
    {
        /// <summary>
        /// Serializes the groups of property changes made by the Show, Hide and Close methods, so
        /// two threads do not interleave half-filled panel states.
        /// </summary>
        private readonly object lockObject = new();

        /// <summary>
        /// The default actions are kept so that Hide and the first ShowError overload can rebuild
        /// both commands from them after a caller's callbacks have replaced CloseCommand or
        /// OptionalCommand.
        /// </summary>
        private readonly Action defaultCloseCommandAction;
        private readonly Action defaultOptionalCommandAction;

        private Func<IEnumerable<IInlineItem>> errorMessage;

        private Visibility visibility = Visibility.Hidden;
        private Visibility optionalButtonVisibility = Visibility.Hidden;

        private string title;
        private string closeButtonLabel = "Error.Close";
        private string optionalButtonLabel = "Error.SendReport";

        private bool isReporting;

        private ICommand closeCommand;
        private ICommand optionalCommand;

        public ErrorViewModel()
            : base(typeof(ILogger<ErrorViewModel>))
        {
            // By default, the right-hand button only hides the panel through Close.
            defaultCloseCommandAction = Close;
            closeCommand = new DelegateCommand(defaultCloseCommandAction);

            // IsReporting is set through the dispatcher so the bound label changes on the UI
            // thread. The finally block clears the flag even when SendError throws, which puts the
            // label back to "Error.SendReport".
            defaultOptionalCommandAction = () =>
            {
                Application.Current.Dispatcher.Invoke(() => IsReporting = true);
                try
                {
                    SendError();
                    ShowNotification("Error.MessageSuccessfullySent", "General.Close");
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() => IsReporting = false);
                }
            };
            optionalCommand = new DelegateCommand(defaultOptionalCommandAction);

            // Lets LanguageChanged re-raise notifications, so bindings re-read the key-based
            // getters in the new language.
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        /// <summary>
        /// this() runs first and builds the default commands, and then only the close action is
        /// replaced. The optional action keeps its send-report default.
        /// </summary>
        public ErrorViewModel(Action closeCommand)
            : this()
        {
            defaultCloseCommandAction = closeCommand;
            this.closeCommand = new DelegateCommand(defaultCloseCommandAction);
        }

        /// <summary>
        /// Both actions replace the defaults, and Hide and the first ShowError overload rebuild the
        /// commands from them later.
        /// </summary>
        public ErrorViewModel(Action closeCommand, Action optionalCommand)
            : this()
        {
            defaultCloseCommandAction = closeCommand;
            this.closeCommand = new DelegateCommand(defaultCloseCommandAction);

            defaultOptionalCommandAction = optionalCommand;
            this.optionalCommand = new DelegateCommand(defaultOptionalCommandAction);
        }

        public ICommand CloseCommand
        {
            get => closeCommand;
            private set
            {
                closeCommand = value;
                OnPropertyChanged(nameof(CloseCommand));
            }
        }

        public ICommand OptionalCommand
        {
            get => optionalCommand;
            private set
            {
                optionalCommand = value;
                OnPropertyChanged(nameof(OptionalCommand));
            }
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

        public Visibility OptionalButtonVisibility
        {
            get => optionalButtonVisibility;
            private set
            {
                optionalButtonVisibility = value;
                OnPropertyChanged(nameof(OptionalButtonVisibility));
            }
        }

        public string Title
        {
            // The stored value is a key that is resolved on each read, and a null key falls back
            // to "Error.Header". For example, ShowNotification(null, ...) still shows the default
            // header text.
            get => LocalizedResources.GetString(title ?? "Error.Header");
            private set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public string CloseButtonLabel
        {
            get => LocalizedResources.GetString(closeButtonLabel ?? "Error.Close");
            private set
            {
                closeButtonLabel = value;
                OnPropertyChanged(nameof(CloseButtonLabel));
            }
        }

        public string OptionalButtonLabel
        {
            get => LocalizedResources.GetString(optionalButtonLabel ?? "Error.SendReport");
            private set
            {
                optionalButtonLabel = value;
                OnPropertyChanged(nameof(OptionalButtonLabel));
            }
        }

        /// <summary>
        /// Calls the stored factory on each read, so text built from keys follows the current
        /// language. Before any Show call the factory is null, and the default error text is
        /// returned.
        /// </summary>
        public IEnumerable<IInlineItem> ErrorMessage => errorMessage?.Invoke()
                                                        ?? new List<IInlineItem> { new TextItem(LocalizedResources.GetString("Error.Default")) };

        public bool IsReporting
        {
            get => isReporting;
            private set
            {
                isReporting = value;
                OnPropertyChanged(nameof(IsReporting));
                // Setting the flag also sets the label key, "Error.SendingReport" while true and
                // "Error.SendReport" once false. This overwrites any custom left-button label
                // passed to ShowError.
                OptionalButtonLabel = IsReporting ? "Error.SendingReport" : "Error.SendReport";
            }
        }

        /// <summary>
        /// Sets Collapsed, while Close sets Hidden. Neither state counts as Visible, so the next
        /// Show call can proceed. It also restores the default commands, so callbacks from an
        /// earlier show do not carry over.
        /// </summary>
        internal void Hide()
        {
            lock (lockObject)
            {
                Visibility = Visibility.Collapsed;

                CloseCommand = new DelegateCommand(defaultCloseCommandAction);
                OptionalCommand = new DelegateCommand(defaultOptionalCommandAction);
            }
        }

        /// <summary>
        /// Resets the title, both labels and both commands to their defaults. reportError only
        /// decides whether the optional send-report button is shown.
        /// </summary>
        internal void ShowError(string errorMessage, bool reportError)
        {
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            lock (lockObject)
            {
                Title = "Error.Header";
                CloseButtonLabel = "Error.Close";
                OptionalButtonLabel = "Error.SendReport";

                CloseCommand = new DelegateCommand(defaultCloseCommandAction);
                OptionalCommand = new DelegateCommand(defaultOptionalCommandAction);

                // The message parameter is captured as a resource key and resolved lazily, with
                // null falling back to "Error.Default".
                this.errorMessage = () => new List<IInlineItem> { new TextItem(LocalizedResources.GetString(errorMessage ?? "Error.Default")) };
                OnPropertyChanged(nameof(ErrorMessage));

                OptionalButtonVisibility = reportError ? Visibility.Visible : Visibility.Collapsed;
                // Visibility is set last, so the panel appears only after its content and commands
                // are in place.
                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The right button is bound to CloseCommand and the left button to OptionalCommand.
        /// Commands are replaced only when a callback is given. Otherwise the current ones stay,
        /// which means the defaults after Hide, or the commands from an earlier show after Close.
        /// </summary>
        internal void ShowError(string title = null, string message = null, string rightButtonLabel = null, string leftButtonLabel = null, bool showLeftButton = false, Action onRightButtonAction = null, Action onLeftButtonAction = null)
        {
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            lock (lockObject)
            {
                // Checks again inside the lock, so two callers that both passed the first check do
                // not both fill the panel.
                if (Visibility == Visibility.Visible)
                {
                    return;
                }

                Title = title ?? "Error.Header";

                this.errorMessage = () => new List<IInlineItem> { new TextItem(LocalizedResources.GetString(message ?? "Error.Default")) };
                OnPropertyChanged(nameof(ErrorMessage));

                OptionalButtonVisibility = showLeftButton ? Visibility.Visible : Visibility.Collapsed;
                CloseButtonLabel = rightButtonLabel ?? "Error.Close";
                OptionalButtonLabel = leftButtonLabel ?? "Error.SendReport";

                if (onRightButtonAction != null)
                {
                    // The callback replaces the closing behaviour entirely, so pressing the button
                    // does not hide the panel unless the callback does so itself.
                    CloseCommand = new DelegateCommand(() => onRightButtonAction());
                }

                if (onLeftButtonAction != null)
                {
                    OptionalCommand = new DelegateCommand(() => onLeftButtonAction());
                }

                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The message is a ready list of inline items that is used as given, without localization.
        /// Only a null message falls back to the default text.
        /// </summary>
        internal void ShowError(string title = null, IEnumerable<IInlineItem> message = null, string rightButtonLabel = null, string leftButtonLabel = null, bool showLeftButton = false, Action onRightButtonAction = null, Action onLeftButtonAction = null)
        {
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            lock (lockObject)
            {
                Title = title ?? "Error.Header";

                // The closure returns the same caller-supplied sequence on every read of
                // ErrorMessage.
                errorMessage = () => message ?? new List<IInlineItem> { new TextItem(LocalizedResources.GetString("Error.Default")) };
                OnPropertyChanged(nameof(ErrorMessage));

                OptionalButtonVisibility = showLeftButton ? Visibility.Visible : Visibility.Collapsed;
                CloseButtonLabel = rightButtonLabel ?? "Error.Close";
                OptionalButtonLabel = leftButtonLabel ?? "Error.SendReport";

                if (onRightButtonAction != null)
                {
                    CloseCommand = new DelegateCommand(() => onRightButtonAction());
                }

                if (onLeftButtonAction != null)
                {
                    OptionalCommand = new DelegateCommand(() => onLeftButtonAction());
                }

                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Title and button are used directly as resource keys, and the message body is an empty
        /// text item. The commands are left as they are, so the button runs whatever CloseCommand
        /// currently holds.
        /// </summary>
        internal void ShowNotification(string title, string button)
        {
            if (Visibility == Visibility.Visible)
            {
                return;
            }
            lock (lockObject)
            {
                Title = title;
                errorMessage = () => new List<IInlineItem> { new TextItem(string.Empty) };
                OnPropertyChanged(nameof(ErrorMessage));
                CloseButtonLabel = button;
                Visibility = Visibility.Visible;
                OptionalButtonVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only hides the panel. Any commands installed by a ShowError overload stay until the next
        /// Hide or default ShowError.
        /// </summary>
        private void Close()
        {
            lock (lockObject)
            {
                Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Re-raising these properties makes bindings call the getters again, and the getters
        /// resolve the stored keys in the newly chosen language.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CloseButtonLabel));
            OnPropertyChanged(nameof(OptionalButtonLabel));

            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(Title));
        }
    }
}
