/*
 * Lets the user drag files onto the control and keeps the first dropped path in Files. On drag
 * enter the paths are checked with FilesValidator and the outcome goes into IsValid. Drag over
 * then reads IsValid to pick the cursor effect. On failure ErrorMessage gets a resource key for
 * the error text block. A drop validates again before replacing the contents of Files.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PribeLio.Controls.Common
{
    /// <summary>
    /// Interaction logic for DropDownControl.xaml
    /// </summary>
    public partial class DropDownControl : UserControl
    {
        /// <summary>
        /// These properties have no metadata, so they start as false or null. Only this control's
        /// handlers change IsDragging, IsValid and ErrorMessage, since their setters are private.
        /// </summary>
        public static readonly DependencyProperty IsDraggingProperty =
            DependencyProperty.Register("IsDragging",
                typeof(bool),
                typeof(DropDownControl));

        public static readonly DependencyProperty IsValidProperty =
            DependencyProperty.Register("IsValid",
                typeof(bool),
                typeof(DropDownControl));

        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register("ErrorMessage",
                typeof(string),
                typeof(DropDownControl));

        /// <summary>
        /// dependency properties
        /// </summary>
        public static readonly DependencyProperty FilesProperty =
            DependencyProperty.Register("Files",
                typeof(IList<FileInfo>),
                typeof(DropDownControl));

        public DropDownControl()
        {
            InitializeComponent();

            IsDragging = false;
            IsValid = false;
            // While this is false the control itself receives no mouse or drag input. Drag leave
            // and drop both set it back to false.
            IsHitTestVisible = false;
            // Each control gets its own list; a binding set later replaces it.
            SetCurrentValue(FilesProperty, new System.Collections.ObjectModel.ObservableCollection<FileInfo>());
        }

        public bool IsDragging
        {
            get => (bool)GetValue(IsDraggingProperty);
            private set => SetValue(IsDraggingProperty, value);
        }

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidProperty, value);
        }

        public string ErrorMessage
        {
            get => GetValue(ErrorMessageProperty) as string;
            private set 
            {
                SetValue(ErrorMessageProperty, value);
                // The value is used as a resource key, not as display text. For example,
                // Error.Feedback.NotAFile makes the text block show the resource stored under that
                // key, and the text follows that resource if it changes.
                ErrorMessageTextBlock.SetResourceReference(TextBlock.TextProperty, value);
            }
        }

        public IList<FileInfo> Files
        {
            get => GetValue(FilesProperty) as IList<FileInfo>;
            set => SetValue(FilesProperty, value);
        }

        private void CtrlDragEnter(object sender, DragEventArgs e)
        {
            var validated = e.Data.GetDataPresent(DataFormats.FileDrop);

            if (validated)
            {
                IsDragging = true;
                e.Effects = DragDropEffects.All;

                // The whole path array goes to the validator, and one IsValid result comes back
                // for all of it.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var result = new Client.Core.Resources.Validators.FilesValidator().Validate(files, CultureInfo.InvariantCulture);
                validated = result.IsValid;
                if(!validated)
                {
                    ErrorMessage = result.ErrorContent as string;
                }
            }
            else
            {
                IsDragging = false;
                e.Effects = DragDropEffects.None;
                ErrorMessage = "Error.Feedback.NotAFile";
            }

            // This stored result is what CtrlDragOver reads for the rest of the gesture. A drag
            // that is not a file drop ends up false here.
            IsValid = validated;
            e.Handled = true;
        }

        private void CtrlDragLeave(object sender, DragEventArgs e)
        {
            IsHitTestVisible = false;

            IsDragging = false;
        }

        private void CtrlDragOver(object sender, DragEventArgs e)
        {
            // Drag over fires repeatedly, so it reuses the result stored at drag enter instead of
            // validating each time.
            e.Effects = IsValid ? DragDropEffects.All : DragDropEffects.None;
            e.Handled = true;
        }

        private void CtrlDrop(object sender, DragEventArgs e)
        {
            IsDragging = false;
            IsHitTestVisible = false;

            // Any exception in this block is swallowed and Files keeps whatever it holds at that
            // point. One example is the FileInfo constructor rejecting a malformed path.
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);

                    // The paths are validated again at drop rather than read from IsValid. On
                    // success the list is cleared and only files[0] is added, so dropping three
                    // files leaves one entry.
                    if (new Client.Core.Resources.Validators.FilesValidator().Validate(files, CultureInfo.InvariantCulture).IsValid)
                    {
                        Files?.Clear();
                        Files?.Add(new FileInfo(files[0]));
                    }
                }
            }
            catch { /* IGNORE */ }

            e.Handled = true;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Marking mouse moves handled stops them bubbling to ancestor elements.
            e.Handled = true;
        }
    }
}
