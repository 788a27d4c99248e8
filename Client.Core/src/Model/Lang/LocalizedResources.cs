/*
 * Looks up UI strings by key in the WPF application resources and switches the UI language by
 * swapping XAML resource dictionaries. The English and Russian dictionaries are loaded once from
 * relative paths under a shared folder and then reused. ChangeLanguage removes every merged
 * dictionary from that folder, installs the chosen one with English beneath it as a fallback, and
 * raises LanguageChanged. GetString reads whatever the current merged dictionaries provide. The
 * nested static classes hold only string keys for GetString, grouped by screen or feature, with
 * values that mirror the class path, such as "Error.Feedback.EmailEmpty".
 */
using System;
using System.Globalization;
using System.Windows;


namespace Client.Core.Model.Lang;
public static class LocalizedResources
{
    /// <summary>
    /// These are created once by the static initializer. The paths they use are compile-time
    /// constants, so declaring them further down causes no ordering problem. The same two instances
    /// are reinserted on every language switch, so each XAML file is loaded only once.
    /// </summary>
    private static readonly ResourceDictionary RuDictionary = new ResourceDictionary { Source = new Uri(SourceRu, UriKind.Relative) };
    private static readonly ResourceDictionary EnDictionary = new ResourceDictionary { Source = new Uri(SourceEn, UriKind.Relative) };

    /// <summary>
    /// Prefix shared by both language paths; ChangeLanguage uses it to find the dictionaries to
    /// remove.
    /// </summary>
    private const string BaseSourcePath = "Resources/Styles/Lang/";
    private const string SourceEn = "Resources/Styles/Lang/En.xaml";
    private const string SourceRu = "Resources/Styles/Lang/Ru.xaml";

    /// <summary>
    /// Raised with a null sender only after the dictionaries are swapped, so handlers that call
    /// GetString already see the new language.
    /// </summary>
    public static event EventHandler LanguageChanged;

    /// <summary>
    /// Returns the resource's ToString() text. When the key is absent, or the value's ToString()
    /// gives null, it returns the key itself, so a missing "Error.Default" is shown as
    /// "Error.Default".
    /// </summary>
    public static string GetString(string key)
    {
        if (Application.Current.Resources.Contains(key))
            return Application.Current.Resources[key].ToString() ?? key ?? string.Empty;

        return key ?? string.Empty;
    }

    public static void ChangeLanguage(string language)
    {
        ResourceDictionary? dictionary = null;

        Application app = Application.Current;
        // Removes every merged dictionary whose Source starts with the language folder, compared
        // case-sensitively under the invariant culture. The i-- keeps the index on the item that
        // shifts into the freed slot, so two adjacent matches such as En.xaml followed by Ru.xaml
        // are both removed.
        for (var i = 0; i < app.Resources.MergedDictionaries.Count; i++)
        {
            var source = app.Resources.MergedDictionaries[i].Source.OriginalString;
            if (source.StartsWith(BaseSourcePath, false, CultureInfo.InvariantCulture))
            {
                app.Resources.MergedDictionaries.RemoveAt(i--);
            }
        }

        dictionary = GetLanguageDictionary(language);

        // In WPF, merged dictionaries added later win lookups. Inserting the chosen dictionary and
        // then English at index 0 gives the order [En, chosen, ...]. Keys in the chosen language
        // override English, English supplies any keys the chosen one lacks, and dictionaries
        // further along still take precedence over both.
        app.Resources.MergedDictionaries.Insert(0, dictionary);

        // When English is chosen, it is inserted only once.
        if (dictionary != EnDictionary)
            app.Resources.MergedDictionaries.Insert(0, EnDictionary);

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Compares against Settings.Language.Russian, which resolves to this class's nested Settings
    /// with value "Settings.Language.Russian". Any other string, including null, selects English.
    /// </summary>
    private static ResourceDictionary GetLanguageDictionary(string language)
    {
        return language switch
        {
            Settings.Language.Russian => RuDictionary,
            _ => EnDictionary,
        };
    }

    /// <summary>
    /// Keys for error texts. These are separate from same-named keys in nested groups, such as
    /// SwitchingProtocol.Cancel, so each can be translated on its own.
    /// </summary>
    public static class Error
    {
        public const string BadInitError = "Error.BadInitError";
        public const string Cancel = "Error.Cancel";
        public const string Close = "Error.Close";
        public const string Default = "Error.Default";
        public const string EmailNotConfirmed = "Error.EmailNotConfirmed";
        public const string Header = "Error.Header";
        public const string MessageSuccessfullySent = "Error.MessageSuccessfullySent";
        public const string NoInternetConnection = "Error.NoInternetConnection";
        public const string NoServersForLocation = "Error.NoServersForLocation";
        public const string NoVpnLocation = "Error.NoVpnLocation";
        public const string OSVersion = "Error.OSVersion";
        public const string SendingReport = "Error.SendingReport";
        public const string SendReport = "Error.SendReport";

        /// <summary>
        /// The StillHappens keys come in three separate parts (first, sign-in link and last), each
        /// looked up on its own.
        /// </summary>
        public const string BackendServerUnavailable = "Error.BackendServerUnavailable";
        public const string SignInAgainPls = "Error.SignInAgainPls";
        public const string SignUpAgainPls = "Error.SignUpAgainPls";
        public const string StillHappensFirstPart = "Error.StillHappensFirstPart";
        public const string StillHappensSignInLinkPart = "Error.StillHappensSignInLinkPart";
        public const string StillHappensLastPart = "Error.StillHappensLastPart";
        public const string StopVpnFailed = "Error.StopVpnFailed";
        public const string TryAgain = "Error.TryAgain";
        public const string TryAgainLater = "Error.TryAgainLater";
        public const string VpnServiceDown = "Error.VpnServiceDown";

        /// <summary>
        /// Keys under the "Error.Feedback." prefix, distinct from the top-level Feedback class,
        /// whose keys lack the "Error." part.
        /// </summary>
        public static class Feedback
        {
            public const string AttachFileIssue = "Error.Feedback.AttachFileIssue";
            public const string EmailEmpty = "Error.Feedback.EmailEmpty";
            public const string EmailInvalid = "Error.Feedback.EmailInvalid";
            public const string InvalidFileType = "Error.Feedback.InvalidFileType";
            public const string MaxFileSize = "Error.Feedback.MaxFileSize";
            public const string MessageEmpty = "Error.Feedback.MessageEmpty";
            public const string NotAFile = "Error.Feedback.NotAFile";
            public const string SubjectEmpty = "Error.Feedback.SubjectEmpty";
            public const string TooMuchFiles = "Error.Feedback.TooMuchFiles";
        }

        public static class InactiveSubscription
        {
            public const string Message = "Error.InactiveSubscription.Message";
            public const string PlanBtn = "Error.InactiveSubscription.PlanBtn";
            public const string SwitchUserBtn = "Error.InactiveSubscription.SwitchUserBtn";
            public const string Title = "Error.InactiveSubscription.Title";
        }

        public static class SwitchingProtocol
        {
            public const string Cancel = "Error.SwitchingProtocol.Cancel";
            public const string Description = "Error.SwitchingProtocol.Description";
            public const string Switch = "Error.SwitchingProtocol.Switch";
            public const string Title = "Error.SwitchingProtocol.Title";
        }

        public static class Trial
        {
            public const string Message = "Error.Trial.Message";
            public const string Skip = "Error.Trial.Skip";
            public const string StartTrial = "Error.Trial.StartTrial";
            public const string Title = "Error.Trial.Title";
        }

        /// <summary>
        /// Tunnel has no keys of its own, only the NotAllowed group, so its keys carry the prefix
        /// "Error.Tunnel.NotAllowed.".
        /// </summary>
        public static class Tunnel
        {
            public static class NotAllowed
            {
                public const string ChangeLocation = "Error.Tunnel.NotAllowed.ChangeLocation";
                public const string Description = "Error.Tunnel.NotAllowed.Description";
            }
        }

        public static class UpdateApplication
        {
            public const string Title = "Error.UpdateApplication.Title";
            public const string Message = "Error.UpdateApplication.Message";
        }
    }

    /// <summary>
    /// Size-unit keys from bytes to terabytes. KB maps to "Dimension.kB" with a lowercase k, so a
    /// dictionary entry keyed "Dimension.KB" would not be found.
    /// </summary>
    public static class Dimension
    {
        public const string B = "Dimension.B";
        public const string GB = "Dimension.GB";
        public const string KB = "Dimension.kB";
        public const string MB = "Dimension.MB";
        public const string TB = "Dimension.TB";
    }

    /// <summary>
    /// One nested class per FAQ entry, each holding a Question key and an Answer key.
    /// </summary>
    public static class Faq
    {
        public static class DoYouKeepLogs
        {
            public const string Answer = "Faq.DoYouKeepLogs.Answer";
            public const string Question = "Faq.DoYouKeepLogs.Question";
        }

        public static class HowDoesItWork
        {
            public const string Answer = "Faq.HowDoesItWork.Answer";
            public const string Question = "Faq.HowDoesItWork.Question";
        }

        public static class Trust
        {
            public const string Answer = "Faq.Trust.Answer";
            public const string Question = "Faq.Trust.Question";
        }

        public static class WhatIsVpn
        {
            public const string Answer = "Faq.WhatIsVpn.Answer";
            public const string Question = "Faq.WhatIsVpn.Question";
        }
    }

    /// <summary>
    /// Renaming a constant is harmless, but changing its string value needs the same key change in
    /// the language XAML files. Otherwise GetString falls back to showing the key.
    /// </summary>
    public static class Feedback
    {
        public const string EmailTextBoxWatermark = "Feedback.EmailTextBoxWatermark";
        public const string Header = "Feedback.Header";
        public const string Info = "Feedback.Info";
        public const string MessasgeTextBoxWatermark = "Feedback.MessasgeTextBoxWatermark";
        public const string ReportProblem = "Feedback.ReportProblem";
        public const string SendButtonContent = "Feedback.SendButtonContent";
        public const string SendingButtonContent = "Feedback.SendingButtonContent";
        public const string SendSuggestion = "Feedback.SendSuggestion";
    }

    public static class FilePicker
    {
        public const string AttachButtonContent = "FilePicker.AttachButtonContent";
        public const string AttachButtonLabel = "FilePicker.AttachButtonLabel";
    }

    /// <summary>
    /// Update is a nested group with its own "General.Update." prefix.
    /// </summary>
    public static class General
    {
        public const string CancelConnecting = "General.CancelConnecting";
        public const string Close = "General.Close";
        public const string Connect = "General.Connect";
        public const string Disconnect = "General.Disconnect";
        public const string Exit = "General.Exit";
        public const string Minimize = "General.Minimize";
        public const string Ok = "General.Ok";
        public const string SignIn = "General.SignIn";
        public const string SignUp = "General.SignUp";
        public const string Connecting = "General.Connecting";
        public const string Disconnecting = "General.Disconnecting";
        public static class Update
        {
            public const string Message = "General.Update.Message";
            public const string Button = "General.Update.Button";
        }
    }

    public static class LocationSelector
    {
        public const string CancelButtonContent = "LocationSelector.CancelButtonContent";
        public const string Header = "LocationSelector.Header";
    }

    public static class Logout
    {
        public const string Cancel = "Logout.Cancel";
        public const string Description = "Logout.Description";
        public const string Ok = "Logout.Ok";
        public const string Title = "Logout.Title";
    }

    public static class Menu
    {
        public const string GoToMyAccount = "Menu.GoToMyAccount";
        public const string LogOut = "Menu.LogOut";
    }

    /// <summary>
    /// Killswitch nests one more level for its Message keys, giving keys such as
    /// "Notifications.Killswitch.Message.Activated".
    /// </summary>
    public static class Notifications
    {
        public const string Connected = "Notifications.Connected";
        public const string Disconnected = "Notifications.Disconnected";

        public static class Killswitch
        {
            public const string Title = "Notifications.Killswitch.Title";

            public static class Message
            {
                public const string Activated = "Notifications.Killswitch.Message.Activated";
                public const string Deactivated = "Notifications.Killswitch.Message.Deactivated";
            }
        }

        public static class Service
        {
            public const string Down = "Notifications.Service.Down";
            public const string Up = "Notifications.Service.Up";
        }
    }

    public static class SelectProtocol
    {
        public const string Description = "SelectProtocol.Description";
        public const string SaveButtonLabel = "SelectProtocol.SaveButtonLabel";
        public const string Title = "SelectProtocol.Title";
    }

    /// <summary>
    /// The Language members also serve as language identifiers, because ChangeLanguage compares its
    /// argument with Settings.Language.Russian.
    /// </summary>
    public static class Settings
    {
        public const string ColorTheme = "Settings.ColorTheme";
        public const string Header = "Settings.Header";
        public const string RunOnWindowsLaunch = "Settings.RunOnWindowsLaunch";
        public const string ShowNotifications = "Settings.ShowNotifications";
        public const string StartMinimized = "Settings.StartMinimized";
        public const string VPNProtocolLabel = "Settings.VPNProtocolLabel";

        public static class CyreTro
        {
            public const string Description = "Settings.CyreTro.Description";
            public const string Title = "Settings.CyreTro.Title";
        }

        public static class Killswitch
        {
            public const string Label = "Settings.Killswitch.Label";
            public const string Description = "Settings.Killswitch.Description";
        }

        /// <summary>
        /// Passing English, Label or any other value to ChangeLanguage selects the English
        /// dictionary through the default branch.
        /// </summary>
        public static class Language
        {
            public const string Label = "Settings.Language.Label";
            public const string English = "Settings.Language.English";
            public const string Russian = "Settings.Language.Russian";
        }

        public static class Theme
        {
            public const string Light = "Settings.Theme.Light";
            public const string Dark = "Settings.Theme.Dark";
        }

        public static class Wireguard
        {
            public const string Description = "Settings.Wireguard.Description";
            public const string Title = "Settings.Wireguard.Title";
        }
    }

    /// <summary>
    /// Tray keys stay separate from the similarly named General keys, so each set can be worded
    /// independently.
    /// </summary>
    public static class TrayMenuItem
    {
        public const string Close = "TrayMenuItem.Close";
        public const string Connect = "TrayMenuItem.Connect";
        public const string Connecting = "TrayMenuItem.Connecting";
        public const string Disconnect = "TrayMenuItem.Disconnect";
        public const string Disconnecting = "TrayMenuItem.Disconnecting";
        public const string Open = "TrayMenuItem.Open";
    }

    /// <summary>
    /// Keys under the "Vpn." prefix, looked up through GetString like the rest. A key missing from
    /// both dictionaries is shown as its own text.
    /// </summary>
    public static class Vpn
    {
        public const string ChooseLocation = "Vpn.ChooseLocation";
        public const string Download = "Vpn.Download";
        public const string Insecure = "Vpn.Insecure";
        public const string Secure = "Vpn.Secure";
        public const string Upload = "Vpn.Upload";
        public const string YourIP = "Vpn.YourIP";
    }

    /// <summary>
    /// Single key; if neither language dictionary is merged, GetString shows "Window.Title" itself.
    /// </summary>
    public static class Window
    {
        public const string Title = "Window.Title";
    }
}
