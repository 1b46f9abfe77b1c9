using System;
using GalsavanData.Vidal.Entities;
using ValbeRia.Entities;

namespace GalsavanData.Dalverex.Entities
{
    // The account server is called Vidal in most of the program and Dalverex in older parts. The
    // entities hold their data here; the Vidal types derive from them, so a Vidal entity can be used
    // wherever the Dalverex name is expected, and the client takes the Dalverex types as arguments.

    /// <summary>A licence (product key, e.g. "data4doc_base") held by a user at the account server.</summary>
    public class DalverexLicense : Entity
    {
        private string _Product;
        private DateTime? _CreatedDate;
        private DateTime? _ExpiryDate;
        private string _PromoCode;

        public string Product { get => _Product; set => Set(ref _Product, value); }
        public DateTime? CreatedDate { get => _CreatedDate; set => Set(ref _CreatedDate, value); }
        public DateTime? ExpiryDate { get => _ExpiryDate; set => Set(ref _ExpiryDate, value); }
        public string PromoCode { get => _PromoCode; set => Set(ref _PromoCode, value); }
    }

    public class DalverexProfession : Entity
    {
        private string _Name;
        private VidalDiscipline[] _Disciplines = Array.Empty<VidalDiscipline>();

        public string Name { get => _Name; set => Set(ref _Name, value); }
        public VidalDiscipline[] Disciplines { get => _Disciplines; set => Set(ref _Disciplines, value ?? Array.Empty<VidalDiscipline>()); }

        public override string ToString() => Name;
    }

    public class DalverexDiscipline : Entity
    {
        private string _Name;

        public string Name { get => _Name; set => Set(ref _Name, value); }

        public override string ToString() => Name;
    }
}
