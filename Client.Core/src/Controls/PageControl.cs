using System.Windows.Controls;

namespace Client.Core.Controls
{
    /// <summary>
    /// Base of the pages shown by the pages host. Reset is called each time the page is opened.
    /// </summary>
    public abstract class PageControl : UserControl
    {
        public abstract void Reset();
    }
}
