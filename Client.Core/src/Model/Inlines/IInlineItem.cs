using System.Windows.Documents;

namespace Client.Core.Model.Inlines
{
    /// <summary>
    /// A piece of an error message that becomes one inline of a TextBlock.
    /// </summary>
    public interface IInlineItem
    {
        Inline CreateInline();
    }
}
