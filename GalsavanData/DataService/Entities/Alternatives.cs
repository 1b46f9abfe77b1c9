using System;
using System.Collections.Generic;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    public class GalsavanAmr : Entity
    {
        private GalsavanAmrType _Type;
        public GalsavanAmrType Type { get => _Type; set => Set(ref _Type, value); }

        private string _Text;
        public string Text { get => _Text; set => Set(ref _Text, value); }

        private string _FileName;
        public string FileName { get => _FileName; set => Set(ref _FileName, value); }
    }

    public class GalsavanAmrCollection : GalsavanEntityCollection<GalsavanAmr>
    {
    }

    public class GalsavanArv : Entity
    {
        private string _HintText;
        public string HintText { get => _HintText; set => Set(ref _HintText, value); }

        private GalsavanArvPackageGroup _AlternativePackageGroup;
        public GalsavanArvPackageGroup AlternativePackageGroup { get => _AlternativePackageGroup; set => Set(ref _AlternativePackageGroup, value); }
    }

    public class GalsavanArvCollection : GalsavanEntityCollection<GalsavanArv>
    {
    }

    public class GalsavanArvPackageGroup : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private GalsavanArvPackageGroupCollection _PackageList = new GalsavanArvPackageGroupCollection();
        /// <summary>
        /// Starts empty, but the setter stores null as given.
        /// </summary>
        public GalsavanArvPackageGroupCollection PackageList { get => _PackageList; set => Set(ref _PackageList, value); }
    }

    public class GalsavanArvPackage : Entity
    {
        private GalsavanProductPackage _Package;
        public GalsavanProductPackage Package { get => _Package; set => Set(ref _Package, value); }
    }

    /// <summary>
    /// Holds GalsavanArvPackage items, one package each, despite the group in its name.
    /// </summary>
    public class GalsavanArvPackageGroupCollection : GalsavanEntityCollection<GalsavanArvPackage>
    {
    }

    public class GalsavanBenefitAssessment : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private GalsavanBenefitAssessmentPatientGroupCollection _PatientGroups = new GalsavanBenefitAssessmentPatientGroupCollection();
        public GalsavanBenefitAssessmentPatientGroupCollection PatientGroups { get => _PatientGroups; set => Set(ref _PatientGroups, value); }
    }

    public class GalsavanBenefitAssessmentCollection : GalsavanEntityCollection<GalsavanBenefitAssessment>
    {
    }

    public class GalsavanBenefitAssessmentPatientGroup : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Benefit;
        public string Benefit { get => _Benefit; set => Set(ref _Benefit, value); }

        private int? _DocumentId;
        public int? DocumentId { get => _DocumentId; set => Set(ref _DocumentId, value); }
    }

    public class GalsavanBenefitAssessmentPatientGroupCollection : GalsavanEntityCollection<GalsavanBenefitAssessmentPatientGroup>
    {
    }

    public class RmAlternativePackagesResult : Entity
    {
        private GalsavanRmStatusCode _Status;
        public GalsavanRmStatusCode Status { get => _Status; set => Set(ref _Status, value); }

        private GalsavanProductPackageCollection _Packages = new GalsavanProductPackageCollection();
        /// <summary>
        /// Starts empty. The Status tells how to read an empty list.
        /// </summary>
        public GalsavanProductPackageCollection Packages { get => _Packages; set => Set(ref _Packages, value); }
    }

    public class GalsavanHaevgSubstitutionPackage : Entity
    {
        /// <summary>
        /// PZNs are kept as text so leading zeros survive.
        /// </summary>
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _ActiveIngredientName;
        public string ActiveIngredientName { get => _ActiveIngredientName; set => Set(ref _ActiveIngredientName, value); }

        private bool _IsPriscus;
        public bool IsPriscus { get => _IsPriscus; set => Set(ref _IsPriscus, value); }

        private GalsavanHaevgCategory _Category;
        public GalsavanHaevgCategory Category { get => _Category; set => Set(ref _Category, value); }
    }

    public class GalsavanHaevgSubstitutionPackageCollection : GalsavanEntityCollection<GalsavanHaevgSubstitutionPackage>
    {
        public GalsavanHaevgSubstitutionPackageCollection() { }

        /// <summary>
        /// Builds a collection from any sequence, e.g. a LINQ query over another collection.
        /// </summary>
        public GalsavanHaevgSubstitutionPackageCollection(IEnumerable<GalsavanHaevgSubstitutionPackage> items) : base(items) { }
    }

    /// <summary>
    /// Carries only the category of one package.
    /// </summary>
    public class GalsavanHaevgPackageDataResult : Entity
    {
        private GalsavanHaevgCategory _Category;
        public GalsavanHaevgCategory Category { get => _Category; set => Set(ref _Category, value); }
    }
}
