/*
 * Central palette of application colors as static Color fields, most of them parsed from hex
 * strings through GalsavanConvert.StringToColor when the class is first used. Color families pair
 * a base color with L and D variants. There are also a translucent black ramp, an opaque gray ramp
 * and a few colors built directly from bytes. GalsavanTheme reads several of these fields to set
 * the Telerik palette.
 */
using System.Windows.Media;

namespace ObnoNix.UI
{
	public static class GalsavanColors
	{

		/// <summary>
		/// Static readonly fields are set in order when the type is first touched. A malformed
		/// string makes ColorConverter throw, which then surfaces as a TypeInitializationException
		/// on any access to the class.
		/// </summary>
		public static readonly Color MainColor = GalsavanConvert.StringToColor("#6eb5b2");
		/// <summary>
		/// In this family the L variants are lighter than the base and the D variants darker, and
		/// each step moves further away.
		/// </summary>
		public static readonly Color MainColorL1 = GalsavanConvert.StringToColor("#bad9d4");
		public static readonly Color MainColorL2 = GalsavanConvert.StringToColor("#d3e7e4");
		public static readonly Color MainColorD1 = GalsavanConvert.StringToColor("#4d9a9d");
		public static readonly Color MainColorD2 = GalsavanConvert.StringToColor("#317276");
		/// <summary>
		/// The gray subfamily follows the same scheme around its own base, with L steps lighter and
		/// D steps darker.
		/// </summary>
		public static readonly Color MainColorGray = GalsavanConvert.StringToColor("#575756");
		public static readonly Color MainColorGrayL1 = GalsavanConvert.StringToColor("#c4c5c5");
		public static readonly Color MainColorGrayL2 = GalsavanConvert.StringToColor("#e4e4e4");
		public static readonly Color MainColorGrayD1 = GalsavanConvert.StringToColor("#4a4a4a");
		public static readonly Color MainColorGrayD2 = GalsavanConvert.StringToColor("#3d3d3c");

		/// <summary>
		/// Six-digit strings give opaque colors, read as red, green and blue pairs.
		/// </summary>
		public static readonly Color Red = GalsavanConvert.StringToColor("#c00a17");
		public static readonly Color RedL1 = GalsavanConvert.StringToColor("#cb593e");
		public static readonly Color RedL2 = GalsavanConvert.StringToColor("#d98a6f");
		public static readonly Color RedL3 = GalsavanConvert.StringToColor("#eabf99");
		public static readonly Color RedD1 = GalsavanConvert.StringToColor("#a21514");
		public static readonly Color RedD2 = GalsavanConvert.StringToColor("#88150d");
		public static readonly Color RedD3 = GalsavanConvert.StringToColor("#6b1606");
		/// <summary>
		/// The last D entry of red, green, blue and orange is a pure, fully saturated color and
		/// does not continue the graded steps: RedD4 has red at 0xff and no green or blue.
		/// </summary>
		public static readonly Color RedD4 = GalsavanConvert.StringToColor("#ff0000");

		/// <summary>
		/// Green, blue, yellow and orange repeat the red layout of three L and three D steps, and
		/// some have extra saturated entries.
		/// </summary>
		public static readonly Color Green = GalsavanConvert.StringToColor("#a5c576");
		public static readonly Color GreenL1 = GalsavanConvert.StringToColor("#bbd396");
		public static readonly Color GreenL2 = GalsavanConvert.StringToColor("#dce7c5");
		public static readonly Color GreenL3 = GalsavanConvert.StringToColor("#e8f0dd");
		public static readonly Color GreenD1 = GalsavanConvert.StringToColor("#84a365");
		public static readonly Color GreenD2 = GalsavanConvert.StringToColor("#62895a");
		public static readonly Color GreenD3 = GalsavanConvert.StringToColor("#4c6945");
		/// <summary>
		/// GreenD4 and GreenD5 are both pure greens, with the green channel at 0x80 and 0xff.
		/// </summary>
		public static readonly Color GreenD4 = GalsavanConvert.StringToColor("#008000");
		public static readonly Color GreenD5 = GalsavanConvert.StringToColor("#00ff00");

		public static readonly Color Blue = GalsavanConvert.StringToColor("#5090ca");
		public static readonly Color BlueL1 = GalsavanConvert.StringToColor("#84adde");
		public static readonly Color BlueL2 = GalsavanConvert.StringToColor("#b7d2f0");
		public static readonly Color BlueL3 = GalsavanConvert.StringToColor("#e0ebf9");
		public static readonly Color BlueD1 = GalsavanConvert.StringToColor("#3f76a8");
		public static readonly Color BlueD2 = GalsavanConvert.StringToColor("#345e86");
		public static readonly Color BlueD3 = GalsavanConvert.StringToColor("#114465");
		public static readonly Color BlueD4 = GalsavanConvert.StringToColor("#0066ff");

		/// <summary>
		/// Yellow has no saturated extra entry and ends at YellowD3.
		/// </summary>
		public static readonly Color Yellow = GalsavanConvert.StringToColor("#fde600");
		public static readonly Color YellowL1 = GalsavanConvert.StringToColor("#fff062");
		public static readonly Color YellowL2 = GalsavanConvert.StringToColor("#fff493");
		public static readonly Color YellowL3 = GalsavanConvert.StringToColor("#fff9c8");
		public static readonly Color YellowD1 = GalsavanConvert.StringToColor("#ebd200");
		public static readonly Color YellowD2 = GalsavanConvert.StringToColor("#d3b60d");
		public static readonly Color YellowD3 = GalsavanConvert.StringToColor("#b29310");

		public static readonly Color Orange = GalsavanConvert.StringToColor("#f79900");
		public static readonly Color OrangeL1 = GalsavanConvert.StringToColor("#f7b846");
		public static readonly Color OrangeL2 = GalsavanConvert.StringToColor("#f9cc74");
		public static readonly Color OrangeL3 = GalsavanConvert.StringToColor("#fce3a9");
		public static readonly Color OrangeD1 = GalsavanConvert.StringToColor("#d98d00");
		public static readonly Color OrangeD2 = GalsavanConvert.StringToColor("#ba7b08");
		public static readonly Color OrangeD3 = GalsavanConvert.StringToColor("#94640a");
		public static readonly Color OrangeD4 = GalsavanConvert.StringToColor("#ff8000");

		/// <summary>
		/// Eight-digit strings are read as alpha, then red, green and blue. This ramp is therefore
		/// black at rising opacity, starting at 0x08 and stepping by 0x10.
		/// </summary>
		public static readonly Color Gray0 = GalsavanConvert.StringToColor("#08000000");
		public static readonly Color Gray1 = GalsavanConvert.StringToColor("#10000000");
		public static readonly Color Gray2 = GalsavanConvert.StringToColor("#20000000");
		public static readonly Color Gray3 = GalsavanConvert.StringToColor("#30000000");
		public static readonly Color Gray4 = GalsavanConvert.StringToColor("#40000000");
		public static readonly Color Gray5 = GalsavanConvert.StringToColor("#50000000");
		public static readonly Color Gray6 = GalsavanConvert.StringToColor("#60000000");
		public static readonly Color Gray7 = GalsavanConvert.StringToColor("#70000000");
		/// <summary>
		/// Gray8 has alpha 0x80, 128 of 255, so it is about half opaque; over white it shows as a
		/// mid gray.
		/// </summary>
		public static readonly Color Gray8 = GalsavanConvert.StringToColor("#80000000");
		public static readonly Color Gray9 = GalsavanConvert.StringToColor("#90000000");
		public static readonly Color Gray10 = GalsavanConvert.StringToColor("#a0000000");
		public static readonly Color Gray11 = GalsavanConvert.StringToColor("#b0000000");
		public static readonly Color Gray12 = GalsavanConvert.StringToColor("#c0000000");
		public static readonly Color Gray13 = GalsavanConvert.StringToColor("#d0000000");
		public static readonly Color Gray14 = GalsavanConvert.StringToColor("#e0000000");
		public static readonly Color Gray15 = GalsavanConvert.StringToColor("#f0000000");

		/// <summary>
		/// Opaque grays with equal channels, stepping like the translucent ramp, so SolidGray3 is
		/// 0x30 on each channel. The same index gives a dark solid gray here but only a faint
		/// translucent black above.
		/// </summary>
		public static readonly Color SolidGray0 = GalsavanConvert.StringToColor("#080808");
		public static readonly Color SolidGray1 = GalsavanConvert.StringToColor("#101010");
		public static readonly Color SolidGray2 = GalsavanConvert.StringToColor("#202020");
		public static readonly Color SolidGray3 = GalsavanConvert.StringToColor("#303030");
		public static readonly Color SolidGray4 = GalsavanConvert.StringToColor("#404040");
		public static readonly Color SolidGray5 = GalsavanConvert.StringToColor("#505050");
		public static readonly Color SolidGray6 = GalsavanConvert.StringToColor("#606060");
		public static readonly Color SolidGray7 = GalsavanConvert.StringToColor("#707070");
		public static readonly Color SolidGray8 = GalsavanConvert.StringToColor("#808080");
		public static readonly Color SolidGray9 = GalsavanConvert.StringToColor("#909090");
		public static readonly Color SolidGray10 = GalsavanConvert.StringToColor("#a0a0a0");
		public static readonly Color SolidGray11 = GalsavanConvert.StringToColor("#b0b0b0");
		public static readonly Color SolidGray12 = GalsavanConvert.StringToColor("#c0c0c0");
		public static readonly Color SolidGray13 = GalsavanConvert.StringToColor("#d0d0d0");
		public static readonly Color SolidGray14 = GalsavanConvert.StringToColor("#e0e0e0");
		public static readonly Color SolidGray15 = GalsavanConvert.StringToColor("#f0f0f0");


		/// <summary>
		/// These colors are built directly from byte channels without string parsing, and FromRgb
		/// sets alpha to 255.
		/// </summary>
		public static readonly Color LinkColor = Color.FromRgb(0x30, 0x60, 0xc0);
		public static readonly Color LinkMouseOverColor = Color.FromRgb(0x30, 0x70, 0xb0);
		public static readonly Color LinkVisitedColor = Color.FromRgb(0x64, 0x00, 0x96);
		/// <summary>
		/// FromArgb takes alpha first, so PopupBackground has alpha 0x40, 64 of 255, and is about a
		/// quarter opaque.
		/// </summary>
		public static readonly Color PopupBackground = Color.FromArgb(0x40, 0x29, 0x38, 0x44);

		/// <summary>
		/// Opaque light tints, one for each prescription kind named in the field.
		/// </summary>
		public static readonly Color PrescriptionInsured = Color.FromRgb(0xfc, 0xdd, 0xcf);
		public static readonly Color PrescriptionPrivate = Color.FromRgb(0xd4, 0xe6, 0xef);
		public static readonly Color PrescriptionGreen = Color.FromRgb(0xd9, 0xea, 0xd9);
		public static readonly Color PrescriptionNarcotic = Color.FromRgb(0xff, 0xfa, 0xc2);
		public static readonly Color PrescriptionThalidomide = Color.FromRgb(0xfc, 0xdd, 0xdf);
		public static readonly Color PrescriptionElectronic = Color.FromRgb(0xf7, 0xf7, 0xf7);
	}
}
