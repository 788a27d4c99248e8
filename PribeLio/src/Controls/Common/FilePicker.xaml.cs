/*
 * Shows a list of image files held in Files, adds one through an open dialog and removes one
 * through a per-item button. A picked file is checked with FilesValidator. The list is emptied
 * first, then filled on success, or left empty with ValidationError holding the validator's
 * message. After each change the binding on Files is told to update its target, so the bound value
 * is read again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PribeLio.Controls.Common
{
    /// <summary>
    /// Interaction logic for FilePicker.xaml
    /// </summary>
    public partial class FilePicker : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty FilesProperty =
            DependencyProperty.Register("Files",
                typeof(IList<FileInfo>),
                typeof(FilePicker));

        public static readonly DependencyProperty ValidationErrorProperty =
            DependencyProperty.Register("ValidationError",
                typeof(string),
                typeof(FilePicker));

        public FilePicker()
        {
            InitializeComponent();
            // Each control gets its own list; a binding set later replaces it.
            SetCurrentValue(FilesProperty, new System.Collections.ObjectModel.ObservableCollection<FileInfo>());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<FileInfo> Files
        {
            get => GetValue(FilesProperty) as IList<FileInfo>;
            set => SetValue(FilesProperty, value);
        }

        public string ValidationError
        {
            get => GetValue(ValidationErrorProperty) as string;
            set => SetValue(ValidationErrorProperty, value);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // When no name is passed, the caller's member name is used as the property name in the
            // event.
            PropertyChanged?.Invoke(this, new(propertyName));
        }

        private void RemoveFileClick(object sender, RoutedEventArgs e)
        {
            // Only a clicked control whose DataContext is a FileInfo causes a removal; any other
            // DataContext removes nothing.
            if (sender is Control ctrl && ctrl.DataContext is FileInfo fi)
            {
                Files?.Remove(fi);
            }

            // UpdateTarget copies the binding's source value back into Files. It runs even when
            // nothing was removed.
            GetBindingExpression(FilesProperty).UpdateTarget();
        }

        private void AttachButtonClick(object sender, RoutedEventArgs e)
        {
            // With Multiselect off, FileNames holds at most one path. A cancelled dialog leaves
            // Files as it was.
            var fileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "Images (*.JPG;*.PNG;*.GIF)|*.jpg;*.png;*.gif;"
            };

            if (fileDialog.ShowDialog() == true && Files != null)
            {
                var files = fileDialog.FileNames.Select(p => new FileInfo(p)).ToList();
                var result = new Client.Core.Resources.Validators.FilesValidator().Validate(files, CultureInfo.InvariantCulture);
                // Files is cleared before the result is checked, so a rejected pick also drops the
                // file chosen earlier.
                Files.Clear();

                if (result.IsValid)
                {
                    ValidationError = null;
                    foreach (var file in files)
                    {
                        Files.Add(file);
                    }
                }
                else
                {
                    // ErrorContent becomes text through ToString here, rather than being used as a
                    // resource key.
                    ValidationError = result.ErrorContent.ToString();
                }

                GetBindingExpression(FilesProperty).UpdateTarget();
            }
        }
    }
}
