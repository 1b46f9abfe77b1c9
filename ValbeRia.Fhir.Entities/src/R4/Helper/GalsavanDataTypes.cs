using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.Base;

namespace ValbeRia.Fhir.Entities.R4.Helper
{
    /// <summary>
    /// FHIR HumanName.
    /// </summary>
    public class GalsavanHumanName : GalsavanEntity
    {
        [JsonProperty("prefix")]
        public string Title { get; set; }

        [JsonProperty("given")]
        public ObservableCollection<string> FirstNames { get; set; } = new ObservableCollection<string>();

        [JsonProperty("family")]
        public string LastName { get; set; }

        /// <summary>Namenszusatz (e.g. "Freiherr").</summary>
        [JsonProperty("suffix")]
        public string NameAddition { get; set; }

        /// <summary>Vorsatzwort (e.g. "von").</summary>
        [JsonProperty("vorsatzwort")]
        public string PrefixWord { get; set; }

        /// <summary>
        /// Only null counts as unset here, so an empty Title or LastName makes the name non-empty.
        /// First names that are all null or empty still count as empty, and so does a null
        /// collection, since the setter accepts null.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Title == null && LastName == null && NameAddition == null && PrefixWord == null && (FirstNames == null || FirstNames.All(string.IsNullOrEmpty));
    }

    /// <summary>
    /// FHIR Address.
    /// </summary>
    public class GalsavanAddress : GalsavanEntity
    {
        [JsonProperty("streetName")]
        public string Street { get; set; }

        [JsonProperty("houseNumber")]
        public string HouseNumber { get; set; }

        [JsonProperty("additionalLocator")]
        public string AddressSuffix { get; set; }

        [JsonProperty("postalCode")]
        public string ZipCode { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string CountryCode { get; set; }

        /// <summary>
        /// Only null counts as unset, so an address with City = "" is not empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Street == null && HouseNumber == null && AddressSuffix == null && ZipCode == null && City == null && CountryCode == null;
    }

    /// <summary>
    /// FHIR Identifier.
    /// </summary>
    public class GalsavanIdentifier : GalsavanEntity
    {
        public string System { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// FHIR Coding; ExtensionUrl names the extension that carries it.
    /// </summary>
    public class GalsavanCoding : GalsavanEntity
    {
        [JsonProperty("url")]
        public string ExtensionUrl { get; set; }

        public string System { get; set; }

        public string Code { get; set; }

        public string Display { get; set; }
    }

    /// <summary>
    /// FHIR Quantity; the value is kept as written.
    /// </summary>
    public class GalsavanQuantity : GalsavanEntity
    {
        /// <summary>
        /// Kept as a string so the written form survives a round trip, e.g. "2.50" stays "2.50"
        /// instead of becoming 2.5.
        /// </summary>
        public string Value { get; set; }

        public string Unit { get; set; }

        public string System { get; set; }

        public string Code { get; set; }
    }

    /// <summary>
    /// FHIR Ratio.
    /// </summary>
    public class GalsavanRatio : GalsavanEntity
    {
        public GalsavanQuantity Numerator { get; set; }

        [JsonIgnore]
        public GalsavanQuantity Denominator { get; set; }

        /// <summary>
        /// Whether a denominator is written (FHIR requires one; 1 when none is set).
        /// </summary>
        [JsonIgnore]
        public bool HasDenominator { get; set; }

        /// <summary>
        /// Private, so it exists only for JSON. Reading a JSON denominator sets Denominator but
        /// leaves HasDenominator untouched.
        /// </summary>
        [JsonProperty("denominator")]
        private GalsavanQuantity WrittenDenominator
        {
            // Denominator null and HasDenominator true writes {"value":"1"}. With both unset the
            // result is null, and JSerialize's settings then leave the element out.
            get => Denominator ?? (HasDenominator ? new GalsavanQuantity { Value = "1" } : null);
            set => Denominator = value;
        }
    }

    /// <summary>
    /// Ingredient of a medication (FHIR Medication.ingredient).
    /// </summary>
    public class GalsavanIngredient : GalsavanEntity
    {
        public string ItemCode { get; set; }

        public string ItemText { get; set; }

        public GalsavanRatio Strength { get; set; }
    }

    /// <summary>
    /// FHIR CodeableConcept.
    /// </summary>
    public class GalsavanCodeableConcept : GalsavanEntity
    {
        /// <summary>
        /// Starts non-null, so callers can add codings without a null check.
        /// </summary>
        public ObservableCollection<GalsavanCoding> Coding { get; set; } = new ObservableCollection<GalsavanCoding>();

        public string Text { get; set; }
    }
}
