using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;
using GalsavanData.Data;
using ValbeRia.Data;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Blocks starts empty. Identification, Patient and Author are null until assigned and need a
    /// check before use.
    /// </summary>
    public class GalsavanMedPlan : Entity
    {
        private GalsavanMedPlanIdentification _Identification;
        public GalsavanMedPlanIdentification Identification { get => _Identification; set => Set(ref _Identification, value); }

        private GalsavanMedPlanPatient _Patient;
        public GalsavanMedPlanPatient Patient { get => _Patient; set => Set(ref _Patient, value); }

        private GalsavanMedPlanAuthor _Author;
        public GalsavanMedPlanAuthor Author { get => _Author; set => Set(ref _Author, value); }

        private GalsavanMedPlanBlockCollection _Blocks = new GalsavanMedPlanBlockCollection();
        public GalsavanMedPlanBlockCollection Blocks { get => _Blocks; set => Set(ref _Blocks, value); }
    }

    public class GalsavanMedPlanIdentification : Entity
    {
        /// <summary>The plan's instance id; all pages of one printed plan carry the same.</summary>
        private string _IdentificationName;
        public string IdentificationName { get => _IdentificationName; set => Set(ref _IdentificationName, value); }

        private string _EmpHigherLevelLECommentary;
        public string EmpHigherLevelLECommentary { get => _EmpHigherLevelLECommentary; set => Set(ref _EmpHigherLevelLECommentary, value); }
    }

    public class GalsavanMedPlanPatient : Entity
    {
        private string _FirstName;
        public string FirstName { get => _FirstName; set => Set(ref _FirstName, value); }

        private string _LastName;
        public string LastName { get => _LastName; set => Set(ref _LastName, value); }

        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private string _PrefixWord;
        public string PrefixWord { get => _PrefixWord; set => Set(ref _PrefixWord, value); }

        private string _NameSuffix;
        public string NameSuffix { get => _NameSuffix; set => Set(ref _NameSuffix, value); }

        private PartialDate _Birthday;
        public PartialDate Birthday { get => _Birthday; set => Set(ref _Birthday, value); }

        private string _InsuranceID;
        public string InsuranceID { get => _InsuranceID; set => Set(ref _InsuranceID, value); }

        private GalsavanMedPlanPatientGender _Gender;
        public GalsavanMedPlanPatientGender Gender { get => _Gender; set => Set(ref _Gender, value); }

        private string _Allergies;
        public string Allergies { get => _Allergies; set => Set(ref _Allergies, value); }

        /// <summary>
        /// Pregnant and BreastFeeding are plain bools defaulting to false, so "not stated" cannot
        /// be told apart from "no".
        /// </summary>
        private bool _Pregnant;
        public bool Pregnant { get => _Pregnant; set => Set(ref _Pregnant, value); }

        private bool _BreastFeeding;
        public bool BreastFeeding { get => _BreastFeeding; set => Set(ref _BreastFeeding, value); }

        /// <summary>
        /// Weight, Height and Creatinine use null for "not recorded", so a 0 would be taken as a
        /// real measurement.
        /// </summary>
        private decimal? _Weight;
        public decimal? Weight { get => _Weight; set => Set(ref _Weight, value); }

        private decimal? _Height;
        public decimal? Height { get => _Height; set => Set(ref _Height, value); }

        private decimal? _Creatinine;
        public decimal? Creatinine { get => _Creatinine; set => Set(ref _Creatinine, value); }
    }

    public class GalsavanMedPlanAuthor : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Lanr;
        public string Lanr { get => _Lanr; set => Set(ref _Lanr, value); }

        private string _Street;
        public string Street { get => _Street; set => Set(ref _Street, value); }

        private string _ZipCode;
        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }

        private string _City;
        public string City { get => _City; set => Set(ref _City, value); }

        private string _Phone;
        public string Phone { get => _Phone; set => Set(ref _Phone, value); }

        private string _Email;
        public string Email { get => _Email; set => Set(ref _Email, value); }
    }

    public class GalsavanMedPlanBlock : Entity
    {
        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        /// <summary>
        /// Each block gets its own empty Entries collection, so blocks never share one list by
        /// default.
        /// </summary>
        private GalsavanMedPlanBlockEntryCollection _Entries = new GalsavanMedPlanBlockEntryCollection();
        public GalsavanMedPlanBlockEntryCollection Entries { get => _Entries; set => Set(ref _Entries, value); }

        /// <summary>The printed page the block stands on, and the plan's number of pages.</summary>
        private int? _Page;
        /// <summary>
        /// Null on either means no page is known. Nothing here checks that Page lies between 1 and
        /// PageCount.
        /// </summary>
        public int? Page { get => _Page; set => Set(ref _Page, value); }

        private int? _PageCount;
        public int? PageCount { get => _PageCount; set => Set(ref _PageCount, value); }
    }

    public class GalsavanMedPlanBlockCollection : GalsavanEntityCollection<GalsavanMedPlanBlock>
    {
    }

    public class GalsavanMedPlanBlockEntry : Entity
    {
        private GalsavanMedPlanBlockEntryType _Type;
        public GalsavanMedPlanBlockEntryType Type { get => _Type; set => Set(ref _Type, value); }

        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _DrugName;
        public string DrugName { get => _DrugName; set => Set(ref _DrugName, value); }

        private string _ActiveSubstanceName;
        public string ActiveSubstanceName { get => _ActiveSubstanceName; set => Set(ref _ActiveSubstanceName, value); }

        private string _Strength;
        public string Strength { get => _Strength; set => Set(ref _Strength, value); }

        private string _PharmFormCode;
        public string PharmFormCode { get => _PharmFormCode; set => Set(ref _PharmFormCode, value); }

        private Dosage _Dosage;
        public Dosage Dosage { get => _Dosage; set => Set(ref _Dosage, value); }

        private string _AdditionalText;
        public string AdditionalText { get => _AdditionalText; set => Set(ref _AdditionalText, value); }

        /// <summary>
        /// EmpBmpIndicator defaults to false. EmpHistoricized is nullable and so keeps a third,
        /// unset state.
        /// </summary>
        private bool _EmpBmpIndicator;
        public bool EmpBmpIndicator { get => _EmpBmpIndicator; set => Set(ref _EmpBmpIndicator, value); }

        private bool? _EmpHistoricized;
        public bool? EmpHistoricized { get => _EmpHistoricized; set => Set(ref _EmpHistoricized, value); }

        /// <summary>
        /// These dates are nullable, so null means never recorded rather than a default date such
        /// as DateTime.MinValue.
        /// </summary>
        private DateTime? _EmpRecordedDate;
        public DateTime? EmpRecordedDate { get => _EmpRecordedDate; set => Set(ref _EmpRecordedDate, value); }

        private DateTime? _EmpLastChangeDate;
        public DateTime? EmpLastChangeDate { get => _EmpLastChangeDate; set => Set(ref _EmpLastChangeDate, value); }

        private DateTime? _EmpEndDate;
        public DateTime? EmpEndDate { get => _EmpEndDate; set => Set(ref _EmpEndDate, value); }

        private string _EmpComment;
        public string EmpComment { get => _EmpComment; set => Set(ref _EmpComment, value); }
    }

    public class GalsavanMedPlanBlockEntryCollection : GalsavanEntityCollection<GalsavanMedPlanBlockEntry>
    {
        public GalsavanMedPlanBlockEntryCollection() { }

        /// <summary>
        /// A null sequence yields an empty collection through the base constructor.
        /// </summary>
        public GalsavanMedPlanBlockEntryCollection(IEnumerable<GalsavanMedPlanBlockEntry> items) : base(items) { }
    }

    /// <summary>
    /// A medication plan made ready for printing and sending: the carrier segments (one per page) of
    /// the printed plan and of the eMP, and the PDF.
    /// </summary>
    public class GalsavanMedPlanDocument : Entity
    {
        /// <summary>
        /// Each array holds one string per page, so its length is the page count. Both arrays and
        /// Pdf are null until assigned.
        /// </summary>
        private string[] _CarrierSegments;
        public string[] CarrierSegments { get => _CarrierSegments; set => Set(ref _CarrierSegments, value); }

        private string[] _CarrierSegmentsEmp;
        public string[] CarrierSegmentsEmp { get => _CarrierSegmentsEmp; set => Set(ref _CarrierSegmentsEmp, value); }

        /// <summary>
        /// Newtonsoft.Json writes a byte array as a base64 string, so the serialized size is about
        /// four thirds of the PDF's size.
        /// </summary>
        private byte[] _Pdf;
        public byte[] Pdf { get => _Pdf; set => Set(ref _Pdf, value); }
    }
}
