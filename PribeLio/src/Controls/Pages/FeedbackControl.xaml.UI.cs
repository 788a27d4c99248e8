/*
 * Drives the feedback page's send button and file drop area. A send click first pushes every form
 * field binding to its source and then lets the button's refreshed enabled state decide whether
 * the click proceeds. The drop area accepts hits while files are dragged over the page and is
 * hidden shortly after the drag leaves.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PribeLio.Controls.Common;

namespace PribeLio.Controls.Pages
{
    public sealed partial class FeedbackControl
    {
        #region Fields

        /// <summary>
        /// Pending one-shot hide timer; while it is non-null, further DragLeave events schedule
        /// nothing new.
        /// </summary>
        private Timer? dragLeaveTimer;

        #endregion

        #region Methods

        /// <summary>
        /// Clears the field before disposing, so a timer callback that runs later gets null from
        /// its exchange and skips disposal.
        /// </summary>
        public void Dispose()
        {
            var timer = dragLeaveTimer;

            dragLeaveTimer = null;

            timer?.Dispose();
        }

        private void SendButtonPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SubjectComboBox
                .GetBindingExpression(Selector.SelectedItemProperty)
                ?.UpdateSource();

            EmailTextBox
                .GetBindingExpression(TextBox.TextProperty)
                ?.UpdateSource();

            ProblemDescriptionTextBox
                .GetBindingExpression(TextBox.TextProperty)
                ?.UpdateSource();

            FilePicker
                .GetBindingExpression(FilePicker.FilesProperty)
                ?.UpdateSource();

            if (sender is Button button)
            {
                button
                    .GetBindingExpression(IsEnabledProperty)
                    ?.UpdateSource();

                // Marking the preview event handled when the button is disabled keeps the click
                // from being processed.
                e.Handled = !button.IsEnabled;
            }
        }

        private void CtrlDragEnter(object sender, DragEventArgs e)
        {
            DropArea.IsHitTestVisible = true;
        }

        private void CtrlDragLeave(object sender, DragEventArgs e)
        {
            if (dragLeaveTimer == null)
            {
                // Fires once after 100 ms because the period is infinite; the callback runs on a
                // thread-pool thread, hence Dispatcher.Invoke before touching DropArea.
                dragLeaveTimer = new Timer(_ =>
                {
                    try
                    {
                        // Clearing the field lets the next DragLeave make a new timer.
                        Interlocked.Exchange(ref dragLeaveTimer, null)?.Dispose();
                    }
                    catch { }

                    Dispatcher.Invoke(() =>
                    {
                        if (!DropArea.IsDragging)
                        {
                            DropArea.IsHitTestVisible = false;
                        }
                    });
                }, null, 100, Timeout.Infinite);
            }
        }

        private void CtrlDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                DropArea.IsHitTestVisible = true;
                e.Handled = true;
            }
        }

        #endregion
    }
}
