/*
 * A question and answer pair stored as resource keys. The text is looked up on each read, and both
 * properties are raised as changed when the language changes, so bindings pick up the new text.
 * Dispose detaches the handler from the static event.
 */
using Client.Core.Model.Lang;

namespace Client.Core.ViewModel.Specified
{
    public sealed class QuestionItemViewModel : ViewModelBase, IDisposable
    {
        private readonly string questionKey;
        private readonly string answerKey;

        public QuestionItemViewModel(string question, string answer)
        {
            questionKey = question;
            answerKey = answer;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public string Question => LocalizedResources.GetString(questionKey);

        public string Answer => LocalizedResources.GetString(answerKey);

        public void Dispose()
        {
            LocalizedResources.LanguageChanged -= LanguageChanged;
        }

        private void LanguageChanged(object? sender, EventArgs? e)
        {
            OnPropertyChanged(nameof(Question));
            OnPropertyChanged(nameof(Answer));
        }
    }
}
