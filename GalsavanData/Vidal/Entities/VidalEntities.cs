using GalsavanData.Dalverex.Entities;
using ValbeRia.Entities;

namespace GalsavanData.Vidal.Entities
{
    // Same entities as the Dalverex ones (see there); these are the types the client returns.

    public class VidalLicense : DalverexLicense
    {
    }

    public class VidalProfession : DalverexProfession
    {
    }

    public class VidalDiscipline : DalverexDiscipline
    {
    }

    /// <summary>A title ("Dr. med.") or a salutation ("Herr", "Frau") as the account server lists them.</summary>
    public class VidalTitle : Entity
    {
        private string _Name;

        public string Name { get => _Name; set => Set(ref _Name, value); }

        public override string ToString() => Name;
    }
}
