/*
 * Maps coded patient, coverage and medication values from two FHIR entity sets onto the internal
 * patient enums and dosage model, and holds helpers for printer stamps, module checks and TI card
 * lookup. AddStamp parses paragraph-marked stamp text into lines. It then fills the first empty
 * stored stamp, or selects a stored stamp whose lines match exactly, or appends a new one; each
 * stamp it fills or creates is shrunk until it fits. Results are written back to
 * Config.Printer.Stamps and Config.ViewState.CurrentUiConfig. GetTiCardInfos relies on
 * GetTiEntries when several BSNRs are in use; all other members are stateless static mappers.
 */
using ZalvoVel.UI.Data;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using System.Text.RegularExpressions;
using ValbeRia.Printing;
using GalsavanData.DataService.Entities;
using GalsavanData.Configuration;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using Galsavan.Models.Ti;
using GalsavanData.Data;
using GalsavanData.DataService;
using ZalvoVel.UI.Extended;
using ValbeRia;
using ValbeRia.Fhir.Entities;
using GalsavanData;
using System.Resources;
using ValbeRia.Fhir.Entities.R4;
using Task = System.Threading.Tasks.Task;
using ValbeRia.Fhir.Entities.Stu3;

namespace Galsavan
{
    public sealed partial class PatientModel : ObservableObject
    {
        #region Public methods

        /// <summary>
        /// Turns stamp markup made of &lt;p&gt;…&lt;/p&gt; paragraphs into one stamp paragraph per
        /// non-empty line. The local functions below all capture stamps, stampIndex, stampNumber
        /// and lines, so the order of assignments in this method matters.
        /// </summary>
        private void AddStamp(string stamp)
        {
            stamp = stamp?.Trim();

            // Rejects input that is empty, has no <p> or no </p>, or has unequal counts of the
            // two, e.g. "<p>A</p><p>B" has two openings but one closing and is dropped.
            if (stamp.IsNullOrEmpty() ||
                Regex.Matches(stamp, "<p>").Count == 0 || Regex.Matches(stamp, "</p>").Count == 0 ||
                Regex.Matches(stamp, "<p>").Count != Regex.Matches(stamp, "</p>").Count)
            {
                return;
            }

            // Works on a copy as a list; the config is only changed when the array is assigned
            // back.
            var stamps = Config.Printer.Stamps?.ToList() ?? new List<Stamp>();
            var stampIndex = 0;
            var stampFound = false;

            var newStamp = new Stamp();
            var stampNumber = 1;

            // Strips a wrapping div: everything up to the first ">" is cut and every "</div>" is
            // removed, so "<div x><p>A</p><p>B</p></div>" becomes "<p>A</p><p>B</p>".
            if (stamp.StartsWith("<div", StringComparison.OrdinalIgnoreCase))
            {
                stamp = stamp.Substring(stamp.IndexOf(">") + 1).Replace("</div>", "");
            }

            // Each closing tag becomes a line break, and the text is then split on every single
            // character of Environment.NewLine. Empty pieces, such as those between "\r" and "\n",
            // are filtered out, so "<p>A</p><p>B</p>" yields ["A", "B"]; blank paragraphs are lost
            // as well.
            var lines = stamp
                .Replace("<p>", "")
                .Replace("</p>", Environment.NewLine)
                .Split(Environment.NewLine.ToCharArray())?.ToList()
                .Where(line => !line.IsNullOrEmpty()).ToList();

            // All paragraphs were empty, so there is nothing to store.
            if (lines.Count == 0)
            {
                return;
            }

            // A stored stamp without paragraphs takes priority. The first such stamp is filled and
            // saved, and the method returns without searching for duplicates and without changing
            // the selected stamp.
            if (stamps.FirstOrDefault(s => !s.Paragraphs.Any()) != null)
            {
                var index = stamps.FindIndex(s => !s.Paragraphs.Any());

                stamps[index].Lanr = BundleLanr;

                foreach (var line in lines)
                {
                    var stampParagraph = new StampParagraph();

                    stampParagraph.Inlines.Add(new StampInline(line, "Courier New", 10, false, false, false));

                    stamps[index].Paragraphs.Add(stampParagraph);
                }

                // LowerStampSize only runs when the stamp is too large at font size 10. The
                // warning appears only if the stamp is still too large at size 4.
                if (IsStampToLarge(stamps[index]) && LowerStampSize(stamps[index]))
                {
                    ShowStampFontSizeWarning();
                }

                Config.Printer.Stamps = stamps.ToArray();
                return;
            }

            // Flattens stamps[stampIndex] into the text of each inline, in order. It returns null
            // once stampIndex reaches the stamp count, which ends the search loop. A paragraph
            // with several inlines contributes several entries.
            List<string> GetStampLines()
            {
                var stampLines = new List<string>();

                if (stamp == null ||
                    stampIndex == stamps.Count())
                {
                    return null;
                }

                foreach (var stampParagraph in stamps[stampIndex].Paragraphs)
                {
                    foreach (var stampInline in stampParagraph.Inlines)
                    {
                        stampLines.Add(stampInline.Text);
                    }
                }

                return stampLines;
            }

            // Builds a stamp named from stampNumber, which must already be set. Each line becomes
            // its own paragraph with a single Courier New size 10 inline and all flags false. The
            // local newStamp here is separate from the outer one.
            Stamp CreateNewStamp()
            {
                var newStamp = new Stamp
                {
                    Lanr = BundleLanr,
                    Name = $"Stempel {stampNumber}"
                };

                foreach (var line in lines)
                {
                    var stampParagraph = new StampParagraph();

                    stampParagraph.Inlines.Add(new StampInline(line, "Courier New", 10, false, false, false));

                    newStamp.Paragraphs.Add(stampParagraph);
                }

                return newStamp;
            }

            // Measures the stamp against a new PdfPrintDocument; it is too large when the width
            // exceeds 5.5 or the height exceeds 3.50.
            bool IsStampToLarge(Stamp stampInfo)
            {
                var size = stampInfo.Measure(new PdfPrintDocument());

                return size.Width > 5.5 || size.Height > 3.50;
            }

            // Sets every inline to font size 8, then 6, then 4, and stops at the first size that
            // fits. It returns true only when even size 4 is too large, and in that case the stamp
            // keeps size 4. Example: if size 6 fits, the loop breaks there and false is returned.
            bool LowerStampSize(Stamp stampInfo)
            {
                var isStillTooLarge = true;

                for (var i = 8; i >= 4; i -= 2)
                {
                    foreach (var stampParagraph in stampInfo.Paragraphs)
                    {
                        foreach (var stampInline in stampParagraph.Inlines)
                        {
                            stampInline.FontSize = i;
                        }
                    }

                    if (!IsStampToLarge(stampInfo))
                    {
                        isStillTooLarge = false;

                        break;
                    }
                }

                return isStillTooLarge;
            }

            void ShowStampFontSizeWarning()
            {
                Dialog.Warning("Stempel", $"Der übergebene Stempel wurde automatisch auf Größe 4 verkleinert." +
                $"{Environment.NewLine}Der Stempel ist dennoch zu groß." +
                $"{Environment.NewLine}Bitte prüfen!");
            }

            // Numbers the possible new stamp after the existing ones, e.g. three stored stamps
            // give "Stempel 4". This must happen before CreateNewStamp runs.
            stampNumber = stamps.Count + 1;

            var stampStringList = GetStampLines();

            // Linear search over stored stamps: first by line count, then line by line with exact,
            // case-sensitive string comparison. Stored [A, B] matches incoming [A, B], while
            // incoming [A, B, C] is skipped at the count check.
            while (stampStringList != null)
            {
                if (stampStringList.Count != lines.Count)
                {
                    stampIndex++;

                    stampStringList = GetStampLines();

                    continue;
                }

                var match = true;

                //Zeilencheck
                for (var lineIndex = 0; lineIndex < stampStringList.Count; lineIndex++)
                {
                    if (stampStringList[lineIndex] != lines[lineIndex])
                    {
                        match = false;

                        break;
                    }
                }

                if (match)
                {
                    // On a match only the selection changes. The UiConfig is rebuilt from the
                    // current one with SelectedStamp set and assigned back; the stamp list itself
                    // is not saved.
                    Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
                    {
                        SelectedStamp = stamps[stampIndex].Identifier
                    };
                    stampFound = true;
                    break;
                }

                stampIndex++;

                stampStringList = GetStampLines();
            }

            // No stored stamp matched, so a new one is created, shrunk if needed and appended. The
            // array is saved before the new stamp's Identifier is selected.
            if (!stampFound)
            {
                newStamp = CreateNewStamp();

                if (IsStampToLarge(newStamp) && LowerStampSize(newStamp))
                {
                    ShowStampFontSizeWarning();
                }

                stamps.Add(newStamp);

                Config.Printer.Stamps = stamps.ToArray();
                Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
                {
                    SelectedStamp = newStamp.Identifier
                };
            }
        }

        /// <summary>
        /// Checks if the current patient has the necessary preconditions to use hkg functions.
        /// </summary>
        /// <returns>If hkg can be used.</returns>
        public bool CanHaevgModuleUse()
        {
            // Only an explicit false blocks here; a missing UiConfig or License gives null, which
            // does not equal false, so the check passes.
            if (Config.ViewState.CurrentUiConfig?.License?.IsModuleHzvActive == false)
            {
                return false;
            }

            // Convert.ToInt32 turns a null length into 0, so a missing patient, a missing contract
            // id or an empty one all return false.
            if (Convert.ToInt32(Patient?.HaevgContractId?.Length) == 0)
            {
                return false;
            }

            // The group's company list must not be empty when present, because First() throws on
            // an empty sequence. A null Iknr, or one that converts to 0, returns false.
            if (Convert.ToInt32(SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr) == 0)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region GalsavanCoverage
        /// <summary>
        /// Most names map one to one; the exceptions are Undefined, which becomes None, and Other,
        /// which becomes PatientGender.Undefined. Any value not listed falls out of the switch and
        /// throws InvalidEnumArgumentException.
        /// </summary>
        internal static PatientGender ToGalsavan(GalsavanPatientGender gender)
        {
            switch (gender)
            {
                case GalsavanPatientGender.Undefined:
                    return PatientGender.None;
                case GalsavanPatientGender.Male:
                    return PatientGender.Male;
                case GalsavanPatientGender.Female:
                    return PatientGender.Female;
                case GalsavanPatientGender.Unknown:
                    return PatientGender.Unknown;
                case GalsavanPatientGender.Other:
                    return PatientGender.Undefined;
                case GalsavanPatientGender.Diverse:
                    return PatientGender.Diverse;
            }

            throw new InvalidEnumArgumentException();
        }

        /// <summary>
        /// Maps the payer code onto the internal provider. SKT and Sk both become OtherPayor and
        /// Soz becomes NationalNursingInsurance; any unlisted value throws
        /// InvalidEnumArgumentException.
        /// </summary>
        internal static PatientInsuranceProvider ToGalsavan(GalsavanCoverageInsuranceProvider insuranceProvider)
        {
            switch (insuranceProvider)
            {
                case GalsavanCoverageInsuranceProvider.None:
                    return PatientInsuranceProvider.None;
                case GalsavanCoverageInsuranceProvider.Gkv:
                    return PatientInsuranceProvider.NationalHealthInsurance;
                case GalsavanCoverageInsuranceProvider.Pkv:
                    return PatientInsuranceProvider.PrivateHealthInsurance;
                case GalsavanCoverageInsuranceProvider.Bg:
                    return PatientInsuranceProvider.ProfessionalAssociation;
                case GalsavanCoverageInsuranceProvider.Sl:
                    return PatientInsuranceProvider.SelfPayor;
                case GalsavanCoverageInsuranceProvider.Jh:
                    return PatientInsuranceProvider.SocialWelfare;
                case GalsavanCoverageInsuranceProvider.Soz:
                    return PatientInsuranceProvider.NationalNursingInsurance;
                case GalsavanCoverageInsuranceProvider.Ppv:
                    return PatientInsuranceProvider.PrivateNursingInsurance;
                case GalsavanCoverageInsuranceProvider.Bb:
                    return PatientInsuranceProvider.Assistance;
                case GalsavanCoverageInsuranceProvider.SKT:
                case GalsavanCoverageInsuranceProvider.Sk:
                    return PatientInsuranceProvider.OtherPayor;
                case GalsavanCoverageInsuranceProvider.Uk:
                    return PatientInsuranceProvider.AccidentPayor;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Maps the cost unit type of an STU3 coverage onto the internal provider by meaning; its
        /// numbers are not those of the payer codes. Any other value throws
        /// InvalidEnumArgumentException.
        /// </summary>
        internal static PatientInsuranceProvider ToGalsavan(GalsavanCoverageCostUnitType costUnitType)
        {
            switch (costUnitType)
            {
                case GalsavanCoverageCostUnitType.None:
                    return PatientInsuranceProvider.None;
                case GalsavanCoverageCostUnitType.GKV:
                    return PatientInsuranceProvider.NationalHealthInsurance;
                case GalsavanCoverageCostUnitType.PKV:
                    return PatientInsuranceProvider.PrivateHealthInsurance;
                case GalsavanCoverageCostUnitType.BG:
                    return PatientInsuranceProvider.ProfessionalAssociation;
                case GalsavanCoverageCostUnitType.SEL:
                    return PatientInsuranceProvider.SelfPayor;
                // Unlike the payer code Soz, which maps to NationalNursingInsurance, the cost unit
                // type SOZ maps to SocialWelfare.
                case GalsavanCoverageCostUnitType.SOZ:
                    return PatientInsuranceProvider.SocialWelfare;
                case GalsavanCoverageCostUnitType.SON:
                    return PatientInsuranceProvider.OtherPayor;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// FamilyMember becomes Family; the other names match directly, and unlisted values throw.
        /// </summary>
        internal static PatientInsuranceType ToGalsavan(GalsavanCoverageInsuranceType insuranceType)
        {
            switch (insuranceType)
            {
                case GalsavanCoverageInsuranceType.None:
                    return PatientInsuranceType.None;
                case GalsavanCoverageInsuranceType.Member:
                    return PatientInsuranceType.Member;
                case GalsavanCoverageInsuranceType.FamilyMember:
                    return PatientInsuranceType.Family;
                case GalsavanCoverageInsuranceType.Pensioner:
                    return PatientInsuranceType.Pensioner;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Both None and Poene collapse to PatientBpg.None. Haenv maps to Bshg, Abrsa to Sva,
        /// Ahwpsa to SvaFlatrate and Asy to Asylum; other values throw.
        /// </summary>
        internal static PatientBpg ToGalsavan(GalsavanCoveragePersonsSpecialGroup bpg)
        {
            switch (bpg)
            {
                case GalsavanCoveragePersonsSpecialGroup.None:
                    return PatientBpg.None;
                case GalsavanCoveragePersonsSpecialGroup.Poene:
                    return PatientBpg.None;
                case GalsavanCoveragePersonsSpecialGroup.Haenv:
                    return PatientBpg.Bshg;
                case GalsavanCoveragePersonsSpecialGroup.Ser:
                    return PatientBpg.Ser;
                case GalsavanCoveragePersonsSpecialGroup.Abrsa:
                    return PatientBpg.Sva;
                case GalsavanCoveragePersonsSpecialGroup.Ahwpsa:
                    return PatientBpg.SvaFlatrate;
                case GalsavanCoveragePersonsSpecialGroup.Asy:
                    return PatientBpg.Asylum;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Passes the numeric value straight through instead of matching names, so both enums must
        /// share their numbers. -1 and NotInformed become None; a value such as 3 becomes the
        /// PatientDmp with value 3 if one is defined, and anything else throws.
        /// </summary>
        internal static PatientDmp ToGalsavan(GalsavanCoverageDmp dmp)
        {
            if ((int)dmp == -1 || dmp == GalsavanCoverageDmp.NotInformed)
            {
                return PatientDmp.None;
            }

            if (Enum.IsDefined(typeof(PatientDmp), (int)dmp))
            {
                return (PatientDmp)dmp;
            }

            throw new InvalidEnumArgumentException();
        }

        /// <summary>
        /// None and NotInformend both map to PatientAsv.None; every other listed state keeps its
        /// name, and unlisted states throw.
        /// </summary>
        internal static PatientAsv ToGalsavan(GalsavanFlagState asv)
        {
            switch (asv)
            {
                case GalsavanFlagState.None:
                    return PatientAsv.None;
                case GalsavanFlagState.NotInformend:
                    return PatientAsv.None;
                case GalsavanFlagState.Asv:
                    return PatientAsv.Asv;
                case GalsavanFlagState.DischargeManagement:
                    return PatientAsv.DischargeManagement;
                case GalsavanFlagState.Tss:
                    return PatientAsv.Tss;
                case GalsavanFlagState.SubstitutePrescription:
                    return PatientAsv.SubstitutePrescription;
                case GalsavanFlagState.AsvSubstitutePrescription:
                    return PatientAsv.AsvSubstitutePrescription;
                case GalsavanFlagState.DischargeManagementSubstitutePrescription:
                    return PatientAsv.DischargeManagementSubstitutePrescription;
                case GalsavanFlagState.TssSubstitutePrescription:
                    return PatientAsv.TssSubstitutePrescription;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
        #endregion

        #region GalsavanMedicationStatement
        /// <summary>
        /// Free text wins over numbers: when DoseFreetext is set, the four dose values are ignored.
        /// The numeric slots go morning, noon, evening and night into Dosage1 to Dosage4, and a
        /// null slot is copied as null. If neither is set, the Dosage is returned as constructed.
        /// </summary>
        internal static Dosage ToGalsavan(ValbeRia.Fhir.Entities.Stu3.GalsavanMedicationStatement statement)
        {
            var dosage = new Dosage();

            if (statement.DoseFreetext != null)
            {
                dosage.Mode = DosageMode.Free;
                dosage.Text = statement.DoseFreetext;
            }
            else if (statement.DoseMorgensValue != null ||
                statement.DoseNoonValue != null ||
                statement.DoseEveningsValue != null ||
                statement.DoseNightValue != null)
            {
                dosage.Mode = DosageMode.Numbers;
                dosage.Dosage1.Number = statement.DoseMorgensValue;
                dosage.Dosage2.Number = statement.DoseNoonValue;
                dosage.Dosage3.Number = statement.DoseEveningsValue;
                dosage.Dosage4.Number = statement.DoseNightValue;
            }

            return dosage;
        }
        #endregion

        #region GalsavanPatient
        /// <summary>
        /// Same mapping as ToGalsavan for the gender type in ValbeRia.Fhir.Entities. Both
        /// must be kept in step.
        /// </summary>
        internal static PatientGender MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanPatientGender gender)
        {
            switch (gender)
            {
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Undefined:
                    return PatientGender.None;
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Male:
                    return PatientGender.Male;
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Female:
                    return PatientGender.Female;
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Unknown:
                    return PatientGender.Unknown;
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Other:
                    return PatientGender.Undefined;
                case ValbeRia.Fhir.Entities.GalsavanPatientGender.Diverse:
                    return PatientGender.Diverse;
            }

            throw new InvalidEnumArgumentException();
        }

        /// <summary>
        /// Mirrors the payer-code ToGalsavan mapping case for case, including SKT and Sk both
        /// becoming OtherPayor. A change to one needs the same change in the other.
        /// </summary>
        internal static PatientInsuranceProvider MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider insuranceProvider)
        {
            switch (insuranceProvider)
            {
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.None:
                    return PatientInsuranceProvider.None;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Gkv:
                    return PatientInsuranceProvider.NationalHealthInsurance;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Pkv:
                    return PatientInsuranceProvider.PrivateHealthInsurance;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Bg:
                    return PatientInsuranceProvider.ProfessionalAssociation;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Sl:
                    return PatientInsuranceProvider.SelfPayor;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Jh:
                    return PatientInsuranceProvider.SocialWelfare;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Soz:
                    return PatientInsuranceProvider.NationalNursingInsurance;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Ppv:
                    return PatientInsuranceProvider.PrivateNursingInsurance;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Bb:
                    return PatientInsuranceProvider.Assistance;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.SKT:
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Sk:
                    return PatientInsuranceProvider.OtherPayor;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceProvider.Uk:
                    return PatientInsuranceProvider.AccidentPayor;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Mirrors the ToGalsavan insurance type mapping; FamilyMember becomes Family and unlisted
        /// values throw.
        /// </summary>
        internal static PatientInsuranceType MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceType insuranceType)
        {
            switch (insuranceType)
            {
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceType.None:
                    return PatientInsuranceType.None;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceType.Member:
                    return PatientInsuranceType.Member;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceType.FamilyMember:
                    return PatientInsuranceType.Family;
                case ValbeRia.Fhir.Entities.GalsavanCoverageInsuranceType.Pensioner:
                    return PatientInsuranceType.Pensioner;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Mirrors the ToGalsavan special group mapping, with None and Poene both giving
        /// PatientBpg.None.
        /// </summary>
        internal static PatientBpg MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup bpg)
        {
            switch (bpg)
            {
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.None:
                    return PatientBpg.None;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Poene:
                    return PatientBpg.None;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Haenv:
                    return PatientBpg.Bshg;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Ser:
                    return PatientBpg.Ser;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Abrsa:
                    return PatientBpg.Sva;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Ahwpsa:
                    return PatientBpg.SvaFlatrate;
                case ValbeRia.Fhir.Entities.GalsavanCoveragePersonsSpecialGroup.Asy:
                    return PatientBpg.Asylum;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Like the ToGalsavan DMP mapping, this depends on PatientDmp sharing the source enum's
        /// numbers. -1 and NotInformed give None, and values not defined in PatientDmp throw.
        /// </summary>
        internal static PatientDmp MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanCoverageDmp dmp)
        {
            if ((int)dmp == -1 || dmp == ValbeRia.Fhir.Entities.GalsavanCoverageDmp.NotInformed)
            {
                return PatientDmp.None;
            }

            if (Enum.IsDefined(typeof(PatientDmp), (int)dmp))
            {
                return (PatientDmp)dmp;
            }

            throw new InvalidEnumArgumentException();
        }

        /// <summary>
        /// Mirrors the ToGalsavan ASV mapping: None and NotInformend both give PatientAsv.None.
        /// </summary>
        internal static PatientAsv MapToGalsavan(ValbeRia.Fhir.Entities.GalsavanFlagState asv)
        {
            switch (asv)
            {
                case ValbeRia.Fhir.Entities.GalsavanFlagState.None:
                    return PatientAsv.None;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.NotInformend:
                    return PatientAsv.None;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.Asv:
                    return PatientAsv.Asv;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.DischargeManagement:
                    return PatientAsv.DischargeManagement;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.Tss:
                    return PatientAsv.Tss;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.SubstitutePrescription:
                    return PatientAsv.SubstitutePrescription;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.AsvSubstitutePrescription:
                    return PatientAsv.AsvSubstitutePrescription;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.DischargeManagementSubstitutePrescription:
                    return PatientAsv.DischargeManagementSubstitutePrescription;
                case ValbeRia.Fhir.Entities.GalsavanFlagState.TssSubstitutePrescription:
                    return PatientAsv.TssSubstitutePrescription;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
        #endregion

        #region GalsavanPatientFinder
        /// <summary>
        /// Flattens the modules of every entry in DataLookup.DigaCache into one collection, in
        /// cache order.
        /// </summary>
        internal static GalsavanDigaModuleCollection LoadDigaModules()
        {
            return new GalsavanDigaModuleCollection(DataLookup.DigaCache.SelectMany(diga => diga.Modules.ToList()));
        }
        #endregion

        #region PrescriptionDocument
        /// <summary>
        /// Keeps the document's own type selectable. The same array instance is returned when it
        /// already contains document.Type; otherwise only that type is offered, e.g. valid [A, B]
        /// with a document of type C gives [C].
        /// </summary>
        internal static PrescriptionType[] FilterValidTypes(PrescriptionType[] validTypes,
            PrescriptionDocument document)
        {
            if (Array.Exists(validTypes, type => type == document.Type))
            {
                return validTypes;
            }

            return new[] { document.Type };
        }
        #endregion

        /// <summary>
        /// Collects only SmcB cards and never returns null. With multiple BSNRs each configured TI
        /// entry is queried, and its cards carry that entry as Parent; otherwise a single default
        /// query is made and no Parent is set. Null or empty card results are skipped.
        /// </summary>
        internal static List<TISmcBCard> GetTiCardInfos()
        {
            var cardInfos = new List<TISmcBCard>();

            if (Config.App.UseMultipleBSNRs)
            {
                foreach (var entry in GetTiEntries())
                {
                    var entryCards = Ti.GetCardInfos(entry);

                    if (entryCards != null &&
                        entryCards.Any())
                    {
                        foreach (var entryCardInfo in entryCards)
                        {
                            if (entryCardInfo.CardType == TiCardType.SmcB)
                            {

                                var smcbCard = new TISmcBCard(entryCardInfo)
                                {
                                    Parent = entry
                                };

                                cardInfos.Add(smcbCard);
                            }
                        }
                    }
                }
            }
            else
            {
                var cards = Ti.GetCardInfos();

                if (cards != null &&
                    cards.Any())
                {
                    foreach (var cardInfo in cards)
                    {
                        if (cardInfo.CardType == TiCardType.SmcB)
                        {
                            cardInfos.Add(new TISmcBCard(cardInfo));
                        }
                    }
                }
            }

            return cardInfos;
        }

        /// <summary>
        /// Reads a comma-separated key list from the user management dictionary; empty items are
        /// dropped, and a missing value yields no entries. For a key K it reads "K.Url",
        /// "K.UserName" and "K.Password".
        /// </summary>
        internal static List<TIEntryModel> GetTiEntries()
        {
            var models = new List<TIEntryModel>();

            foreach (var entryKey in Singletons.Session.UserManagementClient.GetDictionaryValue(
                "EasyTIEntry.Key")?.Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries) ?? new string[0])
            {
                var entry = new TIEntryModel
                {
                    Url = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.Url"),
                    UserName = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.UserName"),
                    Password = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.Password")
                };

                // An entry is kept only when all three values are non-blank and no earlier entry
                // has exactly the same Url, UserName and Password. Duplicate keys or repeated
                // settings therefore produce one model.
                if (!entry.Url.IsNullOrWhiteSpace() &&
                    !entry.UserName.IsNullOrWhiteSpace() &&
                    !entry.Password.IsNullOrWhiteSpace() &&
                    !models.Any(m => m.Url == entry.Url && m.UserName == entry.UserName && m.Password == entry.Password))
                {
                    models.Add(entry);
                }
            }

            return models;
        }

        #region GalsavanMedicationStatement R4
        /// <summary>
        /// Same numeric mapping as the STU3 overload, but with no free-text branch: morning, noon,
        /// evening and night go into Dosage1 to Dosage4, and with no values the default Dosage is
        /// returned.
        /// </summary>
        internal static Dosage ToGalsavan(ValbeRia.Fhir.Entities.R4.GalsavanMedicationStatement statement)
        {
            var dosage = new Dosage();
            if (statement.DoseMorgensValue != null ||
                statement.DoseNoonValue != null ||
                statement.DoseEveningsValue != null ||
                statement.DoseNightValue != null)
            {
                dosage.Mode = DosageMode.Numbers;
                dosage.Dosage1.Number = statement.DoseMorgensValue;
                dosage.Dosage2.Number = statement.DoseNoonValue;
                dosage.Dosage3.Number = statement.DoseEveningsValue;
                dosage.Dosage4.Number = statement.DoseNightValue;
            }

            return dosage;
        }
        #endregion
    }
}
