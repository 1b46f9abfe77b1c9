using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using GalsavanData.DataService.Entities;
using Newtonsoft.Json;
using ValbeRia.Entities;
using ZalvoVel.Extensions;

namespace GalsavanData.Data
{
    /// <summary>
    /// How a dosage is given. The names of the prescription screens and of the dosage popup are
    /// aliases of the same five modes.
    /// </summary>
    public enum DosageMode
    {
        [Description("Nicht ausgewählt")]
        NotSelected = 0,
        /// <summary>
        /// An alias shares its main name's value, so a comparison or switch case on an alias
        /// matches the main name too. The Description sits only on the main name.
        /// </summary>
        None = NotSelected,
        [Description("Keine Dosierangabe")]
        NoDosage = 1,
        NotRequired = NoDosage,
        NoneNotRequired = NoDosage,
        [Description("Dosierungsangaben ausgehändigt")]
        Prescription = 2,
        Default = Prescription,
        [Description("Freitext")]
        FreeText = 3,
        Text = FreeText,
        Free = FreeText,
        DosageInstruction = FreeText,
        [Description("Dosierschema")]
        MedPlan = 4,
        Schema = MedPlan,
        Dosage = MedPlan,
        Numbers = MedPlan
    }

    /// <summary>
    /// These values are keys into DosageValue.Fractions, not magnitudes: Eighth is 3 and Third is
    /// 4, so comparing values does not compare sizes.
    /// </summary>
    public enum DosageFraction
    {
        [Description("0")]
        Zero = 0,
        [Description("½")]
        Half = 1,
        HalfFraction = Half,
        [Description("¼")]
        Quarter = 2,
        QuarterFraction = Quarter,
        [Description("⅛")]
        Eighth = 3,
        [Description("⅓")]
        Third = 4,
        ThirdFraction = Third,
        [Description("⅕")]
        Fifth = 5,
        FifthFraction = Fifth,
        [Description("¾")]
        ThreeQuarter = 6,
        ThreeQuarterFraction = ThreeQuarter,
        [Description("⅙")]
        Sixth = 7,
        SixthFraction = Sixth
    }

    public enum DosageImportExportMode
    {
        [Description("Vorlagen exportieren")]
        Export,
        [Description("Vorlage exportieren")]
        ExportSingle,
        [Description("Vorlagen importieren")]
        Import
    }

    /// <summary>
    /// The fixed dosage texts of a prescription, as the practice system sends them back.
    /// </summary>
    public static class DosageStringConstant
    {
        public const string Default = "Dj";
        /// <summary>
        /// Only paper prescriptions switch to this text for narcotics; e-prescriptions always send
        /// Default.
        /// </summary>
        public const string DefaultNarcotic = "gemäß schriftlicher Anweisung";
    }

    /// <summary>
    /// One dose of a schema (morning, midday, evening, night): a number, a fraction, or both.
    /// </summary>
    public sealed class DosageValue : Entity
    {
        /// <summary>
        /// Every DosageFraction needs an entry here, or GetFractionAsNumber throws
        /// KeyNotFoundException. Thirds and sixths are rounded to two places, so three thirds add
        /// up to 0.99, not 1.
        /// </summary>
        private static readonly Dictionary<DosageFraction, decimal> Fractions = new Dictionary<DosageFraction, decimal>
        {
            [DosageFraction.Zero] = 0m,
            [DosageFraction.Half] = 0.5m,
            [DosageFraction.Quarter] = 0.25m,
            [DosageFraction.Eighth] = 0.125m,
            [DosageFraction.Third] = 0.33m,
            [DosageFraction.Fifth] = 0.2m,
            [DosageFraction.ThreeQuarter] = 0.75m,
            [DosageFraction.Sixth] = 0.17m
        };

        private decimal? _Number;
        /// <summary>
        /// HasValue depends on both Number and Fraction, so a change that Set accepts also
        /// re-announces HasValue.
        /// </summary>
        public decimal? Number { get => _Number; set { if (Set(ref _Number, value)) RaisePropertyChanged(nameof(HasValue)); } }

        private DosageFraction? _Fraction;
        public DosageFraction? Fraction { get => _Fraction; set { if (Set(ref _Fraction, value)) RaisePropertyChanged(nameof(HasValue)); } }

        [JsonIgnore]
        public bool HasValue => Number.HasValue || Fraction.HasValue;

        public DosageValue Clone()
        {
            return new DosageValue { Number = Number, Fraction = Fraction };
        }

        /// <summary>
        /// The fraction as a number (½ gives 0.5); null without a fraction.
        /// </summary>
        public decimal? GetFractionAsNumber()
        {
            return Fraction.HasValue ? Fractions[Fraction.Value] : (decimal?)null;
        }

        /// <summary>
        /// "1", "½", "1½"; "0" when empty, as a schema shows an empty dose.
        /// </summary>
        public override string ToString()
        {
            // German format with at most two decimals: 1.5 gives "1,5", 2 gives "2", and 0.333
            // gives "0,33".
            var number = Number?.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));
            // A Zero fraction is hidden when there is a number, so number 1 with fraction Zero
            // prints "1" rather than "10".
            var fraction = Fraction.HasValue && !(Fraction == DosageFraction.Zero && number != null) ? Fraction.Value.GetDescription() : null;
            // A leading zero is dropped before a fraction: 0 with ½ prints "½", not "0½".
            if (number == "0" && fraction != null)
            {
                number = null;
            }
            // With neither number nor fraction the result is "0".
            return (number + fraction) is string text && text.Length > 0 ? text : "0";
        }
    }

    /// <summary>
    /// The dosage of a prescription item or of a template.
    /// </summary>
    public sealed class Dosage : Entity
    {
        private DosageMode _Mode;
        public DosageMode Mode { get => _Mode; set => Set(ref _Mode, value); }

        private DosageValue _Dosage1 = new DosageValue();
        /// <summary>
        /// A null is replaced by an empty value, so Dosage1 to Dosage4 are never null. The copy
        /// constructor and ToMedPlanString call members on them without checks.
        /// </summary>
        public DosageValue Dosage1 { get => _Dosage1; set => Set(ref _Dosage1, value ?? new DosageValue()); }

        private DosageValue _Dosage2 = new DosageValue();
        public DosageValue Dosage2 { get => _Dosage2; set => Set(ref _Dosage2, value ?? new DosageValue()); }

        private DosageValue _Dosage3 = new DosageValue();
        public DosageValue Dosage3 { get => _Dosage3; set => Set(ref _Dosage3, value ?? new DosageValue()); }

        private DosageValue _Dosage4 = new DosageValue();
        public DosageValue Dosage4 { get => _Dosage4; set => Set(ref _Dosage4, value ?? new DosageValue()); }

        private string _Text;
        public string Text { get => _Text; set => Set(ref _Text, value); }

        private string _Note;
        public string Note { get => _Note; set => Set(ref _Note, value); }

        private bool _IsNoteSelected;
        public bool IsNoteSelected { get => _IsNoteSelected; set => Set(ref _IsNoteSelected, value); }

        public Dosage()
        {
        }

        public Dosage(DosageMode mode)
        {
            Mode = mode;
        }

        /// <summary>
        /// The four values are cloned, so editing the copy never changes the source. A null source
        /// leaves NotSelected with four empty values.
        /// </summary>
        public Dosage(Dosage source)
        {
            if (source != null)
            {
                Mode = source.Mode;
                Dosage1 = source.Dosage1.Clone();
                Dosage2 = source.Dosage2.Clone();
                Dosage3 = source.Dosage3.Clone();
                Dosage4 = source.Dosage4.Clone();
                Text = source.Text;
                Note = source.Note;
                IsNoteSelected = source.IsNoteSelected;
            }
        }

        /// <summary>
        /// The schema as on a medication plan: "1-0-½-0".
        /// </summary>
        public string ToMedPlanString()
        {
            // Always four parts; an empty dose prints "0". Example: 1, empty, ½, empty gives
            // "1-0-½-0".
            return string.Join("-", new[] { Dosage1, Dosage2, Dosage3, Dosage4 }.Select(value => value.ToString()));
        }

        /// <summary>
        /// The dosage line printed on a paper prescription.
        /// </summary>
        public string ToPrescriptionString(bool isNarcotic)
        {
            // NotSelected and NoDosage print nothing. A null free text prints as an empty string.
            switch (Mode)
            {
                case DosageMode.Prescription:
                    return isNarcotic ? DosageStringConstant.DefaultNarcotic : DosageStringConstant.Default;
                case DosageMode.FreeText:
                    return Text ?? "";
                case DosageMode.MedPlan:
                    return ToMedPlanString();
                default:
                    return "";
            }
        }

        /// <summary>
        /// The dosage instruction of an e-prescription; null when there is none.
        /// </summary>
        public string ToElectronicPrescriptionString()
        {
            // Unlike the paper text, a blank free text and the modes without a dosage give null
            // here.
            switch (Mode)
            {
                case DosageMode.Prescription:
                    return DosageStringConstant.Default;
                case DosageMode.FreeText:
                    return string.IsNullOrWhiteSpace(Text) ? null : Text;
                case DosageMode.MedPlan:
                    return ToMedPlanString();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A named dosage template.
    /// </summary>
    public sealed class GalsavanDosageBlockEntry : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Kept alongside Dosage.Mode. GenerateDefaultTemplates sets both to MedPlan.
        /// </summary>
        private DosageMode _Mode;
        public DosageMode Mode { get => _Mode; set => Set(ref _Mode, value); }

        private Dosage _Dosage;
        public Dosage Dosage { get => _Dosage; set => Set(ref _Dosage, value); }
    }

    public sealed class GalsavanDosageBlockEntryCollection : GalsavanEntityCollection<GalsavanDosageBlockEntry>
    {
    }

    /// <summary>
    /// The user's dosage templates.
    /// </summary>
    public sealed class GalsavanDosageModel : Entity
    {
        private GalsavanDosageBlockEntryCollection _Items = new GalsavanDosageBlockEntryCollection();
        public GalsavanDosageBlockEntryCollection Items { get => _Items; set => Set(ref _Items, value ?? new GalsavanDosageBlockEntryCollection()); }

        /// <summary>
        /// Adds the usual schemas (1-0-0-0, 1-0-1-0, 1-1-1-0, 0-0-1-0) and returns this model.
        /// </summary>
        public GalsavanDosageModel GenerateDefaultTemplates()
        {
            // The int schema values convert to decimal Number without loss.
            foreach (var schema in new[] { new[] { 1, 0, 0, 0 }, new[] { 1, 0, 1, 0 }, new[] { 1, 1, 1, 0 }, new[] { 0, 0, 1, 0 } })
            {
                var dosage = new Dosage(DosageMode.MedPlan)
                {
                    Dosage1 = new DosageValue { Number = schema[0] },
                    Dosage2 = new DosageValue { Number = schema[1] },
                    Dosage3 = new DosageValue { Number = schema[2] },
                    Dosage4 = new DosageValue { Number = schema[3] }
                };
                // The name is the schema text, e.g. "1-0-1-0". Calling this again appends the same
                // four templates a second time.
                Items.Add(new GalsavanDosageBlockEntry { Name = dosage.ToMedPlanString(), Mode = DosageMode.MedPlan, Dosage = dosage });
            }
            return this;
        }
    }
}
