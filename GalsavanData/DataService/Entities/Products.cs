using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Collection properties start as empty instances, so a new product reads as having no codes,
    /// items or packages rather than null.
    /// </summary>
    public class GalsavanProduct : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _CompanyName;
        public string CompanyName { get => _CompanyName; set => Set(ref _CompanyName, value); }

        private string _PharmForm;
        public string PharmForm { get => _PharmForm; set => Set(ref _PharmForm, value); }

        private string _HintText;
        public string HintText { get => _HintText; set => Set(ref _HintText, value); }

        private GalsavanDispensingType _DispensingType;
        public GalsavanDispensingType DispensingType { get => _DispensingType; set => Set(ref _DispensingType, value); }

        /// <summary>
        /// The flags are independent bools with no rule tying them together. All default to false,
        /// so an unset product reads as none of them.
        /// </summary>
        private bool _IsOtc;
        public bool IsOtc { get => _IsOtc; set => Set(ref _IsOtc, value); }

        private bool _IsOtx;
        public bool IsOtx { get => _IsOtx; set => Set(ref _IsOtx, value); }

        private bool _IsDiGA;
        public bool IsDiGA { get => _IsDiGA; set => Set(ref _IsDiGA, value); }

        private bool _IsBandage;
        public bool IsBandage { get => _IsBandage; set => Set(ref _IsBandage, value); }

        private bool _IsLifestyle;
        public bool IsLifestyle { get => _IsLifestyle; set => Set(ref _IsLifestyle, value); }

        private bool _IsMedicineProduct;
        public bool IsMedicineProduct { get => _IsMedicineProduct; set => Set(ref _IsMedicineProduct, value); }

        private bool _IsMedicineProductException;
        public bool IsMedicineProductException { get => _IsMedicineProductException; set => Set(ref _IsMedicineProductException, value); }

        private bool _IsNegative;
        public bool IsNegative { get => _IsNegative; set => Set(ref _IsNegative, value); }

        private bool _IsPriceUvP;
        public bool IsPriceUvP { get => _IsPriceUvP; set => Set(ref _IsPriceUvP, value); }

        private bool _IsThalidomide;
        public bool IsThalidomide { get => _IsThalidomide; set => Set(ref _IsThalidomide, value); }

        private bool _IsVaccine;
        public bool IsVaccine { get => _IsVaccine; set => Set(ref _IsVaccine, value); }

        private bool _IsPriscus;
        public bool IsPriscus { get => _IsPriscus; set => Set(ref _IsPriscus, value); }

        /// <summary>
        /// This is nullable, so null (not set) stays distinct from 0.
        /// </summary>
        private int? _TransfusionLaw;
        public int? TransfusionLaw { get => _TransfusionLaw; set => Set(ref _TransfusionLaw, value); }

        /// <summary>
        /// Only ids are held here, and the product carries no document content. Null means there is
        /// no id.
        /// </summary>
        private int? _BasicInformationDocumentId;
        public int? BasicInformationDocumentId { get => _BasicInformationDocumentId; set => Set(ref _BasicInformationDocumentId, value); }

        private int? _ExtendedInformationDocumentId;
        public int? ExtendedInformationDocumentId { get => _ExtendedInformationDocumentId; set => Set(ref _ExtendedInformationDocumentId, value); }

        private int? _ExtendedInformationOriginalDocumentId;
        public int? ExtendedInformationOriginalDocumentId { get => _ExtendedInformationOriginalDocumentId; set => Set(ref _ExtendedInformationOriginalDocumentId, value); }

        /// <summary>
        /// AtcCodes and IcdCodes share one entry type, so only the property tells them apart.
        /// </summary>
        private GalsavanCatalogEntryCollection _AtcCodes = new GalsavanCatalogEntryCollection();
        public GalsavanCatalogEntryCollection AtcCodes { get => _AtcCodes; set => Set(ref _AtcCodes, value); }

        private GalsavanCatalogEntryCollection _IcdCodes = new GalsavanCatalogEntryCollection();
        public GalsavanCatalogEntryCollection IcdCodes { get => _IcdCodes; set => Set(ref _IcdCodes, value); }

        /// <summary>
        /// These are product-level Items, kept apart from the Items each package holds.
        /// </summary>
        private GalsavanItemCollection _Items = new GalsavanItemCollection();
        public GalsavanItemCollection Items { get => _Items; set => Set(ref _Items, value); }

        private GalsavanProductPackageCollection _Packages = new GalsavanProductPackageCollection();
        public GalsavanProductPackageCollection Packages { get => _Packages; set => Set(ref _Packages, value); }

        private GalsavanAmrCollection _Amr = new GalsavanAmrCollection();
        public GalsavanAmrCollection Amr { get => _Amr; set => Set(ref _Amr, value); }

        private GalsavanArvCollection _Arv = new GalsavanArvCollection();
        public GalsavanArvCollection Arv { get => _Arv; set => Set(ref _Arv, value); }

        private GalsavanBenefitAssessmentCollection _BenefitAssessments = new GalsavanBenefitAssessmentCollection();
        public GalsavanBenefitAssessmentCollection BenefitAssessments { get => _BenefitAssessments; set => Set(ref _BenefitAssessments, value); }

        private GalsavanCompanyCollection _Companies = new GalsavanCompanyCollection();
        public GalsavanCompanyCollection Companies { get => _Companies; set => Set(ref _Companies, value); }

        /// <summary>
        /// JsonIgnore keeps the thin data out of serialized JSON. A deserialized product has it
        /// null until AssociateProductThin runs again.
        /// </summary>
        private GalsavanProductThin _AssociatedProductThin;
        [JsonIgnore]
        public GalsavanProductThin AssociatedProductThin { get => _AssociatedProductThin; set => Set(ref _AssociatedProductThin, value); }

        /// <summary>
        /// Joins the thin (practice-specific) data to this product and to each of its packages by id.
        /// </summary>
        public void AssociateProductThin(GalsavanProductThin productThin)
        {
            // This is assigned even when null, so passing null clears an earlier association.
            AssociatedProductThin = productThin;
            // A null Packages is walked as empty instead of throwing. Every package is
            // overwritten: it gets null when productThin, its Packages, or a thin package with the
            // same Id is missing. With duplicate Ids the first thin package wins. Packages added
            // after this call stay unassociated until it runs again.
            foreach (var package in Packages ?? new GalsavanProductPackageCollection())
            {
                package.AssociatedProductPackageThin = productThin?.Packages?.FirstOrDefault(thin => thin.Id == package.Id);
            }
        }
    }

    public class GalsavanProductCollection : GalsavanEntityCollection<GalsavanProduct>
    {
        public GalsavanProductCollection() { }

        /// <summary>
        /// A null sequence yields an empty collection through the base constructor.
        /// </summary>
        public GalsavanProductCollection(IEnumerable<GalsavanProduct> items) : base(items) { }
    }

    /// <summary>
    /// The prices are nullable decimals, so null means no price and stays distinct from a price of
    /// 0.
    /// </summary>
    public class GalsavanProductPackage : Entity
    {
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _NameRecipe;
        public string NameRecipe { get => _NameRecipe; set => Set(ref _NameRecipe, value); }

        private string _CompanyName;
        public string CompanyName { get => _CompanyName; set => Set(ref _CompanyName, value); }

        /// <summary>
        /// Null means no norm size, which is distinct from the enum's default value.
        /// </summary>
        private GalsavanPackageNormSize? _NormSize;
        public GalsavanPackageNormSize? NormSize { get => _NormSize; set => Set(ref _NormSize, value); }

        private decimal? _SizeAmount;
        public decimal? SizeAmount { get => _SizeAmount; set => Set(ref _SizeAmount, value); }

        /// <summary>
        /// The unit is free text beside SizeAmount. Nothing here converts or checks the two against
        /// each other.
        /// </summary>
        private string _SizeUnit;
        public string SizeUnit { get => _SizeUnit; set => Set(ref _SizeUnit, value); }

        private int? _PackageItemCount;
        public int? PackageItemCount { get => _PackageItemCount; set => Set(ref _PackageItemCount, value); }

        private string _PharmFormIfa;
        public string PharmFormIfa { get => _PharmFormIfa; set => Set(ref _PharmFormIfa, value); }

        private decimal? _PricePharmacySale;
        public decimal? PricePharmacySale { get => _PricePharmacySale; set => Set(ref _PricePharmacySale, value); }

        private decimal? _PriceRecommended;
        public decimal? PriceRecommended { get => _PriceRecommended; set => Set(ref _PriceRecommended, value); }

        private decimal? _PricePatientPayment;
        public decimal? PricePatientPayment { get => _PricePatientPayment; set => Set(ref _PricePatientPayment, value); }

        private decimal? _PricePatientPaymentAdd;
        public decimal? PricePatientPaymentAdd { get => _PricePatientPaymentAdd; set => Set(ref _PricePatientPaymentAdd, value); }

        private decimal? _PriceDiscount130B;
        public decimal? PriceDiscount130B { get => _PriceDiscount130B; set => Set(ref _PriceDiscount130B, value); }

        private decimal? _PriceFixed;
        public decimal? PriceFixed { get => _PriceFixed; set => Set(ref _PriceFixed, value); }

        private string _PriceComparisonGroup2;
        public string PriceComparisonGroup2 { get => _PriceComparisonGroup2; set => Set(ref _PriceComparisonGroup2, value); }

        private bool _IsSample;
        public bool IsSample { get => _IsSample; set => Set(ref _IsSample, value); }

        private bool _IsOtherProductForWoundTreatment;
        public bool IsOtherProductForWoundTreatment { get => _IsOtherProductForWoundTreatment; set => Set(ref _IsOtherProductForWoundTreatment, value); }

        /// <summary>
        /// These are package-level Items, separate from the product's own Items. They start empty.
        /// </summary>
        private GalsavanItemCollection _Items = new GalsavanItemCollection();
        public GalsavanItemCollection Items { get => _Items; set => Set(ref _Items, value); }

        /// <summary>
        /// This is not serialized, so a deserialized package holds the enum's default until it is
        /// set again.
        /// </summary>
        private GalsavanRmPackageType _RmPackageType;
        [JsonIgnore]
        public GalsavanRmPackageType RmPackageType { get => _RmPackageType; set => Set(ref _RmPackageType, value); }

        private GalsavanProductPackageThin _AssociatedProductPackageThin;
        /// <summary>
        /// This is filled by GalsavanProduct.AssociateProductThin and is not serialized, so it is
        /// null after deserialization.
        /// </summary>
        [JsonIgnore]
        public GalsavanProductPackageThin AssociatedProductPackageThin { get => _AssociatedProductPackageThin; set => Set(ref _AssociatedProductPackageThin, value); }
    }

    public class GalsavanProductPackageCollection : GalsavanEntityCollection<GalsavanProductPackage>
    {
        public GalsavanProductPackageCollection() { }

        public GalsavanProductPackageCollection(IEnumerable<GalsavanProductPackage> items) : base(items) { }
    }

    /// <summary>
    /// The thin packages are matched to the product's packages by Id, not by Pzn, so differing Ids
    /// leave a package unassociated even when its Pzn matches.
    /// </summary>
    public class GalsavanProductThin : Entity
    {
        private bool _HasAmr1;
        public bool HasAmr1 { get => _HasAmr1; set => Set(ref _HasAmr1, value); }

        private bool _HasAmr3Exclusion;
        public bool HasAmr3Exclusion { get => _HasAmr3Exclusion; set => Set(ref _HasAmr3Exclusion, value); }

        private GalsavanProductPackageThinCollection _Packages = new GalsavanProductPackageThinCollection();
        public GalsavanProductPackageThinCollection Packages { get => _Packages; set => Set(ref _Packages, value); }
    }

    public class GalsavanProductPackageThin : Entity
    {
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private bool _ComputedIsHouseList;
        public bool ComputedIsHouseList { get => _ComputedIsHouseList; set => Set(ref _ComputedIsHouseList, value); }

        private GalsavanHaevgCategory _HaevgCategory;
        public GalsavanHaevgCategory HaevgCategory { get => _HaevgCategory; set => Set(ref _HaevgCategory, value); }
    }

    public class GalsavanProductPackageThinCollection : GalsavanEntityCollection<GalsavanProductPackageThin>
    {
    }

    /// <summary>
    /// BaseCount is nullable, so null means no count was given rather than 0.
    /// </summary>
    public class GalsavanItem : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private decimal? _BaseCount;
        public decimal? BaseCount { get => _BaseCount; set => Set(ref _BaseCount, value); }

        private string _BaseMoleculeUnitCode;
        public string BaseMoleculeUnitCode { get => _BaseMoleculeUnitCode; set => Set(ref _BaseMoleculeUnitCode, value); }

        private GalsavanCatalogEntryCollection _AtcCodes = new GalsavanCatalogEntryCollection();
        public GalsavanCatalogEntryCollection AtcCodes { get => _AtcCodes; set => Set(ref _AtcCodes, value); }

        private GalsavanCompositionElementCollection _CompositionElements = new GalsavanCompositionElementCollection();
        public GalsavanCompositionElementCollection CompositionElements { get => _CompositionElements; set => Set(ref _CompositionElements, value); }
    }

    public class GalsavanItemCollection : GalsavanEntityCollection<GalsavanItem>
    {
    }

    public class GalsavanCompositionElement : Entity
    {
        /// <summary>
        /// This is a plain int, so an unset element reads 0.
        /// </summary>
        private int _MoleculeID;
        public int MoleculeID { get => _MoleculeID; set => Set(ref _MoleculeID, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private GalsavanMoleculeType _Type;
        public GalsavanMoleculeType Type { get => _Type; set => Set(ref _Type, value); }

        private decimal? _MassFrom;
        public decimal? MassFrom { get => _MassFrom; set => Set(ref _MassFrom, value); }

        private string _Unit;
        public string Unit { get => _Unit; set => Set(ref _Unit, value); }

        /// <summary>
        /// Equivalents has the same type as its owner, so elements nest to any depth, and code
        /// walking them must recurse. The initializer creates only an empty collection, not an
        /// element, so construction does not recurse.
        /// </summary>
        private GalsavanCompositionElementCollection _Equivalents = new GalsavanCompositionElementCollection();
        public GalsavanCompositionElementCollection Equivalents { get => _Equivalents; set => Set(ref _Equivalents, value); }
    }

    public class GalsavanCompositionElementCollection : GalsavanEntityCollection<GalsavanCompositionElement>
    {
        public GalsavanCompositionElementCollection() { }

        /// <summary>
        /// A null sequence yields an empty collection through the base constructor.
        /// </summary>
        public GalsavanCompositionElementCollection(IEnumerable<GalsavanCompositionElement> items) : base(items) { }
    }

    public class GalsavanMolecule : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Check state is not serialized, so molecules read back from JSON start unchecked.
        /// </summary>
        private bool _IsChecked;
        [JsonIgnore]
        public bool IsChecked { get => _IsChecked; set => Set(ref _IsChecked, value); }
    }

    public class GalsavanMoleculeCollection : GalsavanEntityCollection<GalsavanMolecule>
    {
        public GalsavanMoleculeCollection() { }

        /// <summary>
        /// A null sequence yields an empty collection through the base constructor.
        /// </summary>
        public GalsavanMoleculeCollection(IEnumerable<GalsavanMolecule> items) : base(items) { }
    }

    public class GalsavanCompany : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }
    }

    public class GalsavanCompanyCollection : GalsavanEntityCollection<GalsavanCompany>
    {
    }

    public class GalsavanContact : Entity
    {
        /// <summary>
        /// This is a free string, not an enum like the other Type properties, so no fixed set of
        /// values is enforced.
        /// </summary>
        private string _Type;
        public string Type { get => _Type; set => Set(ref _Type, value); }
    }

    public class GalsavanContactCollection : GalsavanEntityCollection<GalsavanContact>
    {
    }
}
