// Stand-in for Telerik UI for WPF: theme, palette and resource key objects. They keep the values
// the program sets; the stand-in controls use the plain WPF look.
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public abstract class Theme
    {
    }

    public class FluentTheme : Theme
    {
    }

    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }
    }

    /// <summary>
    /// Keys under which a Fluent-themed element looks up its brushes.
    /// </summary>
    public static class FluentResourceKey
    {
        public static readonly ResourceKey AlternativeBrush = new ComponentResourceKey(typeof(FluentResourceKey), "AlternativeBrush");
    }

    public static class MaterialResourceKey
    {
        public static readonly ResourceKey PrimaryNormalBrush = new ComponentResourceKey(typeof(MaterialResourceKey), "PrimaryNormalBrush");
    }
}

namespace Telerik.Windows.Controls.FluentPalette
{
    /// <summary>
    /// The colours, opacity and font of the Fluent theme.
    /// </summary>
    public static class Palette
    {
        public static Color AccentColor { get; set; }
        public static Color AccentFocusedColor { get; set; }
        public static Color AccentMouseOverColor { get; set; }
        public static Color AccentPressedColor { get; set; }
        public static Color AlternativeColor { get; set; }
        public static Color BasicColor { get; set; }
        public static Color BasicSolidColor { get; set; }
        public static Color ComplementaryColor { get; set; }
        public static Color IconColor { get; set; }
        public static Color MainColor { get; set; }
        public static Color MarkerColor { get; set; }
        public static Color MarkerInvertedColor { get; set; }
        public static Color MarkerMouseOverColor { get; set; }
        public static Color MouseOverColor { get; set; }
        public static Color PressedColor { get; set; }
        public static Color PrimaryBackgroundColor { get; set; }
        public static Color PrimaryColor { get; set; }
        public static Color PrimaryMouseOverColor { get; set; }
        public static Color ReadOnlyBackgroundColor { get; set; }
        public static Color ReadOnlyBorderColor { get; set; }
        public static Color ValidationColor { get; set; }
        public static double InputOpacity { get; set; } = 1.0;
        public static FontFamily FontFamily { get; set; } = new FontFamily("Segoe UI");
    }
}

namespace Telerik.Windows.Controls.MaterialControls
{
    public static class ThemeEffectsHelper
    {
        public static bool IsAcrylicEnabled { get; set; } = true;
    }
}
