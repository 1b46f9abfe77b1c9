using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    public class GalsavanDiga : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private GalsavanDigaManufacturer _Manufacturer;
        public GalsavanDigaManufacturer Manufacturer { get => _Manufacturer; set => Set(ref _Manufacturer, value); }

        private string _Status;
        public string Status { get => _Status; set => Set(ref _Status, value); }

        private string _Url;
        public string Url { get => _Url; set => Set(ref _Url, value); }

        private GalsavanDigaModuleCollection _Modules = new GalsavanDigaModuleCollection();
        public GalsavanDigaModuleCollection Modules { get => _Modules; set => Set(ref _Modules, value); }

        private GalsavanEntityCollection<GalsavanDigaDocument> _Documents = new GalsavanEntityCollection<GalsavanDigaDocument>();
        /// <summary>
        /// A plain generic collection, not a dedicated subclass like the others.
        /// </summary>
        public GalsavanEntityCollection<GalsavanDigaDocument> Documents { get => _Documents; set => Set(ref _Documents, value); }

        /// <summary>
        /// Name, manufacturer and module names, for the search box's suggestions.
        /// </summary>
        public IEnumerable<string> GetAutoCompleteEntries()
        {
            // Order is name, company, then module names. Blank and null entries are dropped;
            // duplicates are kept. A null module list leaves just the first two.
            return new[] { Name, Manufacturer?.CompanyName }.Concat(Modules?.Select(module => module.Name) ?? Enumerable.Empty<string>()).Where(entry => !string.IsNullOrWhiteSpace(entry));
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Restores the back link that JsonIgnore on GalsavanDigaModule.Diga drops. Modules
            // added in code keep a null Diga until it is set by hand.
            foreach (var module in Modules ?? new GalsavanDigaModuleCollection()) module.Diga = this;
        }
    }

    public class GalsavanDigaCollection : GalsavanEntityCollection<GalsavanDiga>
    {
    }

    public class GalsavanDigaModule : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string[] _Languages = new string[0];
        /// <summary>
        /// The arrays start empty, but their setters store null as given.
        /// </summary>
        public string[] Languages { get => _Languages; set => Set(ref _Languages, value); }

        private string[] _GenderGroups = new string[0];
        public string[] GenderGroups { get => _GenderGroups; set => Set(ref _GenderGroups, value); }

        private string _AdditionalHardware;
        public string AdditionalHardware { get => _AdditionalHardware; set => Set(ref _AdditionalHardware, value); }

        private string _AdditionalHardwareDescription;
        public string AdditionalHardwareDescription { get => _AdditionalHardwareDescription; set => Set(ref _AdditionalHardwareDescription, value); }

        private GalsavanDigaPrescriptionUnitCollection _PrescriptionUnits = new GalsavanDigaPrescriptionUnitCollection();
        public GalsavanDigaPrescriptionUnitCollection PrescriptionUnits { get => _PrescriptionUnits; set => Set(ref _PrescriptionUnits, value); }

        private GalsavanDiga _Diga;
        [JsonIgnore]
        public GalsavanDiga Diga { get => _Diga; set => Set(ref _Diga, value); }
    }

    public class GalsavanDigaModuleCollection : GalsavanEntityCollection<GalsavanDigaModule>
    {
        public GalsavanDigaModuleCollection() { }

        public GalsavanDigaModuleCollection(IEnumerable<GalsavanDigaModule> items) : base(items) { }
    }

    public class GalsavanDigaPrescriptionUnit : Entity
    {
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private decimal? _PriceValue;
        public decimal? PriceValue { get => _PriceValue; set => Set(ref _PriceValue, value); }

        private decimal? _MaximumPriceValue;
        public decimal? MaximumPriceValue { get => _MaximumPriceValue; set => Set(ref _MaximumPriceValue, value); }

        private string _DurationOfApplication;
        public string DurationOfApplication { get => _DurationOfApplication; set => Set(ref _DurationOfApplication, value); }

        private string _ContraindicationExlusionCriteria;
        public string ContraindicationExlusionCriteria { get => _ContraindicationExlusionCriteria; set => Set(ref _ContraindicationExlusionCriteria, value); }

        private GalsavanDigaIndication[] _Indications;
        /// <summary>
        /// Unlike the catalogs below, Indications and Contraindications start as null.
        /// </summary>
        public GalsavanDigaIndication[] Indications { get => _Indications; set => Set(ref _Indications, value); }

        private GalsavanDigaIndication[] _Contraindications;
        public GalsavanDigaIndication[] Contraindications { get => _Contraindications; set => Set(ref _Contraindications, value); }

        private GalsavanCatalogEntryCollection _IndicationsCatalog = new GalsavanCatalogEntryCollection();
        /// <summary>
        /// Parent links inside these trees come from GalsavanCatalogEntry's own OnDeserialized.
        /// </summary>
        public GalsavanCatalogEntryCollection IndicationsCatalog { get => _IndicationsCatalog; set => Set(ref _IndicationsCatalog, value); }

        private GalsavanCatalogEntryCollection _ContraindicationsCatalog = new GalsavanCatalogEntryCollection();
        public GalsavanCatalogEntryCollection ContraindicationsCatalog { get => _ContraindicationsCatalog; set => Set(ref _ContraindicationsCatalog, value); }

        private string[] _AgeGroups = new string[0];
        public string[] AgeGroups { get => _AgeGroups; set => Set(ref _AgeGroups, value); }

        /// <summary>
        /// The gender groups of all DiGAs that the unit's module does not list; set after loading.
        /// </summary>
        private IEnumerable<string> _InappropriateGenderGroups = new string[0];
        /// <summary>
        /// Not stored. It stays empty until filled in, so a check made before then finds no
        /// inappropriate groups.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> InappropriateGenderGroups { get => _InappropriateGenderGroups; set => Set(ref _InappropriateGenderGroups, value); }
    }

    public class GalsavanDigaPrescriptionUnitCollection : GalsavanEntityCollection<GalsavanDigaPrescriptionUnit>
    {
    }

    public class GalsavanDigaIndication : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Display;
        public string Display { get => _Display; set => Set(ref _Display, value); }
    }

    public class GalsavanDigaManufacturer : Entity
    {
        private string _CompanyName;
        public string CompanyName { get => _CompanyName; set => Set(ref _CompanyName, value); }

        private string _ContactName;
        public string ContactName { get => _ContactName; set => Set(ref _ContactName, value); }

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

        /// <summary>
        /// Address and contact lines of the manufacturer, comma-separated, for the prescription.
        /// </summary>
        public string GetContactDetailsAsString()
        {
            // The zip code and city are joined and trimmed, so a missing city leaves no stray
            // space. When both are missing, that part is dropped along with any other blank part.
            return string.Join(", ", new[] { Street, (ZipCode + " " + City).Trim(), Phone, Email }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    public class GalsavanDigaDocument : Entity
    {
        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private string _Url;
        public string Url { get => _Url; set => Set(ref _Url, value); }
    }
}
