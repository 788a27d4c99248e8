/*
 * Feedback page whose reset clears validation errors on the subject, email, description and file
 * fields, and whose disposal releases the pending drag-leave timer.
 */
using Client.Core.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PribeLio.Controls.Common;

namespace PribeLio.Controls.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackControl.xaml
    /// </summary>
    public sealed partial class FeedbackControl : PageControl, IDisposable
    {
        #region Methods : Public

        public FeedbackControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke so it can be called from a non-UI thread; each field
        /// whose binding exists has its validation errors removed, so no error markers remain after
        /// a reset, while bound values are left as they are.
        /// </summary>
        public override void Reset()
        {
            Dispatcher.Invoke(() =>
            {
                var bindingExpression = SubjectComboBox.GetBindingExpression(Selector.SelectedItemProperty);
                if (bindingExpression != null)
                {
                    Validation.ClearInvalid(bindingExpression);
                }

                bindingExpression = EmailTextBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    Validation.ClearInvalid(bindingExpression);
                }

                bindingExpression = ProblemDescriptionTextBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    Validation.ClearInvalid(bindingExpression);
                }

                // The file picker is cleared the same way, through its Files dependency property.
                bindingExpression = FilePicker.GetBindingExpression(FilePicker.FilesProperty);
                if (bindingExpression != null)
                {
                    Validation.ClearInvalid(bindingExpression);
                }
            });
        }

        #endregion
    }
}
