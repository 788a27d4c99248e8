/*
 * Subject entry whose Text is looked up from Key on each read and raised as changed on a language
 * change. Dispose removes the static event handler.
 */
using Client.Core.Model.Lang;

namespace Client.Core.ViewModel.Specified
{
    public sealed class SubjectViewModel : ViewModelBase, IDisposable
    {
        public SubjectViewModel(string textKey)
        {
            Key = textKey;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public string Key { get; }
        public string Text => LocalizedResources.GetString(Key);

        public void Dispose()
        {
            LocalizedResources.LanguageChanged -= LanguageChanged;
        }

        private void LanguageChanged(object? sender, EventArgs? e)
        {
            OnPropertyChanged(nameof(Text));
        }
    }
}
