/*
 * Backs the feedback form: subject, email, message and attached files. SendCommand validates these
 * and either shows the collected validation messages on the shared ErrorViewModel or posts the
 * feedback through Client.Feedback and reports the result there. Send sets the busy state and the
 * parent's awaiter on the dispatcher before it starts and clears them in a finally block. Every UI
 * change after the request is also marshalled to the dispatcher. Assigning SendResult arms a
 * one-shot timer that clears it after five seconds.
 */
using Client.Core.Model;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.Logging;
using SDK.Core;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Client.Core.Resources.Validators;

namespace Client.Core.ViewModel
{
    public sealed class FeedbackViewModel : ViewModel
    {
        /// <summary>
        /// Created with -1 for both due time and period, so it stays idle until the SendResult
        /// setter arms it.
        /// </summary>
        private readonly Timer resetTimer;

        private readonly ErrorViewModel errorPage;
        private readonly PagesViewModel parent;

        private SubjectViewModel subject;
        private string email;
        private string message;
        private int? sendResult;
        private bool isSending;

        /// <summary>
        /// These two subjects are fixed. The first one is the initial selection and the value the
        /// form returns to after a successful send.
        /// </summary>
        public ObservableCollection<SubjectViewModel> Subjects { get; } = new()
            {
                new SubjectViewModel("Feedback.ReportProblem"),
                new SubjectViewModel("Feedback.SendSuggestion")
            };

        public ObservableCollection<FileInfo> Files { get; } = new();

        public FeedbackViewModel(PagesViewModel parent, ErrorViewModel errorPage)
            : base(typeof(ILogger<FeedbackViewModel>))
        {
            this.errorPage = errorPage;
            this.parent = parent;

            // The command parameter is ignored.
            SendCommand = new DelegateCommand(p => Send());

            subject = Subjects.FirstOrDefault();
            resetTimer = new Timer(ResetTimerTick, null, -1, -1);
        }

        public SubjectViewModel Subject
        {
            get => subject;
            set
            {
                subject = value;
                OnPropertyChanged(nameof(Subject));
            }
        }

        public string Email
        {
            get => email;
            set
            {
                email = value;
                OnPropertyChanged(nameof(Email));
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

        public int? SendResult
        {
            get => sendResult;
            set
            {
                sendResult = value;
                OnPropertyChanged(nameof(SendResult));
                // Each assignment restarts a single five-second countdown with no repeat.
                resetTimer.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            }
        }

        public bool IsSending
        {
            get => isSending;
            private set
            {
                isSending = value;
                OnPropertyChanged(nameof(IsSending));
            }
        }

        public ICommand SendCommand { get; }

        /// <summary>
        /// The base is disposed first, then each subject, and then the timer, which is stopped
        /// before it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                foreach (SubjectViewModel subject in Subjects)
                {
                    subject.Dispose();
                }

                subject = null;

                resetTimer.Change(-1, -1);
                resetTimer.Dispose();
            }
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                // Group 1 is the first "@" and group 2 is everything after it. A domain that
                // IdnMapping cannot convert throws, and the catch turns that into false.
                email = Regex.Replace(email, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch
            {
                return false;
            }

            try
            {
                // Because "@" is excluded on both sides, an address with more than one "@" fails
                // even though the mapping step accepted it.
                return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch
            {
                return false;
            }

            string DomainMapper(Match match)
            {
                var idn = new System.Globalization.IdnMapping();

                string domainName = idn.GetAscii(match.Groups[2].Value);

                return match.Groups[1].Value + domainName;
            }
        }

        /// <summary>
        /// Runs on a timer thread and clears the result five seconds after the last assignment.
        /// </summary>
        private void ResetTimerTick(object arg)
        {
            SendResult = null;
        }

        /// <summary>
        /// The busy state and the awaiter are set through the dispatcher, so this can run on any
        /// thread.
        /// </summary>
        private void Send()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsSending = true;
                parent.Parent.AwaiterVisibility = Visibility.Visible;
            });

            try
            {
                // Collects every failed check into one sentence, joined by ", " and ending with a
                // period. For example, an empty subject and a blank message give "<subject text>,
                // <message text>.".
                var errors = new StringBuilder();
                if (subject == null)
                {
                    errors.Append(LocalizedResources.GetString("Error.Feedback.SubjectEmpty"));
                }

                // Only one email message is added: "empty" for a blank address, or "invalid" when
                // it fails IsValidEmail.
                if (string.IsNullOrWhiteSpace(email))
                {
                    if (errors.Length > 0)
                    {
                        errors.Append(", ");
                    }
                    errors.Append(LocalizedResources.GetString("Error.Feedback.EmailEmpty"));
                }
                else if (!IsValidEmail(email))
                {
                    if (errors.Length > 0)
                    {
                        errors.Append(", ");
                    }

                    errors.Append(LocalizedResources.GetString("Error.Feedback.EmailInvalid"));
                }

                if (string.IsNullOrWhiteSpace(message))
                {
                    if (errors.Length > 0)
                    {
                        errors.Append(", ");
                    }
                    errors.Append(LocalizedResources.GetString("Error.Feedback.MessageEmpty"));
                }

                var filesValidator = new FilesValidator();
                // The validator's ErrorContent is used as a resource key for its message.
                var validationResult = filesValidator.Validate(Files, System.Globalization.CultureInfo.InvariantCulture);
                if (!validationResult.IsValid)
                {
                    if (errors.Length > 0)
                    {
                        errors.Append(", ");
                    }

                    errors.Append(LocalizedResources.GetString(validationResult.ErrorContent.ToString()));
                }

                if (errors.Length > 0)
                {
                    errors.Append('.');
                    // reportError is false, so validation errors are shown without the send-report
                    // button.
                    errorPage.ShowError(errors.ToString(), false);
                }
                else
                {
                    try
                    {
                        // Only the first attached file's path is sent, and null is sent when there
                        // are no files. The call blocks until the response arrives.
                        HttpResponseMessage response =
                            Client.Feedback(
                                GlobalSettings.ProjectId,
                                Settings.InstallationUUID.ToString(),
                                subject.Text,
                                message,
                                email,
                                Files.Count != 0 ? Files[0].FullName : null);

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Only 200 OK counts as success. On success the subject, message and
                            // files are reset but the email is kept, a notification is shown, and
                            // the parent switches to its default page.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                Subject = Subjects[0];
                                Message = string.Empty;
                                Files.Clear();
                                errorPage.ShowNotification("Error.MessageSuccessfullySent", "General.Close");
                                parent.OpenDefaultPage();
                            }
                            else
                            {
                                Logger.LogError("client.feedback.failed");
                                errorPage.ShowError("Error.Default", true);
                            }
                        });
                    }
                    catch (IOException ex)
                    {
                        // An IOException from the request is treated as a problem with the
                        // attached file, and the user may send a report.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Logger.LogError(ex, "client.feedback.failed");
                            errorPage.ShowError("Error.Feedback.AttachFileIssue", true);
                        });
                    }
                    catch (LocalizedException lex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Logs the inner exception when there is one, and shows the
                            // exception's own message key with its own report flag.
                            Logger.LogError(lex.InnerException ?? lex, "client.feedback.failed");
                            errorPage.ShowError(LocalizedResources.GetString(lex.Message), lex.ReportError);
                        });
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Logger.LogError(ex, "client.feedback.failed");
                            errorPage.ShowError(LocalizedResources.GetString("Error.Default"), true);
                        });
                    }
                }
            }
            finally
            {
                // Runs on every path, including validation failures, so the busy state and awaiter
                // are always cleared.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsSending = false;
                    parent.Parent.AwaiterVisibility = Visibility.Hidden;
                });
            }
        }
    }
}
