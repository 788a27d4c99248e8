/*
 * Lets the user edit the saved settings: theme, language, protocol, kill switch, start-up and
 * notification options. Each setter writes to the shared Settings object and saves it at once. The
 * constructor checks the stored theme and language against the lists offered, moving an old theme
 * value over to the new key form. The protocol list comes from TokenStorage entitlements, and the
 * selected protocol is kept either inside that list or on SoftEther, which stands for the
 * automatic choice. Change events from the Settings object and from TokenStorage are turned into
 * notices for this object's own property names, and Dispose removes those handlers.
 */
using Client.Core.Model;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.DependencyInjection;
using SDK.Core.IPC;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Client.Core.ViewModel
{
    public sealed class SettingsViewModel : ViewModel
    {
        private readonly Settings settings;
        private readonly TokenStorage tokenStorage;
        private ThemeViewModel activeTheme;
        private LangViewModel activeLanguage;

        public SettingsViewModel(Settings settings) : base(typeof(Microsoft.Extensions.Logging.ILogger<SettingsViewModel>))
        {
            this.settings = settings;

            Themes =
            [
                new ThemeViewModel("Settings.Theme.Light"),
                    new ThemeViewModel("Settings.Theme.Dark")
            ];
            // Pre-setting the field means the ActiveTheme assignment below does nothing when the
            // light theme is picked, because the equality check returns early. ChangeTheme is
            // called only for the dark theme.
            activeTheme = Themes[0];

            var theme =
                Themes.FirstOrDefault(p => p.Key == this.settings.Theme);

            // Lookup is by Key first, then by Name. A stored value that matches only a Name is
            // rewritten to that theme's Key and saved. A value that matches neither falls back to
            // the first theme without saving.
            if (theme == null)
            {
                theme = Themes.FirstOrDefault(p => p.Name == this.settings.Theme);

                if (theme != null)
                {
                    // this is here because had to change value in the settings 
                    // Theme = "Settings.Theme.Light" instead of "Light"? OR "Settings.Theme.Dark" instead of "Dark"
                    this.settings.Theme = theme.Key;
                    this.settings.Save();
                }
                else
                {
                    theme = activeTheme;
                }
            }
            ActiveTheme = theme;

            Languages =
            [
                new LangViewModel("Settings.Language.English", "en"),
                    new LangViewModel("Settings.Language.Russian", "ru")
            ];
            activeLanguage = Languages[0];
            // With no stored language, the OS culture is used: "ru" on a Russian system selects
            // Russian. Codes not in the list, such as "de", fall back to English. Because the
            // field was pre-set to English, choosing English saves its ISO code but does not call
            // ChangeLanguage.
            ActiveLanguage = Languages.FirstOrDefault(p => p.ISO == (this.settings?.Language ?? CultureInfo.CurrentCulture.TwoLetterISOLanguageName)) ?? activeLanguage;

            tokenStorage = ServiceProvider.GetRequiredService<TokenStorage>();
            // Entitlement changes recheck that the selected protocol is still allowed. See
            // ProtocolsCollectionChanged.
            tokenStorage.EntitelementsChanged += ProtocolsCollectionChanged;
            // The token storage changes the protocols on the load and callback threads, under a
            // lock on the collection; the list takes the same lock.
            BindingOperations.EnableCollectionSynchronization(Protocols, Protocols);
            SelectProtocolCommand = new DelegateCommand(SelectProtocol);

            // The crash report records the starting tunnel here. SettingsProtocolChanged keeps it
            // current after that.
            CrashReportProvider.ReportData.Tunnel = this.settings.Protocol.ToString();

            this.settings.ProtocolChanged += SettingsProtocolChanged;
            this.settings.PropertyChanged += SettingsPropertyChanged;
        }




        /// <summary>
        /// Select protocol command
        /// </summary>
        public ICommand SelectProtocolCommand { get; }

        /// <summary>
        /// Gets the currently entitled protocols
        /// </summary>
        public ObservableCollection<Protocol> Protocols => tokenStorage.Entitelements;

        /// <summary>
        /// Gets or sets the current selected protocol. Also applies the fallback protocol selection when <see cref="Protocols"/> doesn't contain the setting.
        /// </summary>
        public Protocol SelectedProtocol
        {
            get
            {
                // When signed in, the getter can write: a stored protocol that is not entitled is
                // replaced with SoftEther and saved as a side effect of reading it. When signed
                // out, the stored value is returned unchecked.
                if (tokenStorage.IsSignedIn)
                {
                    // Validate the setting
                    if (settings.Protocol != Protocol.SoftEther && Protocols.Contains(settings.Protocol))
                        return settings.Protocol;

                    if (settings.Protocol != Protocol.SoftEther)
                        SelectedProtocol = Protocol.SoftEther;
                }

                return settings.Protocol;
            }
            set
            {
                // An unchanged value returns early, which avoids a needless save. The setter
                // raises no notice itself; notices for this property come from the ProtocolChanged
                // and PropertyChanged handlers.
                if (settings.Protocol == value)
                    return;

                settings.Protocol = value;
                settings.Save();
            }
        }

        public bool IsAutoProtocol
        {
            get => settings.Protocol == Protocol.SoftEther;
            // Turning this off stores the best protocol TokenStorage reports rather than the last
            // manual choice. It saves on every assignment, even when the value has not changed.
            set
            {
                // If true set to soft ether, if false set to the best allowed protocol
                settings.Protocol = value ? Protocol.SoftEther : tokenStorage.GetBestProtocol();
                settings.Save();
                OnPropertyChanged(nameof(IsAutoProtocol));
            }
        }

        public ObservableCollection<ThemeViewModel> Themes { get; }
        public ThemeViewModel ActiveTheme
        {
            get => activeTheme;
            set
            {
                // A null value or the current theme is ignored. ChangeTheme gets the new and old
                // themes before the field is updated, so it can swap their resources.
                if (activeTheme == value || value == null) return;

                (Application.Current as IApplication)?.ChangeTheme(value, activeTheme);
                activeTheme = value;

                settings.Theme = value.Key;
                settings.Save();
                OnPropertyChanged(nameof(ActiveTheme));
            }
        }
        public ObservableCollection<LangViewModel> Languages { get; }
        public LangViewModel ActiveLanguage
        {
            get => activeLanguage;
            set
            {
                if (value == null) return;

                // The ISO code is saved even when the active item does not change. ChangeLanguage
                // is given the item's Key, not its ISO code.
                if (settings.Language != value.ISO)
                {
                    settings.Language = value.ISO;
                    settings.Save();
                }

                if (activeLanguage != value)
                {
                    activeLanguage = value;
                    LocalizedResources.ChangeLanguage(value.Key);
                    OnPropertyChanged(nameof(ActiveLanguage));
                }
            }
        }
        public bool Killswitch
        {
            // A stored null counts as off.
            get => settings.Killswitch ?? false;
            set
            {
                settings.Killswitch = value;
                settings.Save();
                OnPropertyChanged(nameof(Killswitch));
            }
        }
        public bool RunOnWindowsLunch
        {
            get => Settings.RunOnWindowsLaunch;
            set
            {
                Settings.RunOnWindowsLaunch = value;
                settings.Save();
                OnPropertyChanged(nameof(RunOnWindowsLunch));
            }
        }
        public bool RunMinimized
        {
            get
            {
                // On a first run the option is forced to false and the first-run flag is cleared.
                // PagesViewModel.Initialize reads this value to decide whether to hide the main
                // window.
                if (Settings.IsFirstRun)
                {
                    settings.RunMinimized = false;
                    settings.Save();
                    Settings.IsFirstRun = false;
                }

                return settings.RunMinimized;
            }
            set
            {
                settings.RunMinimized = value;
                settings.Save();
                OnPropertyChanged(nameof(RunMinimized));
            }
        }
        public bool ShowNotifications
        {
            get => settings.ShowNotifications;
            set
            {
                settings.ShowNotifications = value;
                settings.Save();
                OnPropertyChanged(nameof(ShowNotifications));
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // There is no disposed flag here, so the handlers are removed and the items
                // disposed on each call with disposing set.
                tokenStorage.EntitelementsChanged -= ProtocolsCollectionChanged;
                settings.ProtocolChanged -= SettingsProtocolChanged;
                settings.PropertyChanged -= SettingsPropertyChanged;
                foreach (var language in Languages)
                    language.Dispose();
                foreach (var theme in Themes)
                    theme.Dispose();
            }

            base.Dispose(disposing);
        }

        private void SettingsProtocolChanged(object sender, ProtocolChangedEventArgs e)
        {
            // ToString gives the enum member name, which is what the crash report records.
            CrashReportProvider.ReportData.Tunnel = e.Protocol.ToString();
            OnPropertyChanged(nameof(SelectedProtocol));
        }

        private void SelectProtocol(object param)
        {
            // A parameter that is not a Protocol, such as null, is ignored.
            if (param is Protocol p)
                SelectedProtocol = p;
        }

        /// <summary>
        /// Protocols collection has changed. Make sure things are valid.
        /// </summary>
        private void ProtocolsCollectionChanged(object sender, EventArgs e)
        {
            // Make sure the selected one is still valid.
            if (SelectedProtocol != Protocol.SoftEther && !Protocols.Contains(SelectedProtocol))
            {
                // This covers the signed-out case as well, where the getter does not check. For
                // example, stored protocol X with X removed from the entitlements becomes
                // SoftEther and is saved.
                SelectedProtocol = Protocol.SoftEther;
            }

            OnPropertyChanged(nameof(Protocols));
            OnPropertyChanged(nameof(SelectedProtocol));
        }

        private void SettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps Settings property names to this object's property names. Names with no case
            // produce no notice.
            switch (e.PropertyName)
            {
                case nameof(Settings.Language):
                    OnPropertyChanged(nameof(ActiveLanguage));
                    break;
                case nameof(Settings.Killswitch):
                    OnPropertyChanged(nameof(Killswitch));
                    break;
                case nameof(Settings.RunMinimized):
                    OnPropertyChanged(nameof(RunMinimized));
                    break;
                case nameof(Settings.ShowNotifications):
                    OnPropertyChanged(nameof(ShowNotifications));
                    break;
                case nameof(Settings.Theme):
                    OnPropertyChanged(nameof(ActiveTheme));
                    break;
                // Both properties are derived from the stored protocol, so both are refreshed.
                case nameof(Settings.Protocol):
                    OnPropertyChanged(nameof(SelectedProtocol));
                    OnPropertyChanged(nameof(IsAutoProtocol));
                    break;
            }
        }
    }
}
