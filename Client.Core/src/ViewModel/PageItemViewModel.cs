using System.Windows;
using Client.Core.Controls;
using Microsoft.Extensions.Logging;

namespace Client.Core.ViewModel
{
    /// <summary>
    /// One entry of the side menu: the icon shown in the menu and the page it opens. The page is
    /// null when its control key was not registered.
    /// </summary>
    public sealed class PageItemViewModel : ViewModel
    {
        public PageItemViewModel(UIElement icon, PageControl? page)
            : base(typeof(ILogger<PageItemViewModel>))
        {
            Icon = icon;
            Page = page;
        }

        public UIElement Icon { get; }

        public PageControl? Page { get; }
    }
}
