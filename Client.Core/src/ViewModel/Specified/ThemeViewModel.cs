/*
 * Theme entry whose Name is looked up from Key on each read and raised as changed on a language
 * change. Dispose removes the static event handler.
 */
using Client.Core.Model.Lang;

namespace Client.Core.ViewModel.Specified
{
    public sealed class ThemeViewModel : ViewModelBase, IDisposable
    {
        public ThemeViewModel(string name)
        {
            Key = name;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public string Key { get; }
        public string Name => LocalizedResources.GetString(Key);

        public void Dispose()
        {
            LocalizedResources.LanguageChanged -= LanguageChanged;
        }

        private void LanguageChanged(object? sender, EventArgs? e)
        {
            OnPropertyChanged(nameof(Name));
        }
    }
}
