using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>
    /// A practice or a part of it (organisation tree). The unit without a parent is the practice itself; a unit's
    /// house list belongs to its house list unit.
    /// </summary>
    public sealed class GalsavanBusinessUnit : GalsavanEntity
    {
        private string _Name;
        private string _Name2;
        private string _Street;
        private string _ZipCode;
        private string _City;
        private string _Phone;
        private string _Fax;
        private string _Email;
        private string _Bsnr;
        private bool _EnableReleaseManagement;
        private GalsavanBusinessUnit _ParentBusinessUnit;
        private GalsavanBusinessUnit _HouseListBusinessUnit;
        private int _TotalUserCount;
        private GalsavanBusinessUnitCollection _BusinessUnits = new GalsavanBusinessUnitCollection();

        public string Name { get => _Name; set => Set(ref _Name, value); }
        public string Name2 { get => _Name2; set => Set(ref _Name2, value); }
        public string Street { get => _Street; set => Set(ref _Street, value); }
        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }
        public string City { get => _City; set => Set(ref _City, value); }
        public string Phone { get => _Phone; set => Set(ref _Phone, value); }
        public string Fax { get => _Fax; set => Set(ref _Fax, value); }
        public string Email { get => _Email; set => Set(ref _Email, value); }
        public string Bsnr { get => _Bsnr; set => Set(ref _Bsnr, value); }
        public bool EnableReleaseManagement { get => _EnableReleaseManagement; set => Set(ref _EnableReleaseManagement, value); }

        /// <summary>
        /// Ignored in JSON because children are serialised through BusinessUnits. A back reference
        /// to the parent would recurse endlessly.
        /// </summary>
        [JsonIgnore]
        public GalsavanBusinessUnit ParentBusinessUnit { get => _ParentBusinessUnit; set => Set(ref _ParentBusinessUnit, value); }

        [JsonIgnore]
        public GalsavanBusinessUnit HouseListBusinessUnit { get => _HouseListBusinessUnit; set => Set(ref _HouseListBusinessUnit, value); }

        /// <summary>
        /// Null when no house list unit is set.
        /// </summary>
        public int? HouseListBusinessUnitId => HouseListBusinessUnit?.Id;

        /// <summary>The child units.</summary>
        public GalsavanBusinessUnitCollection BusinessUnits { get => _BusinessUnits; set => Set(ref _BusinessUnits, value); }

        /// <summary>Number of users in this unit and its children, as read from the database.</summary>
        public int TotalUserCount { get => _TotalUserCount; set => Set(ref _TotalUserCount, value); }

        /// <summary>Trims the text fields before saving.</summary>
        public void Wellform()
        {
            // Null stays null; a text of only spaces becomes an empty string, not null.
            Name = Name?.Trim();
            Name2 = Name2?.Trim();
            Street = Street?.Trim();
            ZipCode = ZipCode?.Trim();
            City = City?.Trim();
            Phone = Phone?.Trim();
            Fax = Fax?.Trim();
            Email = Email?.Trim();
            Bsnr = Bsnr?.Trim();
        }

        public override string ToString() => Name;
    }

    public sealed class GalsavanBusinessUnitCollection : GalsavanEntityCollection<GalsavanBusinessUnit, GalsavanBusinessUnitCollection>
    {
        public GalsavanBusinessUnitCollection()
        {
        }

        public GalsavanBusinessUnitCollection(IEnumerable<GalsavanBusinessUnit> items) : base(items)
        {
        }

        /// <summary>All units of the tree, parents before their children.</summary>
        public GalsavanBusinessUnitCollection FlattenHierarchy()
        {
            var result = new GalsavanBusinessUnitCollection();
            foreach (var unit in this)
            {
                result.Add(unit);
                result.AddRange(unit.BusinessUnits.FlattenHierarchy());
            }
            return result;
        }

        /// <summary>
        /// The children delegate chooses which links to follow, so the search is not bound to
        /// BusinessUnits. The first match depth-first wins, and null is returned when no unit has
        /// the id.
        /// </summary>
        public GalsavanBusinessUnit FindByIdTree(int id, Func<GalsavanBusinessUnit, IEnumerable<GalsavanBusinessUnit>> children)
        {
            foreach (var unit in this)
            {
                if (unit.Id == id)
                {
                    return unit;
                }
                var found = new GalsavanBusinessUnitCollection(children(unit)).FindByIdTree(id, children);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
