/*
 * Represents a country by its two-letter code, with an optional icon and a location of type T.
 * Name and FullName are looked up on each read; for example, "DE" reads "Countries.DE.Name". They
 * are raised as changed on every language change.
 */
using System.Windows;
using Client.Core.Model.Lang;

namespace Client.Core.ViewModel.Specified
{
    public sealed class CountryViewModel<T> : ViewModelBase, ICountryViewModel
    {
        public CountryViewModel(string code2) : this(code2, null)
        {
        }

        /// <summary>
        /// Copies the code and the same icon element from baseCountry, then attaches the given
        /// location.
        /// </summary>
        public CountryViewModel(CountryViewModel<T> baseCountry, T location) : this(baseCountry.Alfa2, baseCountry.Icon)
        {
            Location = location;
        }

        public CountryViewModel(string code2, UIElement? icon)
        {
            Alfa2 = code2;
            Icon = icon;
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        public string Alfa2 { get; set; }

        public string Name => LocalizedResources.GetString("Countries." + Alfa2 + ".Name");

        public string FullName => LocalizedResources.GetString("Countries." + Alfa2 + ".FullName");

        public UIElement? Icon { get; set; }

        public T Location { get; set; }

        private void LanguageChanged(object? sender, EventArgs? e)
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(FullName));
        }
    }
}
