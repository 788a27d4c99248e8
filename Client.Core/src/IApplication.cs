using Client.Core.ViewModel.Specified;

namespace Client.Core
{
    /// <summary>
    /// What the WPF application offers the view models: swapping the theme dictionaries.
    /// </summary>
    public interface IApplication
    {
        void ChangeTheme(ThemeViewModel newTheme, ThemeViewModel oldTheme);
    }
}
