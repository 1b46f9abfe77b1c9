using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    public class GalsavanHaevgPackageCollection : GalsavanEntityCollection<GalsavanHaevgSubstitutionPackage>
    {
        public GalsavanHaevgPackageCollection() { }

        public GalsavanHaevgPackageCollection(IEnumerable<GalsavanHaevgSubstitutionPackage> items) : base(items) { }
    }

    public class GalsavanDrugGuideline : Entity
    {
        private string _FileName;
        public string FileName { get => _FileName; set => Set(ref _FileName, value); }

        private string _Description;
        public string Description { get => _Description; set => Set(ref _Description, value); }
    }

    public class GalsavanDrugGuidelineCollection : GalsavanEntityCollection<GalsavanDrugGuideline>
    {
        public GalsavanDrugGuidelineCollection() { }

        public GalsavanDrugGuidelineCollection(IEnumerable<GalsavanDrugGuideline> items) : base(items) { }
    }

    public class GalsavanFilterValue : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private int _Count;
        public int Count { get => _Count; set => Set(ref _Count, value); }

        private bool _IsChecked;
        public bool IsChecked { get => _IsChecked; set => Set(ref _IsChecked, value); }
    }

    public class GalsavanFilterValueCollection : GalsavanEntityCollection<GalsavanFilterValue>
    {
        /// <summary>
        /// True when every value is checked, false when none is, null when some are.
        /// </summary>
        [JsonIgnore]
        public bool? CheckedState => this.All(value => value.IsChecked) && Count > 0 ? true : this.Any(value => value.IsChecked) ? null : false;

        public void SetChecked(bool isChecked)
        {
            foreach (var value in this)
            {
                value.IsChecked = isChecked;
            }
        }
    }

    /// <summary>
    /// The patient of a practice-system bundle as the data service knows it: the insurer that its
    /// catalogue holds for the bundle's IKNR (null when the catalogue has none).
    /// </summary>
    public class GalsavanDataPatient : Entity
    {
        public string InsuranceCompanyName { get; set; }
    }
}
