using System.ComponentModel;

namespace ValbeRia.Fhir.Entities
{
    /// <summary>
    /// Kind of insurer (cost unit) of a coverage, KBV codes in the descriptions.
    /// </summary>
    public enum GalsavanCoverageInsuranceProvider
    {
        [Description("")]
        None = 0,
        [Description("GKV")]
        Gkv = 1,
        [Description("PKV")]
        Pkv = 2,
        [Description("BG")]
        Bg = 3,
        BG = Bg,
        [Description("SEL")]
        Sl = 4,
        [Description("SOZ")]
        Soz = 5,
        [Description("GPV")]
        Sk = 6,
        [Description("PPV")]
        Ppv = 7,
        [Description("BEI")]
        Bb = 8,
        [Description("SKT")]
        SKT = 9,
        [Description("UK")]
        Uk = 10,
        UK = Uk,
        [Description("JH")]
        Jh = 11
    }

    /// <summary>
    /// Insured person's status (KBV_CS_SFHIR_KBV_VERSICHERTENSTATUS).
    /// </summary>
    public enum GalsavanCoverageInsuranceType
    {
        [Description("")]
        None = 0,
        [Description("Mitglied")]
        Member = 1,
        [Description("Familienversicherter")]
        FamilyMember = 3,
        [Description("Rentner")]
        Pensioner = 5
    }

    /// <summary>
    /// Special group of persons (KBV_CS_SFHIR_KBV_PERSONENGRUPPE).
    /// </summary>
    public enum GalsavanCoveragePersonsSpecialGroup
    {
        [Description("")]
        None = 0,
        [Description("BSHG (Bundessozialhilfegesetz) § 264 SGB V")]
        Haenv = 4,
        [Description("BVG (Gesetz über die Versorgung der Opfer des Krieges)")]
        Ser = 6,
        [Description("SVA-Kennzeichnung für zwischenstaatliches Krankenversicherungsrecht")]
        Ahwpsa = 7,
        [Description("SVA-Kennzeichnung, pauschal")]
        Abrsa = 8,
        [Description("Empfänger von Gesundheitsleistungen nach §§ 4 und 6 des Asylbewerberleistungsgesetzes")]
        Asy = 9,
        [Description("Personen mit Anspruch nach dem Opferentschädigungsgesetz")]
        Poene = 10
    }

    /// <summary>
    /// Disease management programme of the insured (KBV_CS_SFHIR_KBV_DMP).
    /// </summary>
    public enum GalsavanCoverageDmp
    {
        [Description("nicht gesetzt")]
        NotInformed = 0,
        [Description("Diabetes mellitus Typ 2")]
        DiabetesType2 = 1,
        [Description("Brustkrebs")]
        BreastCancer = 2,
        [Description("Koronare Herzkrankheit")]
        CoronaryHeartDisease = 3,
        [Description("Diabetes mellitus Typ 1")]
        DiabetesType1 = 4,
        [Description("Asthma bronchiale")]
        Asthma = 5,
        [Description("COPD")]
        Copd = 6,
        [Description("Chronische Herzinsuffizienz")]
        HeartFailure = 7,
        [Description("Depression")]
        Depression = 8,
        [Description("Rückenschmerz")]
        BackPain = 9,
        [Description("Rheuma")]
        Rheumatism = 10,
        [Description("Osteoporose")]
        Osteoporosis = 11,
        [Description("Adipositas")]
        Obesity = 12
    }

    /// <summary>
    /// Co-payment state of the insured.
    /// </summary>
    public enum GalsavanCoverageCoPaymentState
    {
        [Description("")]
        NotSet = 0,
        [Description("von Zuzahlungspflicht nicht befreit")]
        Payment = 1,
        [Description("von Zuzahlungspflicht befreit")]
        Free = 2
    }

    /// <summary>
    /// WOP (Wohnortprinzip) region key; the number is the two-digit code.
    /// </summary>
    public enum GalsavanCoverageWop
    {
        NotSet = -1,
        Dummy = 0,
        SchleswigHolstein = 1,
        Hamburg = 2,
        Bremen = 3,
        Niedersachsen = 17,
        WestfalenLippe = 20,
        Nordrhein = 38,
        Hessen = 46,
        RheinlandPfalz = 51,
        BadenWuerttemberg = 52,
        Bayern = 71,
        Berlin = 72,
        Saarland = 73,
        MecklenburgVorpommern = 78,
        Brandenburg = 83,
        SachsenAnhalt = 88,
        Thueringen = 93,
        Sachsen = 98
    }

    /// <summary>
    /// Administrative gender of the patient.
    /// </summary>
    public enum GalsavanPatientGender
    {
        [Description("unbekannt")]
        Unknown = 0,
        [Description("männlich")]
        Male = 1,
        [Description("weiblich")]
        Female = 2,
        [Description("divers")]
        Diverse = 3,
        [Description("unbestimmt")]
        Undefined = 4,
        [Description("andere")]
        Other = 5
    }

    /// <summary>
    /// Flag of a prescription (ASV, TSS, discharge management, substitute prescription), as the
    /// composition and the medication requests carry it.
    /// </summary>
    public enum GalsavanFlagState
    {
        [Description("")]
        None = 0,
        [Description("nicht angegeben")]
        NotInformend,
        [Description("ASV")]
        Asv,
        [Description("ASV, Ersatzverordnung")]
        AsvSubstitutePrescription,
        [Description("Entlassmanagement")]
        DischargeManagement,
        [Description("Entlassmanagement, Ersatzverordnung")]
        DischargeManagementSubstitutePrescription,
        [Description("Ersatzverordnung")]
        SubstitutePrescription,
        [Description("TSS")]
        Tss,
        [Description("TSS, Ersatzverordnung")]
        TssSubstitutePrescription,
        [Description("Betrifft Patient: nein")]
        ConcernsPatientNo,
        [Description("Betrifft Patient: nein, Ersatzverordnung")]
        ConcernsPatientNoSubstitutePrescription,
        [Description("Betrifft Patient: ASV")]
        ConcernsPatientAsv,
        [Description("Betrifft Patient: ASV, Ersatzverordnung")]
        ConcernsPatientAsvSubstitutePrescription,
        [Description("Betrifft Patient: Entlassmanagement")]
        ConcernsPatientDischargeManagement,
        [Description("Betrifft Patient: Entlassmanagement, Ersatzverordnung")]
        ConcernsPatientDischargeManagementSubstitutePrescription,
        [Description("Betrifft Patient: TSS")]
        ConcernsPatientTss,
        [Description("Betrifft Patient: TSS, Ersatzverordnung")]
        ConcernsPatientTssSubstitutePrescription
    }

    /// <summary>
    /// Call context the practice system sends in the composition (values 1 to 12).
    /// </summary>
    public enum FhirStartUpContext
    {
        Unknown_None = 0,
        Context1 = 1,
        Context2 = 2,
        Context3 = 3,
        Context4 = 4,
        Context5 = 5,
        Context6 = 6,
        Context7 = 7,
        Context8 = 8,
        Context9 = 9,
        Context10 = 10,
        Context11 = 11,
        Context12 = 12
    }

    /// <summary>
    /// Type of a medication request (prescription form); the German names are the older ones.
    /// </summary>
    public enum GalsavanMedicationRequestType
    {
        [Description("")]
        None = 0,
        [Description("Kassenrezept")]
        Insured = 1,
        Kasse = Insured,
        [Description("Privatrezept")]
        Private = 2,
        Privat = Private,
        [Description("Grünes Rezept")]
        Green = 3,
        [Description("BtM-Rezept")]
        Narcotic = 4,
        BtmPrescription = Narcotic,
        Betaeubtes = Narcotic,
        [Description("T-Rezept")]
        Thalidomide = 5,
        Thalidomid = Thalidomide,
        AmvvPrescription = Thalidomide,
        [Description("Kassenrezept (privat versichert)")]
        InsuredPrivate = 6,
        [Description("Digitale Gesundheitsanwendung")]
        DigitaleGesundheitsanwendung = 7
    }

    /// <summary>
    /// Kind of the data a document reference carries (MIME type in the description).
    /// </summary>
    public enum GalsavanDocumentReferenceContentType
    {
        [Description("")]
        unknown = 0,
        [Description("application/pdf")]
        Pdf,
        [Description("application/pkcs7-mime")]
        ElectronicSignature,
        [Description("application/octet-stream")]
        Application,
        [Description("application/json")]
        application_json,
        [Description("text/plain")]
        PzenList
    }

    /// <summary>
    /// Norm package size (N1 to N3; N0 and N4 for special packages).
    /// </summary>
    public enum GalsavanMedicationNormSize
    {
        [Description("nicht angegeben")]
        NotSpecified = 0,
        [Description("N0")]
        N0,
        [Description("N1")]
        N1,
        [Description("N2")]
        N2,
        [Description("N3")]
        N3,
        [Description("N4")]
        N4
    }

    /// <summary>
    /// Listing status of a DiGA.
    /// </summary>
    public enum GalsavanMedicationPZNDiGAStatus
    {
        [Description("")]
        None = 0,
        [Description("Vorläufig aufgenommen")]
        InTemporarily,
        [Description("Dauerhaft aufgenommen")]
        InPermanently,
        [Description("Gestrichen")]
        Removed
    }

    /// <summary>
    /// Whether a DiGA needs additional devices.
    /// </summary>
    public enum GalsavanMedicationPZNDiGAOptionalDevicesNecessity
    {
        [Description("")]
        None = 0,
        [Description("Keine Zusatzgeräte")]
        OptionalDevicesNo,
        [Description("Zusatzgeräte benötigt")]
        OptionalDevicesNecessary,
        [Description("Zusatzgeräte enthalten")]
        OptionalDevicesIncluded,
        [Description("Zusatzgeräte optional")]
        OptionalDevicesOptional
    }

    /// <summary>
    /// Identifier type of a practitioner (LANR or ZANR).
    /// </summary>
    public enum GalsavanPractitionerIdentifierType
    {
        [Description("LANR")]
        ANR = 0,
        [Description("ZANR")]
        ZANR = 1
    }

    /// <summary>
    /// Qualification of a practitioner.
    /// </summary>
    public enum GalsavanPractitionerQualificationType
    {
        [Description("")]
        Unspecified = 0,
        [Description("Arzt")]
        Physician,
        [Description("Zahnarzt")]
        Dentist,
        [Description("Psychotherapeut")]
        Psychotherapist,
        [Description("Apotheker")]
        Pharmacist
    }

    /// <summary>
    /// Units of a body weight observation.
    /// </summary>
    public enum GalsavanObservationWeightUnit
    {
        Kilogram = 0,
        Gram
    }

    /// <summary>
    /// Units of a body height observation.
    /// </summary>
    public enum GalsavanObservationHeightUnit
    {
        Centimeter = 0,
        Meter
    }
}
