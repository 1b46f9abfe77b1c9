using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    public class GalsavanCatalogEntry : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private GalsavanCatalogEntryCollection _Children = new GalsavanCatalogEntryCollection();
        public GalsavanCatalogEntryCollection Children { get => _Children; set => Set(ref _Children, value); }

        private GalsavanCatalogEntry _Parent;
        /// <summary>
        /// Ignored by JSON because child and parent refer to each other, which Newtonsoft rejects
        /// as a self-referencing loop. The link is restored in OnDeserialized.
        /// </summary>
        [JsonIgnore]
        public GalsavanCatalogEntry Parent { get => _Parent; set => Set(ref _Parent, value); }

        private bool _IsChecked;
        /// <summary>
        /// UI state is not stored, so it comes back false after every load.
        /// </summary>
        [JsonIgnore]
        public bool IsChecked { get => _IsChecked; set => Set(ref _IsChecked, value); }

        private bool _IsVisible;
        [JsonIgnore]
        public bool IsVisible { get => _IsVisible; set => Set(ref _IsVisible, value); }

        private bool _IsExpanded;
        [JsonIgnore]
        public bool IsExpanded { get => _IsExpanded; set => Set(ref _IsExpanded, value); }

        /// <summary>
        /// Runs after this entry's children are read. It links only the direct children; deeper
        /// levels are linked by each child's own callback. Entries added in code get no Parent from
        /// here.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            foreach (var child in Children ?? new GalsavanCatalogEntryCollection())
            {
                child.Parent = this;
            }
        }
    }

    public class GalsavanCatalogEntryCollection : GalsavanEntityCollection<GalsavanCatalogEntry>
    {
        public GalsavanCatalogEntryCollection() { }

        public GalsavanCatalogEntryCollection(IEnumerable<GalsavanCatalogEntry> items) : base(items) { }

        /// <summary>
        /// Returns every entry of the tree, each parent before its children.
        /// </summary>
        public GalsavanCatalogEntryCollection FlattenHierarchy()
        {
            // Depth-first, parent before children: A(B(C)), D gives A, B, C, D. A null entry is
            // added but has no children to follow.
            var result = new GalsavanCatalogEntryCollection();
            foreach (var entry in this)
            {
                result.Add(entry);
                if (entry?.Children != null) result.AddRange(entry.Children.FlattenHierarchy());
            }
            return result;
        }
    }

    public class GalsavanProMetaData : Entity
    {
        private string _Version;
        public string Version { get => _Version; set => Set(ref _Version, value); }

        /// <summary>
        /// Not nullable: a missing value reads as DateTime.MinValue.
        /// </summary>
        private DateTime _DatabaseDrugDate;
        public DateTime DatabaseDrugDate { get => _DatabaseDrugDate; set => Set(ref _DatabaseDrugDate, value); }
    }

    public class GalsavanProductSubGroup : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }
    }

    public class GalsavanProductSubGroupCollection : GalsavanEntityCollection<GalsavanProductSubGroup>
    {
    }

    public class GalsavanInsuranceCompany : Entity
    {
        private string _Iknr;
        public string Iknr { get => _Iknr; set => Set(ref _Iknr, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }
    }

    public class GalsavanInsuranceCompanyCollection : GalsavanEntityCollection<GalsavanInsuranceCompany>
    {
    }

    public class GalsavanInsuranceCompanyGroup : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private bool _IsCustomInsuranceCompany;
        public bool IsCustomInsuranceCompany { get => _IsCustomInsuranceCompany; set => Set(ref _IsCustomInsuranceCompany, value); }

        private GalsavanInsuranceCompanyCollection _InsuranceCompanies = new GalsavanInsuranceCompanyCollection();
        public GalsavanInsuranceCompanyCollection InsuranceCompanies { get => _InsuranceCompanies; set => Set(ref _InsuranceCompanies, value); }

        [JsonIgnore]
        public string[] Iknrs => InsuranceCompanies?.Select(company => company.Iknr).ToArray() ?? new string[0];

        /// <summary>False while the patient menu's search filters the group out.</summary>
        private bool _IsVisible = true;
        /// <summary>
        /// Starts true and is not stored, so every group is visible after loading.
        /// </summary>
        [JsonIgnore]
        public bool IsVisible { get => _IsVisible; set => Set(ref _IsVisible, value); }
    }

    public class GalsavanInsuranceCompanyGroupCollection : GalsavanEntityCollection<GalsavanInsuranceCompanyGroup>
    {
    }
}
