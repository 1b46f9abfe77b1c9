/*
 * Turns a FHIR bundle into the patient model's state. SetValues builds a fresh Patient from
 * whichever bundle sections are present and replaces this.Patient only if at least one section
 * supplied data. Before that swap, it clears the main window's prescription documents and med plan
 * when the patient's identity changes. SetInsuranceCompany selects the insurance company group
 * whose companies include the coverage payor identifier, or adds a custom group when none matches.
 * It then copies that group's custom flag into every prescription document's Misc.
 */
using telerik = Telerik.Windows.Controls; 

using System; 
using System.ComponentModel; 
using System.Linq; 
using System.Windows; 
using ObnoNix.UI; 
using ObnoNix.ViewModel; 
using GalsavanData.DataService.Entities; 
using ZalvoVel; 
using ZalvoVel.Extensions; 
using ZalvoVel.UI.Data; 
using ValbeRia.Fhir.Entities; 
using ValbeRia.Fhir.Entities.Stu3; 
using static ObnoNix.UI.Bindings; 
namespace Galsavan { 
public sealed partial class PatientModel: ObservableObject 
{ 
public void SetValues(ValbeRia.Fhir.Entities.Stu3.GalsavanBundlePvsGalsavan fhirData) 
{ 
// newPatient stays null until a section is present; each block uses ??= so the first present
// section creates the instance and later sections fill the same one.
Patient newPatient = null; 
if (fhirData.GalsavanPatient != null) 
{ 
newPatient ??= new Patient(); 

newPatient.Identifier = fhirData.GalsavanPatient.PatientIdentifierValue; 
newPatient.FirstName = fhirData.GalsavanPatient.HumanName.FirstNames.AsString(" "); 
newPatient.LastName = fhirData.GalsavanPatient.HumanName.LastName; 
newPatient.Birthday = fhirData.GalsavanPatient.Birthday; 
newPatient.Gender = Gender(fhirData.GalsavanPatient.Gender); 
// Street and house number are combined through AsString with a space separator; a missing address
// yields null rather than an empty string.
newPatient.Street = fhirData.GalsavanPatient.Address != null ? new string[] { fhirData.GalsavanPatient.Address.Street, fhirData.GalsavanPatient.Address.HouseNumber }.AsString(" ") : null; 
newPatient.AddressSuffix = fhirData.GalsavanPatient.Address?.AddressSuffix; 
newPatient.CountryCode = fhirData.GalsavanPatient.Address?.CountryCode; 
newPatient.ZipCode = fhirData.GalsavanPatient.Address?.ZipCode; 
newPatient.City = fhirData.GalsavanPatient.Address?.City; 
newPatient.Title = fhirData.GalsavanPatient.HumanName.Title; 
newPatient.PrefixWord = fhirData.GalsavanPatient.HumanName.PrefixWord; 
newPatient.NameSuffix = fhirData.GalsavanPatient.HumanName.NameAddition; 
newPatient.HaevgContractId = fhirData.GalsavanPatient.HaevgContractId?.ToUpper(); 
} 

if (fhirData.GalsavanCoverage != null) 
{ 
newPatient ??= new Patient(); 

// The card id is used unless ToNullIfEmpty yields null for it, in which case the ?? falls back to
// InsuranceID.
newPatient.InsuranceID = fhirData.GalsavanCoverage.ElectronicHealthCardId.ToNullIfEmpty() ?? fhirData.GalsavanCoverage.InsuranceID; 
newPatient.InsuranceEndYear = fhirData.GalsavanCoverage.InsuranceEndYear; 
newPatient.InsuranceEndMonth = fhirData.GalsavanCoverage.InsuranceEndMonth; 
// True only for the Payment state; NotSet and every other state give false.
newPatient.PatientPayment = fhirData.GalsavanCoverage.CoPaymentState != GalsavanCoverageCoPaymentState.NotSet && fhirData.GalsavanCoverage.CoPaymentState == GalsavanCoverageCoPaymentState.Payment; 
newPatient.Iknr = fhirData.GalsavanCoverage.PayorIdentifierValue; 
newPatient.PatientWithoutIknr = fhirData.GalsavanCoverage.PatientWithoutPayorIdentifierValue; 
// The enum's integer value is formatted with two digits, so a value of 3 becomes "03"; NotSet
// gives null.
newPatient.Wop = fhirData.GalsavanCoverage.Wop == GalsavanCoverageWop.NotSet ? null : ((int)fhirData.GalsavanCoverage.Wop).ToString("00"); 
newPatient.InsuranceProvider = InsuranceProvider(fhirData.GalsavanCoverage.CostUnitType); 
newPatient.InsuranceType = InsuranceType(fhirData.GalsavanCoverage.InsuranceType); 
newPatient.Bpg = Bpg(fhirData.GalsavanCoverage.PersonsSpecialGroup); 
newPatient.Dmp = Dmp(fhirData.GalsavanCoverage.Dmp); 
} 

if (fhirData.GalsavanPatientWeight != null) 
{ 
newPatient ??= new Patient(); 

// A null value clears the weight; a unit not covered by the switch leaves Weight at the new
// Patient's default.
if (fhirData.GalsavanPatientWeight.Value == null) 
newPatient.Weight = null; 
else 
switch (fhirData.GalsavanPatientWeight.Unit) 
{ 
case GalsavanObservationWeightUnit.Kilogram: 
newPatient.Weight = fhirData.GalsavanPatientWeight.Value is {} galsavanPatientWeight1 ? galsavanPatientWeight1 : null; 
break; 
case GalsavanObservationWeightUnit.Gram: 
// Grams are divided by 1000, so 80000 g gives 80.
newPatient.Weight = fhirData.GalsavanPatientWeight.Value is {} galsavanPatientWeight2 ? galsavanPatientWeight2 / 1000 : null; 
break; 
} 
} 
if (fhirData.GalsavanPatientHeight != null) 
{ 
newPatient ??= new Patient(); 

if (fhirData.GalsavanPatientHeight.Value == null) 
newPatient.Height = null; 
else 
switch (fhirData.GalsavanPatientHeight.Unit) 
{ 
case GalsavanObservationHeightUnit.Meter: 
// Meters are scaled to centimeters and truncated by the int cast, so 1.755 m becomes 175.5 and
// then 175.
newPatient.Height = fhirData.GalsavanPatientHeight.Value is { } galsavanPatientHeight1 ? (int)(galsavanPatientHeight1 * 100) : null; 
break; 
case GalsavanObservationHeightUnit.Centimeter: 
newPatient.Height = fhirData.GalsavanPatientHeight.Value is { } galsavanPatientHeight2 ? (int)galsavanPatientHeight2 : null; 
break; 
} 
} 

if (fhirData.GalsavanPatientCreatinineValue != null) 
{ 
newPatient ??= new Patient(); 

newPatient.Creatinine = fhirData.GalsavanPatientCreatinineValue.Value; 
} 

if (fhirData.GalsavanPatientPregnant != null) 
{ 
newPatient ??= new Patient(); 

newPatient.Pregnant = fhirData.GalsavanPatientPregnant.Value; 
} 
if (fhirData.GalsavanPatientBreastFeeding != null) 
{ 
newPatient ??= new Patient(); 

newPatient.BreastFeeding = fhirData.GalsavanPatientBreastFeeding.Value; 
} 

// The collection is dereferenced directly, so it must be non-null; an empty list leaves Allergies
// at its default.
if (fhirData.GalsavanPatientAllergyIntolerances.Any()) 
{ 
newPatient ??= new Patient(); 

newPatient.Allergies = fhirData.GalsavanPatientAllergyIntolerances.Select(allergy => allergy.Description).ToArray(); 
} 
if (fhirData.GalsavanPatientConditions.Any()) 
{ 
newPatient ??= new Patient(); 

newPatient.IcdCodes = fhirData.GalsavanPatientConditions.Select(condition => condition.Icd10Code).ToArray(); 
} 

if (fhirData.GalsavanPractitionerRole != null) 
{ 
newPatient ??= new Patient(); 

newPatient.Asv = FlagBackendToUI(fhirData.GalsavanPractitionerRole.FlagState); 
} 

// If no section was present, the current Patient is left untouched.
if (newPatient != null) 
{ 
// Wellform runs before the identity comparison, so the comparison sees the adjusted values.
newPatient.Wellform(); 

// Identity is judged by first name, last name and birthday only. With no current Patient, each
// left side is null, so the clear runs unless all three new values are null too.
if (this.Patient?.FirstName != newPatient.FirstName || this.Patient?.LastName != newPatient.LastName || this.Patient?.Birthday != newPatient.Birthday) 
{ 
Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments.Clear(); 
Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanClear(); 
} 

this.Patient = newPatient; 
} 
} 
/// <summary>
/// Does nothing unless the bundle carries a coverage section.
/// </summary>
public void SetInsuranceCompany(ValbeRia.Fhir.Entities.Stu3.GalsavanBundlePvsGalsavan fhirData) 
{ 
if (fhirData.GalsavanCoverage != null) 
{ 
// Takes the first group that contains any company whose Iknr equals the payor identifier.
GalsavanInsuranceCompanyGroup matchInsuranceCompanyGroup = this.InsuranceCompanyGroups.FirstOrDefault(insuranceCompanyGroup => insuranceCompanyGroup.InsuranceCompanies.Any(insuranceCompany => insuranceCompany.Iknr == fhirData.GalsavanCoverage.PayorIdentifierValue)); 
if (matchInsuranceCompanyGroup != null) 
{ 
this.SelectedInsuranceCompanyGroup = matchInsuranceCompanyGroup; 
} 
else 
{ 
// The new group has a single company built from the payor identifier and display name, and is
// marked custom.
GalsavanInsuranceCompanyGroup insuranceCompanyGroup = new GalsavanInsuranceCompanyGroup 
{ 
Name = fhirData.GalsavanCoverage.PayorDisplayName, 
InsuranceCompanies = new GalsavanInsuranceCompanyCollection 
{ 
new GalsavanInsuranceCompany 
{ 
Iknr = fhirData.GalsavanCoverage.PayorIdentifierValue, 
Name = fhirData.GalsavanCoverage.PayorDisplayName 
} 
}, 
IsCustomInsuranceCompany = true 
}; 

this.InsuranceCompanyGroups.Add(insuranceCompanyGroup); 
this.SelectedInsuranceCompanyGroup = insuranceCompanyGroup; 
} 

// Runs for both matched and newly added groups; Misc becomes true only when the selected group is
// custom.
foreach (PrescriptionDocument model in Singletons.ViewModels.MainWindow.PrescriptionModel.PrescriptionDocuments) 
model.Misc = this.SelectedInsuranceCompanyGroup.IsCustomInsuranceCompany; 
} 
} 
} 
} 
