/*
 * Applies the visual theme. Initialize selects the Telerik Fluent theme, copies GalsavanColors
 * values into its palette, makes the embedded Heebo font the default for text, and forces standard
 * popup alignment. It also subscribes to system parameter changes so that the alignment is applied
 * again later.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.FluentPalette;
using Telerik.Windows.Controls.MaterialControls;

namespace ObnoNix.UI
{
	public static class GalsavanTheme
	{
		public static void Initialize()
		{
			StyleManager.ApplicationTheme = new FluentTheme();
			RadRibbonWindow.IsWindowsThemeEnabled = false;
			ThemeEffectsHelper.IsAcrylicEnabled = false;

			Palette.AccentColor = GalsavanColors.MainColor;
			Palette.AccentFocusedColor = GalsavanColors.MainColor;
			Palette.AccentMouseOverColor = GalsavanColors.MainColorL1;
			Palette.AccentPressedColor = GalsavanColors.MainColorD1;
			Palette.AlternativeColor = GalsavanColors.SolidGray15;
			Palette.BasicColor = GalsavanColors.Gray3;
			Palette.BasicSolidColor = GalsavanColors.SolidGray13;
			Palette.ComplementaryColor = GalsavanColors.SolidGray13;
			Palette.IconColor = GalsavanColors.Gray13;
			Palette.MainColor = GalsavanColors.Gray2;
			Palette.MarkerColor = Colors.Black;
			Palette.MarkerInvertedColor = Colors.White;
			Palette.MarkerMouseOverColor = Colors.Black;
			Palette.MouseOverColor = GalsavanColors.Gray3;
			Palette.PressedColor = GalsavanColors.Gray5;
			Palette.PrimaryBackgroundColor = Colors.White;
			Palette.PrimaryColor = Colors.White;
			Palette.PrimaryMouseOverColor = Colors.White;
			Palette.ReadOnlyBackgroundColor = GalsavanColors.Gray1;
			Palette.ReadOnlyBorderColor = GalsavanColors.SolidGray13;
			Palette.ValidationColor = GalsavanColors.Red;
			Palette.InputOpacity = 1.0;

			Palette.FontFamily = GetFont("Heebo");
			// OverrideMetadata accepts only one override per type, so a second call to Initialize
			// throws here.
			TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(Palette.FontFamily));
			System.Windows.Controls.TextBlock.FontFamilyProperty.OverrideMetadata(typeof(System.Windows.Controls.TextBlock), new FrameworkPropertyMetadata(Palette.FontFamily));
			EnsureStandardPopupAlignment();
			// A settings change can refresh the cached alignment, so the handler resets it again.
			SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
		}

		public static FontFamily GetFont(String name)
		{
			// The family name follows the '#' in the resource path, so "Heebo" resolves to that
			// family in the assembly's resources/Fonts folder.
			return new FontFamily(new Uri("pack://application:,,,"), "/ObnoNix;component/resources/Fonts/#" + name);
		}

		private static void SystemParameters_StaticPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			EnsureStandardPopupAlignment();
		}

		private static void EnsureStandardPopupAlignment()
		{
			try
			{
				// True means the system opens menus to the left of their item. Writing false into
				// the private cached field makes popups open to the right.
				if (SystemParameters.MenuDropAlignment)
				{
					FieldInfo menuDropAlignmentFieldInfo = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
					// If the private field is missing, GetField returns null and the write is
					// skipped; other failures are swallowed by the empty catch.
					menuDropAlignmentFieldInfo?.SetValue(null, false);
				}
			}
			catch
			{
			}
		}
	}
}
