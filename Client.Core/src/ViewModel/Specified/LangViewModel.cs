/*
 * A language option whose Name is the localized text for Key. Name is raised as changed whenever
 * the language changes. Dispose detaches the handler from the static LanguageChanged event, which
 * otherwise keeps the instance reachable.
 */
using Client.Core.Model.Lang;

namespace Client.Core.ViewModel.Specified
{
    public sealed class LangViewModel : ViewModelBase, IDisposable
    {
        public LangViewModel(string key, string iso)
        {
            Key = key;
            ISO = iso;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public string Key { get; }
        public string ISO { get; }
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
