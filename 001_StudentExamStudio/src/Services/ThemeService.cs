/*
 * Holds two fixed colour palettes and a table of base text sizes, and writes them into the WPF
 * application's shared resource dictionary under fixed keys. ApplyTheme picks one palette and
 * replaces every brush resource with a new solid brush of that palette's colour. ApplyFontScale
 * multiplies each base size by a factor clamped to 0.85–1.25 and stores the result under the same
 * size keys. Both public methods do nothing when no WPF Application exists, and they can be called
 * in any order, since each only overwrites its own keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace StudentExamStudio.Services
{
    /// <summary>
    /// Stateless apart from the read-only tables, so repeated calls always produce the same
    /// resources for the same arguments.
    /// </summary>
    public static class ThemeService
    {
        /// <summary>
        /// These are the values ApplyTheme recognises; only DarkTheme is actually compared, and
        /// every other string, including null or an unknown name, selects the light palette.
        /// </summary>
        public const string LightTheme = "Light";
        public const string DarkTheme = "Dark";
        /// <summary>
        /// Bounds for the factor in ApplyFontScale; a requested scale outside them is pulled to the
        /// nearer bound rather than rejected.
        /// </summary>
        private const double MinFontScale = 0.85;
        private const double MaxFontScale = 1.25;

        /// <summary>
        /// Unscaled sizes, in WPF device-independent units, keyed by the resource names the views
        /// read; ApplyFontScale always multiplies from these values, never from the current
        /// resources.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, double> BaseFontSizes =
            new Dictionary<string, double>
            {
                ["AppFontSize"] = 13,
                ["HeadingXLSize"] = 26,
                ["HeadingLGSize"] = 18,
                ["HeadingMDSize"] = 15,
                ["BodyTextSize"] = 13,
                ["CaptionTextSize"] = 11,
                ["LabelTextSize"] = 12
            };

        /// <summary>
        /// Colours are parsed from hex strings once, when the class is first used; a malformed
        /// string here would fail type initialisation rather than a single call. Both palettes
        /// carry exactly the same keys, so switching theme overwrites every brush the other palette
        /// set and leaves none behind.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Color> LightPalette =
            new Dictionary<string, Color>
            {
                ["AppBgBrush"] = (Color)ColorConverter.ConvertFromString("#F7FAFC"),
                ["SurfaceBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["SurfaceBorderBrush"] = (Color)ColorConverter.ConvertFromString("#E5E7EB"),
                ["PrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["PrimaryLightBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["PrimaryDarkBrush"] = (Color)ColorConverter.ConvertFromString("#00C46F"),
                ["AccentBrush"] = (Color)ColorConverter.ConvertFromString("#00C2A8"),
                ["AccentLightBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SuccessBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["DangerBrush"] = (Color)ColorConverter.ConvertFromString("#EF4444"),
                ["WarningBrush"] = (Color)ColorConverter.ConvertFromString("#F59E0B"),
                ["InfoBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SuccessBgBrush"] = (Color)ColorConverter.ConvertFromString("#ECFDF5"),
                ["SuccessBorderBrush"] = (Color)ColorConverter.ConvertFromString("#BBF7D0"),
                ["DangerBgBrush"] = (Color)ColorConverter.ConvertFromString("#FEF2F2"),
                ["DangerBorderBrush"] = (Color)ColorConverter.ConvertFromString("#FECACA"),
                ["WarningBgBrush"] = (Color)ColorConverter.ConvertFromString("#FFFBEB"),
                ["WarningBorderBrush"] = (Color)ColorConverter.ConvertFromString("#FDE68A"),
                ["InfoBgBrush"] = (Color)ColorConverter.ConvertFromString("#EFF6FF"),
                ["InfoBorderBrush"] = (Color)ColorConverter.ConvertFromString("#BFDBFE"),
                ["PrimaryLightBgBrush"] = (Color)ColorConverter.ConvertFromString("#E6FBF2"),
                ["PrimaryLightBorderBrush"] = (Color)ColorConverter.ConvertFromString("#A7F3D0"),
                ["SurfaceHoverBrush"] = (Color)ColorConverter.ConvertFromString("#F0FDF7"),
                ["SurfacePressedBrush"] = (Color)ColorConverter.ConvertFromString("#DDF8EC"),
                ["LogBgBrush"] = (Color)ColorConverter.ConvertFromString("#0F172A"),
                ["LogBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["LogTextBrush"] = (Color)ColorConverter.ConvertFromString("#F8FAFC"),
                ["LogIconBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SidebarBgBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["SidebarItemHoverBrush"] = (Color)ColorConverter.ConvertFromString("#F0FDF7"),
                ["SidebarItemActiveBrush"] = (Color)ColorConverter.ConvertFromString("#E6FBF2"),
                ["SidebarTextBrush"] = (Color)ColorConverter.ConvertFromString("#6B7280"),
                ["SidebarTextActiveBrush"] = (Color)ColorConverter.ConvertFromString("#00C46F"),
                ["SidebarAccentBarBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["ContentBgBrush"] = (Color)ColorConverter.ConvertFromString("#F7FAFC"),
                ["CardBgBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["CardBorderBrush"] = (Color)ColorConverter.ConvertFromString("#E5E7EB"),
                ["SeparatorBrush"] = (Color)ColorConverter.ConvertFromString("#E5E7EB"),
                ["TextPrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#1F2937"),
                ["TextSecondaryBrush"] = (Color)ColorConverter.ConvertFromString("#6B7280"),
                ["TextMutedBrush"] = (Color)ColorConverter.ConvertFromString("#9CA3AF"),
                ["TextOnPrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["InputBgBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["InputBorderBrush"] = (Color)ColorConverter.ConvertFromString("#E5E7EB"),
                ["InputFocusBorderBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["HeaderBgBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["HeaderBorderBrush"] = (Color)ColorConverter.ConvertFromString("#E5E7EB"),
                ["TableHeaderBrush"] = (Color)ColorConverter.ConvertFromString("#F8FAFC"),
                ["TableRowAltBrush"] = (Color)ColorConverter.ConvertFromString("#F1F5F9"),
                ["ActiveRowBrush"] = (Color)ColorConverter.ConvertFromString("#E6FBF2"),
                ["TransparentBrush"] = (Color)ColorConverter.ConvertFromString("#00FFFFFF")
            };

        /// <summary>
        /// Must keep the same key set as LightPalette; a key present only in one palette would keep
        /// its old colour after switching to the other.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Color> DarkPalette =
            new Dictionary<string, Color>
            {
                ["AppBgBrush"] = (Color)ColorConverter.ConvertFromString("#0F172A"),
                ["SurfaceBrush"] = (Color)ColorConverter.ConvertFromString("#1E293B"),
                ["SurfaceBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["PrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["PrimaryLightBrush"] = (Color)ColorConverter.ConvertFromString("#22E38E"),
                ["PrimaryDarkBrush"] = (Color)ColorConverter.ConvertFromString("#00C46F"),
                ["AccentBrush"] = (Color)ColorConverter.ConvertFromString("#00C2A8"),
                ["AccentLightBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SuccessBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["DangerBrush"] = (Color)ColorConverter.ConvertFromString("#F87171"),
                ["WarningBrush"] = (Color)ColorConverter.ConvertFromString("#FBBF24"),
                ["InfoBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SuccessBgBrush"] = (Color)ColorConverter.ConvertFromString("#12382D"),
                ["SuccessBorderBrush"] = (Color)ColorConverter.ConvertFromString("#00C46F"),
                ["DangerBgBrush"] = (Color)ColorConverter.ConvertFromString("#2A1517"),
                ["DangerBorderBrush"] = (Color)ColorConverter.ConvertFromString("#7F1D1D"),
                ["WarningBgBrush"] = (Color)ColorConverter.ConvertFromString("#2B2210"),
                ["WarningBorderBrush"] = (Color)ColorConverter.ConvertFromString("#8A4F00"),
                ["InfoBgBrush"] = (Color)ColorConverter.ConvertFromString("#15212B"),
                ["InfoBorderBrush"] = (Color)ColorConverter.ConvertFromString("#1D4ED8"),
                ["PrimaryLightBgBrush"] = (Color)ColorConverter.ConvertFromString("#12382D"),
                ["PrimaryLightBorderBrush"] = (Color)ColorConverter.ConvertFromString("#176B50"),
                ["SurfaceHoverBrush"] = (Color)ColorConverter.ConvertFromString("#263548"),
                ["SurfacePressedBrush"] = (Color)ColorConverter.ConvertFromString("#304158"),
                ["LogBgBrush"] = (Color)ColorConverter.ConvertFromString("#0B1120"),
                ["LogBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["LogTextBrush"] = (Color)ColorConverter.ConvertFromString("#F8FAFC"),
                ["LogIconBrush"] = (Color)ColorConverter.ConvertFromString("#38BDF8"),
                ["SidebarBgBrush"] = (Color)ColorConverter.ConvertFromString("#111827"),
                ["SidebarItemHoverBrush"] = (Color)ColorConverter.ConvertFromString("#1F2937"),
                ["SidebarItemActiveBrush"] = (Color)ColorConverter.ConvertFromString("#12382D"),
                ["SidebarTextBrush"] = (Color)ColorConverter.ConvertFromString("#94A3B8"),
                ["SidebarTextActiveBrush"] = (Color)ColorConverter.ConvertFromString("#22E38E"),
                ["SidebarAccentBarBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["ContentBgBrush"] = (Color)ColorConverter.ConvertFromString("#0F172A"),
                ["CardBgBrush"] = (Color)ColorConverter.ConvertFromString("#1E293B"),
                ["CardBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["SeparatorBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["TextPrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#F8FAFC"),
                ["TextSecondaryBrush"] = (Color)ColorConverter.ConvertFromString("#94A3B8"),
                ["TextMutedBrush"] = (Color)ColorConverter.ConvertFromString("#64748B"),
                ["TextOnPrimaryBrush"] = (Color)ColorConverter.ConvertFromString("#FFFFFF"),
                ["InputBgBrush"] = (Color)ColorConverter.ConvertFromString("#111827"),
                ["InputBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["InputFocusBorderBrush"] = (Color)ColorConverter.ConvertFromString("#00D97E"),
                ["HeaderBgBrush"] = (Color)ColorConverter.ConvertFromString("#1E293B"),
                ["HeaderBorderBrush"] = (Color)ColorConverter.ConvertFromString("#334155"),
                ["TableHeaderBrush"] = (Color)ColorConverter.ConvertFromString("#263548"),
                ["TableRowAltBrush"] = (Color)ColorConverter.ConvertFromString("#192436"),
                ["ActiveRowBrush"] = (Color)ColorConverter.ConvertFromString("#12382D"),
                ["TransparentBrush"] = (Color)ColorConverter.ConvertFromString("#00FFFFFF")
            };

        /// <summary>
        /// Applies the palette for the named theme, replacing all brush resources in one pass;
        /// calling it again with the same theme just installs fresh brushes of the same colours.
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            // Without a running Application there is no resource dictionary to write into, so the
            // call returns without changing anything.
            if (Application.Current == null)
            {
                return;
            }

            // Case-insensitive, so "dark" or "DARK" selects the dark palette; string.Equals with a
            // null theme returns false, which falls through to light.
            var palette = string.Equals(theme, DarkTheme, StringComparison.OrdinalIgnoreCase)
                ? DarkPalette
                : LightPalette;

            // Deconstructs each key/colour pair and writes it straight into
            // Application.Current.Resources, adding the key if absent or replacing the existing
            // entry.
            foreach (var (key, color) in palette)
            {
                SetBrushColor(key, color);
            }
        }

        /// <summary>
        /// Rescales every text-size resource by the given factor after clamping it.
        /// </summary>
        public static void ApplyFontScale(double scale)
        {
            if (Application.Current == null)
            {
                return;
            }

            // Example: 1.5 becomes 1.25, so HeadingXLSize is 26 × 1.25 = 32.5; 0.5 becomes 0.85,
            // so AppFontSize is 13 × 0.85 = 11.05. A NaN scale fails both comparisons in Clamp and
            // passes through unchanged.
            var safeScale = Clamp(scale, MinFontScale, MaxFontScale);
            foreach (var (key, baseSize) in BaseFontSizes)
            {
                // Computed from the base table each time, so calling with 1.2 and then 1.1 yields
                // 1.1 times the base, not a compounded 1.32. The value is stored as a boxed
                // double.
                Application.Current.Resources[key] = baseSize * safeScale;
            }
        }

        /// <summary>
        /// Relies on Application.Current being non-null; ApplyTheme checks this before calling.
        /// </summary>
        private static void SetBrushColor(string key, Color color)
        {
            // Installs a new brush instance instead of changing the colour of the existing one. In
            // WPF, elements that look the key up with DynamicResource pick up the new instance,
            // while StaticResource lookups keep the brush they resolved earlier.
            Application.Current.Resources[key] = new SolidColorBrush(color);
        }

        /// <summary>
        /// Assumes min is not greater than max; with the constants above, 0.85 and 1.25, that
        /// holds. Values equal to a bound are returned as they are.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }
    }
}
