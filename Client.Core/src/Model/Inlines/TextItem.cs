/*
 * Inline item that wraps a fixed string and yields a new WPF Run from it each time one is
 * requested.
 */
using System.Windows.Documents;

namespace Client.Core.Model.Inlines;

internal class TextItem : InlineBase
{
    private readonly string text;

    public TextItem(string text)
    {
        this.text = text;
    }

    protected override Inline OnCreateInline()
    {
        return new Run(text);
    }
}
