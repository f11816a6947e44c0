/*
 * Switches the WPF application's colour palette between light and dark by replacing one merged
 * resource dictionary, and merges the shared style dictionary once. Initialize applies the
 * starting palette and the styles without raising ThemeChanged. SetTheme and Toggle replace the
 * palette and notify subscribers only when the theme actually changes. If there is no current
 * Application, the dictionary steps do nothing but Current is still updated.
 */
using System;
using System.Linq;
using System.Windows;

namespace PstViewer.Themes
{
    public static class ThemeManager
    {
        /// <summary>
        /// Each palette this class loads gets this key set to true, so IsColorDictionary can find
        /// and remove it later even if its Source isn't recognised.
        /// </summary>
        private const string ColorsDictionaryTag = "ColorsPalette";

        public static AppTheme Current { get; private set; } = AppTheme.Light;

        public static event Action<AppTheme>? ThemeChanged;

        public static void Initialize(AppTheme startingTheme = AppTheme.Light)
        {
            ApplyPaletteOnly(startingTheme);
            EnsureStylesMerged();
            // Current is set after applying, so Initialize applies the palette even when the
            // starting theme equals the default, whereas SetTheme returns early on an equal theme.
            Current = startingTheme;
        }

        public static void Toggle()
            => SetTheme(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);

        public static void SetTheme(AppTheme theme)
        {
            // Returning on an equal theme means ThemeChanged is never raised without a real
            // change.
            if (theme == Current)
            {
                return;
            }

            ApplyPaletteOnly(theme);
            Current = theme;
            ThemeChanged?.Invoke(theme);
        }

        private static void ApplyPaletteOnly(AppTheme theme)
        {
            var app = System.Windows.Application.Current;
            if (app is null)
            {
                return;
            }

            var merged = app.Resources.MergedDictionaries;
            // ToList takes a snapshot of the matches before removal, because removing items while
            // enumerating the live collection would throw.
            foreach (var existing in merged.Where(IsColorDictionary).ToList())
            {
                merged.Remove(existing);
            }

            var source = theme == AppTheme.Dark
                ? "Themes/Colors.Dark.xaml"
                : "Themes/Colors.Light.xaml";
            var dict = new ResourceDictionary { Source = new Uri(source, UriKind.Relative) };
            dict[ColorsDictionaryTag] = true;
            // The palette is put at the front of the merged list, ahead of the styles dictionary
            // that EnsureStylesMerged appends.
            merged.Insert(0, dict);
        }

        private static void EnsureStylesMerged()
        {
            var app = System.Windows.Application.Current;
            if (app is null)
            {
                return;
            }

            var merged = app.Resources.MergedDictionaries;
            if (merged.Any(dictionary => IsSource(dictionary, "Themes/Styles.xaml")))
            {
                return;
            }

            merged.Add(new ResourceDictionary { Source = new Uri("Themes/Styles.xaml", UriKind.Relative) });
        }

        private static bool IsColorDictionary(ResourceDictionary dictionary)
            => dictionary.Contains(ColorsDictionaryTag)
               || IsSource(dictionary, "Themes/Colors.Light.xaml")
               || IsSource(dictionary, "Themes/Colors.Dark.xaml");

        /// <summary>
        /// Compares the end of the URI's original text case-insensitively, after turning
        /// backslashes into forward slashes; dictionaries without a Source never match.
        /// </summary>
        private static bool IsSource(ResourceDictionary dictionary, string relativeSource)
            => dictionary.Source != null
               && dictionary.Source.OriginalString.Replace("\\", "/").EndsWith(relativeSource, StringComparison.OrdinalIgnoreCase);
    }
}
