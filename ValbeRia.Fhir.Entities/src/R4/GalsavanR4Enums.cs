using System.ComponentModel;
using ZalvoVel.Data;

namespace ValbeRia.Fhir.Entities.R4
{
    /// <summary>
    /// Kind of identifier of the insured (KVID, private insurance number, eGK).
    /// </summary>
    public enum GalsavanIdentifierType
    {
        /// <summary>
        /// Kvid is 0, so an unset value reads as Kvid; Pid and Kvk follow as 1 and 2.
        /// </summary>
        [Description("GKV")]
        Kvid = 0,
        [Description("PKV")]
        Pid,
        [Description("KVK")]
        Kvk
    }

    /// <summary>
    /// Accident flag of a prescription (KBV_CS_FOR_Ursache_Type).
    /// </summary>
    public enum GalsavanAccidentType
    {
        /// <summary>
        /// None has an empty description and stands for no accident flag.
        /// </summary>
        [Description("")]
        None = 0,
        [Description("Unfall")]
        AccidentDone = 1,
        [Description("Arbeitsunfall")]
        WorkAccident = 2,
        /// <summary>
        /// The numbers are explicit (1, 2, 4), so reordering members keeps their values.
        /// </summary>
        [Description("Berufskrankheit")]
        OccupationalIllness = 4
    }

    /// <summary>
    /// Category of a medication (KBV_CS_ERP_Medication_Category).
    /// </summary>
    public enum GalsavanMedicationCategoryCode
    {
        /// <summary>
        /// 0 is the default for a non-nullable field. GalsavanMedicationBase uses a nullable field,
        /// so "not given" stays distinct.
        /// </summary>
        [Description("Arzneimittel oder in die Arzneimittelversorgung nach § 31 SGB V einbezogenes Produkt")]
        RegularMedication = 0,
        [Description("BTM")]
        BtmPrescription = 1,
        [Description("AMVV")]
        AmvvPrescription = 2,
        [Description("Hilfsmittel")]
        HmvProduct = 3
    }

    /// <summary>
    /// Type of a document reference; [Description2] holds its code.
    /// </summary>
    public enum GalsavanDocumentReferenceDocumentType
    {
        /// <summary>
        /// Members after the first are numbered by position, so inserting one in the middle shifts
        /// all later values.
        /// </summary>
        [Description("Patientenausdruck E-Rezept"), Description2("patientNoteERecipe")]
        PatientNoteERecipe = 0,
        [Description("Patienten-Ressourcen-Bundle"), Description2("patientResourceBundle")]
        PatientResourceBundle,
        [Description("Trägersegment"), Description2("carrierSegment")]
        CarrierSegment,
        [Description("Trägersegment Medikationsplan"), Description2("carrierSegmentEmp")]
        CarrierSegmentEmp,
        [Description("Trägersegment (ausschließlich)"), Description2("carrierSegmentExclusively")]
        CarrierSegmentExclusively,
        [Description("Deckblatt"), Description2("coverSheet")]
        CoverSheet,
        [Description("Deckblatt Medikationsplan"), Description2("coverSheetMedicationPlan")]
        CoverSheetMedicationPlan,
        [Description("Rezeptsatz"), Description2("prescriptionSet")]
        PrescriptionSet,
        [Description("Dringlichkeitsbescheinigung"), Description2("urgencyCertificate")]
        UrgencyCertificate,
        [Description("Stornierung"), Description2("cancellation")]
        Cancellation
    }
}
