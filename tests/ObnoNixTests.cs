using System;
using System.Globalization;
using ObnoNix;
using Xunit;
using ZalvoVel.Extensions;

namespace Galsavan.Tests
{
    /// <summary>
    /// The number, currency, year and house-number rules of GalsavanConvert, which the converters
    /// and address screens call. The converters themselves implement WPF's IValueConverter and
    /// cannot load off Windows.
    /// </summary>
    public class ObnoNixTests
    {
        [Fact]
        public void NumberToString_WritesGermanNumbersWhateverTheCulture()
        {
            // The culture is restored in finally, so a failing assert does not leave en-US for
            // later tests on this thread.
            CultureInfo previous = CultureInfo.CurrentCulture;
            try
            {
                foreach (string culture in new[] { "de-DE", "en-US" })
                {
                    // en-US uses a dot as its decimal separator, and the expected commas show that
                    // the output ignores it.
                    CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(culture);
                    // With true a decimal keeps two places (3.5 → "3,50") and an integer gets
                    // none; false drops trailing zeros (2.50 → "2,5").
                    Assert.Equal("3,50", GalsavanConvert.NumberToString(3.5m, true));
                    Assert.Equal("12", GalsavanConvert.NumberToString(12, true));
                    Assert.Equal("2,5", GalsavanConvert.NumberToString(2.50m, false));
                    Assert.Equal("0,25", GalsavanConvert.NumberToString(0.25d, false));
                    GalsavanConvert.ExtractHouseNumber("Hauptstr. 12a", out string street, out string houseNumber);
                    Assert.Equal(("Hauptstr.", "12a"), (street, houseNumber));
                    // A string with a decimal comma is not an integer, so the conversion gives
                    // null in either culture.
                    Assert.Null("12,5".ToInt32OrNull());
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void NumberToString_NullGivesNull_OtherTypesThrow()
        {
            Assert.Null(GalsavanConvert.NumberToString(null, true));
            Assert.Throws<NotSupportedException>(() => GalsavanConvert.NumberToString("3,5", false));
            // A double with the flag true throws, though a double with false is converted above.
            Assert.Throws<NotSupportedException>(() => GalsavanConvert.NumberToString(3.5d, true));
        }

        [Fact]
        public void ToFullYear_PutsTwoDigitYearsIntoTheRightCentury()
        {
            int currentYear = DateTime.Now.Year % 100;

            // Two-digit years up to the current one land in the 2000s and the next one in the
            // 1900s. For example, with a year ending in 25, 25 gives 2025 and 26 gives 1926.
            Assert.Equal(2000 + currentYear, GalsavanConvert.ToFullYear(currentYear));
            // Skipped when the year ends in 99, since 100 is not a two-digit year.
            if (currentYear < 99)
                Assert.Equal(1900 + currentYear + 1, GalsavanConvert.ToFullYear(currentYear + 1));
            // Four-digit years pass through unchanged.
            Assert.Equal(1999, GalsavanConvert.ToFullYear(1999));
            Assert.Null(GalsavanConvert.ToFullYear(null));
        }

        /// <summary>
        /// A letter suffix or a slash range stays part of the number; without a number houseNumber
        /// is null, and null input gives two nulls.
        /// </summary>
        [Theory]
        [InlineData("Hauptstr. 12a", "Hauptstr.", "12a")]
        [InlineData("Am Markt 3a/5", "Am Markt", "3a/5")]
        [InlineData("Hauptstraße", "Hauptstraße", null)]
        [InlineData(null, null, null)]
        public void ExtractHouseNumber_SplitsStreetAndNumber(string input, string expectedStreet, string expectedNumber)
        {
            GalsavanConvert.ExtractHouseNumber(input, out string street, out string houseNumber);

            Assert.Equal(expectedStreet, street);
            Assert.Equal(expectedNumber, houseNumber);
        }
    }
}
