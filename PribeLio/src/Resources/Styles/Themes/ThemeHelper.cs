using System;
using System.Collections.Generic;
using System.Windows;

namespace PribeLio.Resources.Styles.Themes
{
    /// <summary>
    /// The theme dictionaries of each theme key, in the same order for every theme, so
    /// App.ChangeTheme can swap them by position. The Uris are the ones App.xaml merges.
    /// </summary>
    public static class ThemeHelper
    {
        public static Dictionary<string, List<ResourceDictionary>> Dictionaries { get; } = new()
        {
            ["Settings.Theme.Light"] = [new ResourceDictionary { Source = new Uri("Resources/Styles/Themes/Light.xaml", UriKind.Relative) }],
            ["Settings.Theme.Dark"] = [new ResourceDictionary { Source = new Uri("Resources/Styles/Themes/Dark.xaml", UriKind.Relative) }],
        };
    }
}
