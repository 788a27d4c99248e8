/*
 * Text item shown as a clickable link: the inline built by TextItem is wrapped in a Hyperlink
 * bound to the given command, which may be null and then leaves a link with no action.
 */
namespace Client.Core.Model.Inlines
{
    using System.Windows.Documents;
    using System.Windows.Input;
    using JetBrains.Annotations;

    internal sealed class HyperlinkItem : TextItem
    {
        private readonly ICommand command;

        public HyperlinkItem([NotNull] string text, [CanBeNull] ICommand command) : base(text)
        {
            this.command = command;
        }

        protected override Inline OnCreateInline() => new Hyperlink(base.OnCreateInline())
        {
            Command = this.command
        };
    }
}
