/*
 * Builds display values from single data-service entities, chosen by the Method property. It
 * yields the number or title part of a numbered document category, an agreement hint split into
 * text runs and links on its ATC codes, or the combined hint of a product and one of its packages.
 * The combined hint comes from lazy iterators that yield lines in a fixed order: product lines,
 * then the surcharge, the § 130b discount and the package lines. JoinLines puts these on separate
 * lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace ObnoNix.Converters
{
    public enum EntityConverterMethod
    {
        ProductPharmForm,
        ProductActiveComponents,
        ProductHintText,
        ProductHasDiscount130B,
        ProductBenefitAssessments,
        ProductPackageSize,
        ProductPackagePriceFixedColumnWidth,
        ProductPackagePricePatientPaymentAdd,
        ProductPackagePricePatientPaymentAddHintText,
        ProductPackagePriceDiscount130B,
        ProductPackageExtendedInformation,
        ProductBenefitAssessmentDateFrom,
        ItemDivisibility,
        ArvHintText,
        AmrHasFile,
        DocumentCategoryNamePart,
        ProductInformationCategoryTitle,
        Complex
    }

    public sealed class EntityConverter : ConverterBase<Entity, object, object>
    {
        /// <summary>
        /// A leading section number of a document category, as in "4.1 Anwendungsgebiete" or
        /// "1. Bezeichnung des Arzneimittels".
        /// </summary>
        private static readonly Regex CategoryNumberRegex = new Regex(@"^\s*(\d+(?:\.\d+)*)\.?\s+(.+)$");

        /// <summary>
        /// An ATC code of the fourth or fifth level in a hint text, as in "C10AA" or "C10AA01".
        /// </summary>
        private static readonly Regex AtcCodeRegex = new Regex(@"\b([A-Z]\d{2}[A-Z]{2}(?:\d{2})?)\b");

        public EntityConverterMethod Method { get; set; }

        public EntityConverter(EntityConverterMethod method)
        {
            Method = method;
        }

        /// <summary>
        /// Leaves Method at its default, ProductPharmForm, which Convert rejects with an exception,
        /// so Method must be set before the first conversion.
        /// </summary>
        public EntityConverter() { }

        /// <summary>
        /// Returns null when the value is not the entity type that the current method handles.
        /// Only ProductInformationCategoryTitle, ArvHintText and Complex are handled; any other Method value throws.
        /// </summary>
        public override object Convert(Entity value, object parameter)
        {
            switch (Method)
            {
                case EntityConverterMethod.ProductInformationCategoryTitle:

                    if (value is GalsavanDocumentCategory titleCategory)
                    {
                        // False gives the section number for the navigation's number column (null
                        // for an unnumbered category), true the title without the number.
                        return GetCategoryNamePart(titleCategory.Name, IsTrue(parameter));
                    }
                    break;

                case EntityConverterMethod.ArvHintText:

                    // The hint as inlines; each ATC code in it is a link whose parameter is the code.
                    if (value is GalsavanArv arv)
                    {
                        // Split with a capture group keeps the captured codes between the text
                        // pieces, so even indexes are plain text and odd ones are codes. Example:
                        // "siehe C10AA01 und C09" gives "siehe ", then "C10AA01" as a link, then "
                        // und C09", because C09 lacks the two letters. A null hint gives one empty
                        // run.
                        return AtcCodeRegex.Split(arv.HintText ?? "").Select((part, index) => index % 2 == 0 ? new Run(part) : (Inline)new Hyperlink(new Run(part)) { CommandParameter = part }).ToArray();
                    }
                    break;

                case EntityConverterMethod.Complex:

                    // The hint of a product row: the product's hints followed by those of the
                    // package given as context (or the reverse pairing), null when there are none.
                    if (value is GalsavanProduct complexProduct)
                    {
                        // A parameter that is not a package becomes null through as and
                        // contributes no package lines, so only the product hints remain.
                        return JoinLines(GetProductHints(complexProduct).Concat(GetPackageHintsWithPrices(parameter as GalsavanProductPackage)));
                    }
                    if (value is GalsavanProductPackage complexPackage)
                    {
                        return JoinLines(GetProductHints(parameter as GalsavanProduct).Concat(GetPackageHintsWithPrices(complexPackage)));
                    }
                    break;

                default:
                    throw new InvalidEnumArgumentException();
            }

            return null;
        }

        /// <summary>
        /// OTX is tested first, so a product flagged both ways is labelled OTX. A null product or
        /// one with neither flag gives null.
        /// </summary>
        internal static string GetOtcLabel(GalsavanProduct currentProduct)
        {
            if (currentProduct?.IsOtx == true)
            {
                return "OTX";
            }
            if (currentProduct?.IsOtc == true)
            {
                return "OTC";
            }
            return null;
        }

        /// <summary>
        /// Nothing is read from the product until the sequence is enumerated, and the order of the
        /// yields is the order of lines in the joined hint.
        /// </summary>
        private static IEnumerable<string> GetProductHints(GalsavanProduct product)
        {
            if (product == null)
            {
                yield break;
            }

            // Only the two labels produce a line; null from GetOtcLabel matches no case.
            switch (GetOtcLabel(product))
            {
                case "OTX": yield return "OTX: nicht verschreibungspflichtig, nach Anlage I ausnahmsweise verordnungsfähig"; break;
                case "OTC": yield return "OTC: nicht verschreibungspflichtig"; break;
            }
            if (product.DispensingType == GalsavanDispensingType.BTM)
                yield return "Betäubungsmittel: BtM-Rezept erforderlich";
            if (product.IsThalidomide)
                yield return "Thalidomid-Analogon: T-Rezept erforderlich";
            if (product.IsLifestyle)
                yield return "Lifestyle-Arzneimittel: von der Verordnung zu Lasten der GKV ausgeschlossen";
            if (product.IsNegative)
                yield return "Negativliste: nicht zu Lasten der GKV verordnungsfähig";
            if (product.IsPriscus)
                yield return "PRISCUS-Liste: potenziell inadäquat für ältere Patienten";
            if (product.IsMedicineProduct)
                yield return product.IsMedicineProductException ? "Medizinprodukt: verordnungsfähig (Anlage V)" : "Medizinprodukt";
            if (product.IsVaccine)
                yield return "Impfstoff";
            if (product.IsBandage)
                yield return "Verbandmittel";
            if (product.IsDiGA)
                yield return "Digitale Gesundheitsanwendung (DiGA)";
            if (product.TransfusionLaw.HasValue)
                yield return "Dokumentationspflicht nach Transfusionsgesetz";
            if (product.IsPriceUvP)
                yield return "Preis: unverbindliche Preisempfehlung des Herstellers";
            // Entries of type None are skipped; the AMR text follows a colon, trimmed, only when
            // it is not blank.
            foreach (GalsavanAmr amr in product.Amr.Where(amr => amr.Type != GalsavanAmrType.None))
                yield return "AM-RL " + amr.Type.GetDescription() + (amr.Text.IsNullOrWhiteSpace() ? string.Empty : ": " + amr.Text.Trim());
            // Agreement entries without a hint text add no line.
            foreach (GalsavanArv arv in product.Arv.Where(arv => !arv.HintText.IsNullOrWhiteSpace()))
                yield return "Arzneimittelvereinbarung: " + arv.HintText.Trim();
            if (!product.HintText.IsNullOrWhiteSpace())
                yield return product.HintText.Trim();
        }

        private static IEnumerable<string> GetPackageHints(GalsavanProductPackage package)
        {
            if (package == null)
            {
                yield break;
            }

            if (package.IsSample)
                yield return "Ärztemuster";
            if (package.IsOtherProductForWoundTreatment)
                yield return "Sonstiges Produkt zur Wundbehandlung";
            // A single package or a count of zero gives no bundle line; a count of 3 gives a line
            // naming 3 single packages.
            if (package.PackageItemCount > 1)
                yield return "Bündelpackung aus " + package.PackageItemCount + " Einzelpackungen";
            if (!package.PriceComparisonGroup2.IsNullOrWhiteSpace())
                yield return "Preisvergleichsgruppe: " + package.PriceComparisonGroup2.Trim();
            // A missing associated package counts as category None and suppresses this line, as
            // does a house-list flag that is not true.
            GalsavanHaevgCategory category = package.AssociatedProductPackageThin?.HaevgCategory ?? GalsavanHaevgCategory.None;
            if (category != GalsavanHaevgCategory.None)
                yield return "HÄVG-Kategorie: " + category.GetDescription();
            if (package.AssociatedProductPackageThin?.ComputedIsHouseList == true)
                yield return "In der Hausliste";
        }

        private static IEnumerable<string> GetPackageHintsWithPrices(GalsavanProductPackage package)
        {
            // A null package skips the surcharge lookup, and the lifted comparison below is false
            // for a null package, so a missing package yields no lines at all.
            string paymentAddHint = package == null ? null : GetPatientPaymentAddHint(package);
            if (paymentAddHint != null)
                yield return paymentAddHint;
            if (package?.PriceDiscount130B > 0)
                yield return "Rabatt nach § 130b SGB V: " + FormatPrice(package.PriceDiscount130B);
            foreach (string hint in GetPackageHints(package))
                yield return hint;
        }

        private static string GetPatientPaymentAddHint(GalsavanProductPackage package)
        {
            // The negated comparison treats null, zero and negative amounts alike as no surcharge.
            if (!(package.PricePatientPaymentAdd > 0))
            {
                return null;
            }
            return "Der Preis liegt " + FormatPrice(package.PricePatientPaymentAdd) + " über dem Festbetrag. Diese Mehrkosten trägt der Patient zusätzlich zur gesetzlichen Zuzahlung.";
        }

        /// <summary>
        /// Splits a category name into its leading section number and the rest. A name without a
        /// number has no number part, and its title part is the whole name.
        /// </summary>
        private static string GetCategoryNamePart(string name, bool title)
        {
            if (name == null)
            {
                return null;
            }
            // Example: "4.1 Anwendungsgebiete" gives number "4.1" and title "Anwendungsgebiete".
            // "1. Bezeichnung des Arzneimittels" gives "1", because the optional dot is consumed
            // outside the group.
            Match match = CategoryNumberRegex.Match(name);
            if (!match.Success)
            {
                // A name that is only a number, such as "4.1", also fails to match, because text
                // must follow whitespace; its title part is the trimmed name.
                return title ? name.Trim() : null;
            }
            return title ? match.Groups[2].Value.Trim() : match.Groups[1].Value;
        }

        private static string FormatPrice(decimal? price)
        {
            // Both the surcharge and the § 130b discount go through here, so both prices share one
            // format.
            return GalsavanConvert.NumberToString(price, true) + " €";
        }

        private static string JoinLines(IEnumerable<string> lines)
        {
            // Lines are separated by Environment.NewLine, so the line breaks follow the platform.
            return string.Join(Environment.NewLine, lines).ToNullIfEmpty();
        }

        private static bool IsTrue(object parameter)
        {
            // A bool is taken as is. A string counts only when bool.TryParse, which ignores case,
            // reads it as true, so null, "1" or "yes" give false.
            return parameter is bool flag ? flag : parameter is string text && bool.TryParse(text, out bool parsed) && parsed;
        }
    }
}
