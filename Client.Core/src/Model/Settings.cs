/*
 * Holds the client's user settings: instance properties are saved to and loaded from an XML file
 * under the program data directory with XmlSerializer. Static properties keep per-user values in
 * the HKCU registry instead: the first-run flag, the Windows autorun entry and an installation ID.
 * Load returns defaults whenever the file is missing or cannot be read, and it applies the stored
 * language process-wide. Save writes the whole instance back and swallows any error. Every
 * instance setter raises PropertyChanged, and Protocol and Killswitch also raise their own events
 * with the new value.
 */
using System;
using System.IO;
using System.Linq;
using Client.Core.Model.Lang;
using Microsoft.Win32;
using SDK.Core;
using System.Windows;
using System.ComponentModel;
using SDK.Core.IPC;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

namespace Client.Core.Model
{
    /// <summary>
    /// XmlSerializer turns every public read/write instance property into an element. Static
    /// properties and events are left out, so the registry-backed values never reach settings.xml.
    /// </summary>
    [Serializable]
    public sealed class Settings : INotifyPropertyChanged
    {
        private const string UUID = "uuid";
        
        /// <summary>
        /// Per-user Run key; the value named after the app holds the executable path that Windows
        /// starts at logon.
        /// </summary>
        private const string AUTORUNPATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Registry value name for the first-run flag, kept as a DWORD under the app's own HKCU
        /// subkey.
        /// </summary>
        private const string FIRSTRUN = "FirstRun";
        
        /// <summary>
        /// Version is marked XmlIgnore, so this field reaches XML only as the string form exposed
        /// by VersionString.
        /// </summary>
        private System.Version version;
        private bool runMinimized;
        private bool showNotifications;
        private string lastCountry;
        private string theme;
        private string language;
        private Protocol protocol = Protocol.Auto;
        /// <summary>
        /// Defaults to null, so a fresh instance holds neither true nor false until a value is
        /// loaded or set.
        /// </summary>
        private bool? killswitch = null;
        /// <summary>
        /// Stays at 30 seconds when the XML file has no RequestTimeout element.
        /// </summary>
        private TimeSpan requestTimeout = TimeSpan.FromSeconds(30);
        
        public Settings()
        {
            // This goes through the setter, but no handlers can be attached yet during
            // construction, so nothing is notified.
            Protocol = Protocol.Auto;
        }
        
        public event EventHandler<ProtocolChangedEventArgs> ProtocolChanged;
        
        public event EventHandler<ValueEventArgs<bool?>> KillswitchChanged;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// A static initializer runs once, when the type is first used, so the registry is read, or
        /// written, at that moment.
        /// </summary>
        public static System.Guid InstallationUUID { get; } = CreateInstallationIdIfNecessary();

        public static string ProtocolHandlerPipeName { get; } = $"{GlobalSettings.AppName}_handler";
        
        private static readonly string PATH = Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "settings.xml");

        public static bool IsFirstRun
        {
            get
            {
                bool result = false;
                // The subkey is opened writable and created if absent, so even reading the flag
                // can create the subkey.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true)
                                         ?? Registry.CurrentUser.CreateSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true))
                {
                    if (key is not null)
                    {
                        // Only a DWORD equal to 1 counts as a first run; a missing value, another
                        // number or another type all give false.
                        if (key.GetValue(FIRSTRUN) is int firstRun)
                            result = firstRun == 1;
                    }

                    return result;
                }
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true)
                                         ?? Registry.CurrentUser.CreateSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true))
                {
                    if (value)
                    {
                        key.SetValue(FIRSTRUN, 1, RegistryValueKind.DWord);
                        return;
                    }
                    
                    // Clearing the flag deletes the value instead of writing 0, and does not throw
                    // when the value is already gone.
                    key.DeleteValue(FIRSTRUN, throwOnMissingValue: false);
                }
            }
        }

        public static bool RunOnWindowsLaunch
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(AUTORUNPATH, writable: true))
                    {
                        // The comparison is case-insensitive. If the entry is missing, val is null
                        // and never matches, so DeleteValue below throws on the missing value and
                        // the catch returns false.
                        var val = key.GetValue(GlobalSettings.AppName)?.ToString().ToUpperInvariant();
                        var exePath = System.Windows.Forms.Application.ExecutablePath.ToUpperInvariant();
                        // Reading has a side effect: an entry that points at a different path, for
                        // example after the executable has moved, is removed.
                        if (val != exePath)
                        {
                            key.DeleteValue(GlobalSettings.AppName);
                            return false;
                        }
                        return true;
                    }
                }
                catch
                {
                    // Any failure gives false, including a missing Run key, where key is null and
                    // GetValue throws.
                    return false;
                }
            }

            set
            {
                if (value)
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(AUTORUNPATH, writable: true))
                    {
                        // The setter has no try/catch, so a registry failure here propagates to
                        // the caller.
                        key.SetValue(GlobalSettings.AppName, System.Windows.Forms.Application.ExecutablePath);
                    }
                }
                else
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(AUTORUNPATH, writable: true))
                    {
                        // The check is needed because DeleteValue without the flag throws when the
                        // value does not exist.
                        if (key.GetValue(GlobalSettings.AppName) != null)
                        {
                            key.DeleteValue(GlobalSettings.AppName);
                        }
                    }
                }
            }
        }

        [XmlElement(ElementName = "Version")]
        public string VersionString
        {
            get
            {
                return this.version?.ToString();
            }
            set
            {
                if (value is not null)
                {
                    try
                    {
                        // A parseable string such as "1.2.3" becomes a Version; an invalid one
                        // such as "abc" is caught and stored as null, so a bad element does not
                        // make Load fail.
                        this.version = new(value);
                    }
                    catch
                    {
                        this.version = null;
                    }
                }
                else
                {
                    this.version = null;
                }
                // Version and VersionString share one field, so both names are raised and bindings
                // on either stay in step.
                this.OnPropertyChanged();
                this.OnPropertyChanged(nameof(Version));
            }
        }

        [XmlIgnore]
        public Version Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
                this.OnPropertyChanged();
                // Keeps bindings on the serialized string form current.
                this.OnPropertyChanged(nameof(VersionString));
            }
        }

        public TimeSpan RequestTimeout
        {
            get
            {
                return this.requestTimeout;
            }
            set
            {
                requestTimeout = value;
                this.OnPropertyChanged();
            }
        }

        public bool RunMinimized
        {
            get { return runMinimized; }
            set
            {
                runMinimized = value;
                this.OnPropertyChanged();
            }
        }

        public bool ShowNotifications
        {
            get { return showNotifications; }
            set
            {
                showNotifications = value;
                this.OnPropertyChanged();
            }
        }

        public string LastCountry
        {
            get { return lastCountry; }
            set
            {
                lastCountry = value;
                this.OnPropertyChanged();
            }
        }

        public string Theme
        {
            get
            {
                return this.theme;
            }
            set
            {
                this.theme = value;
                this.OnPropertyChanged();
            }
        }

        public string Language
        {
            get
            {
                return this.language;
            }
            set
            {
                this.language = value;
                this.OnPropertyChanged();
            }
        }

        public Protocol Protocol
        {
            get
            {
                return this.protocol;
            }
            set
            {
                var oldValue = this.protocol;
                this.protocol = value;
                // Raised on every assignment, even when the value is unchanged, and before
                // PropertyChanged; the old value is passed second.
                ProtocolChanged?.Invoke(this, new ProtocolChangedEventArgs(value, oldValue));
                this.OnPropertyChanged();
            }
        }

        public bool? Killswitch
        {
            get
            {
                return this.killswitch;
            }
            set
            {
                this.killswitch = value;
                // Raised on every assignment, null included, before PropertyChanged.
                KillswitchChanged?.Invoke(this, new ValueEventArgs<bool?>(value));
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Attempts to load the settings from disk. If no settings are found on disk the default settings are 
        /// returned.
        /// </summary>
        /// <returns>The Settings.</returns>
        public static Settings Load()
        {
            if (File.Exists(PATH))
            {
                try
                {
                    using (var reader = XmlReader.Create(PATH))
                    {
                        var serializer = new XmlSerializer(typeof(Settings));
                        // If the root does not deserialize to a Settings, defaults are used
                        // instead of null.
                        var instance = (serializer.Deserialize(reader) as Settings ?? new Settings());
                        // "ru" selects Russian and any other non-null code selects English; null
                        // leaves the current language as it is.
                        if (instance.Language != null)
                        {
                            // The stored language is applied process-wide as part of loading,
                            // before any caller sees the instance. It is stored as its ISO code.
                            LocalizedResources.ChangeLanguage(instance.Language == "ru" ? LocalizedResources.Settings.Language.Russian : LocalizedResources.Settings.Language.English);
                        }
                        return instance;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Reached both when the file is missing and when reading or parsing threw; the file
            // itself is left untouched.
            return new Settings();
        }
        
        public void Save()
        {
            try
            {
                // Creates the program data directory if needed, so the first save works on a fresh
                // install.
                string dir = Path.GetDirectoryName(Path.GetFullPath(PATH));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // XmlWriter.Create overwrites any existing file at PATH.
                using (var writer = XmlWriter.Create(PATH))
                {
                    var serializer = new XmlSerializer(typeof(Settings));
                    // Exceptions are swallowed below, so callers cannot tell whether the save
                    // succeeded.
                    serializer.Serialize(writer, this);
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On the first run when this is called it will generate a unique installation ID and save it to the
        /// installations registry folder found in HKCU/Software. The next time this is ran the installation
        /// ID will be loaded and returned instead of regenerated.
        /// </summary>
        /// <returns>The installation ID.</returns>
        private static Guid CreateInstallationIdIfNecessary()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true)
                                     ?? Registry.CurrentUser.CreateSubKey(GlobalSettings.RegistryCurrentUserSubKeyPath, true))
            {
                if (key is not null)
                {
                    // The ID is stored as a string and parsed back into a Guid here.
                    if (key.GetValue(UUID) as string is string savedId)
                        return new Guid(savedId);

                    var newId = Guid.NewGuid();
                    // RegistryKey.SetValue stores a Guid as its string form, which matches the
                    // string read above on later runs.
                    key.SetValue(UUID, newId);

                    return newId;
                }

                // Returned only when the subkey can be neither opened nor created.
                return Guid.Empty;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument and
        /// only the linked Version names are passed explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
