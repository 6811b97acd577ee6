/*
 * Switches the WPF colour palette by replacing the theme resource dictionary in the application's
 * merged dictionaries with either the light or the dark colours file.
 */
using System;
using System.Linq;
using System.Windows;

namespace ImapBackupTool.UI.Services
{
    public static class ThemeManager
    {
        private const string LightColorsUri = "Styles/Colors.xaml";
        private const string DarkColorsUri = "Styles/ColorsDark.xaml";

        public static void Apply(string theme)
        {
            var application = Application.Current;
            if (application == null)
                return;

            var merged = application.Resources.MergedDictionaries;
            // Only the first matching dictionary is removed; any further matches stay merged.
            var existing = merged.FirstOrDefault(IsThemeDictionary);
            if (existing != null)
                merged.Remove(existing);

            // Any value other than "Dark", ignoring case, including null, selects the light
            // colours.
            var uri = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)
                ? DarkColorsUri
                : LightColorsUri;
            // Inserting at index 0 lets dictionaries merged later, which win WPF resource lookups,
            // still override these colours.
            merged.Insert(0, new ResourceDictionary
            {
                Source = new Uri(uri, UriKind.Relative)
            });
        }

        private static bool IsThemeDictionary(ResourceDictionary dictionary)
        {
            var source = dictionary.Source?.OriginalString ?? string.Empty;
            // Both suffixes are needed because "ColorsDark.xaml" does not end with "Colors.xaml";
            // any other source ending in either name, such as "MyColors.xaml", also counts as a
            // theme dictionary.
            return source.EndsWith("Colors.xaml", StringComparison.OrdinalIgnoreCase)
                || source.EndsWith("ColorsDark.xaml", StringComparison.OrdinalIgnoreCase);
        }
    }
}
