/*
 * Base for items that build a WPF Inline, where CreateInline returns whatever OnCreateInline
 * produces, possibly null.
 */
namespace Client.Core.Model.Inlines
{
    using System.Windows.Documents;
    using System.Windows.Threading;
    using JetBrains.Annotations;

    internal abstract class InlineBase : IInlineItem
    {
        [CanBeNull]
        protected abstract Inline OnCreateInline();

        [CanBeNull]
        public Inline CreateInline()
        {
            Inline result = null;
            // CurrentDispatcher belongs to the calling thread, so Invoke runs synchronously and
            // result is set before returning.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                result = this.OnCreateInline();
            });

            return result;
        }
    }
}
