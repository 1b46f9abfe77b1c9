using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// A product at the leaf of the auxiliary tree. Every field is a string except Amount, which
    /// stays 0 until it is set.
    /// </summary>
    public class GalsavanHmvProduct : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _HmvProductCode;
        public string HmvProductCode { get => _HmvProductCode; set => Set(ref _HmvProductCode, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Description;
        public string Description { get => _Description; set => Set(ref _Description, value); }

        private string _CompanyName;
        public string CompanyName { get => _CompanyName; set => Set(ref _CompanyName, value); }

        private string _HmvClassificationCode;
        public string HmvClassificationCode { get => _HmvClassificationCode; set => Set(ref _HmvClassificationCode, value); }

        private string _HmvClassificationName;
        public string HmvClassificationName { get => _HmvClassificationName; set => Set(ref _HmvClassificationName, value); }

        private string _ProductGroupId;
        public string ProductGroupId { get => _ProductGroupId; set => Set(ref _ProductGroupId, value); }

        private string _PlaceId;
        public string PlaceId { get => _PlaceId; set => Set(ref _PlaceId, value); }

        private string _SubGroupId;
        public string SubGroupId { get => _SubGroupId; set => Set(ref _SubGroupId, value); }

        private string _TypeId;
        public string TypeId { get => _TypeId; set => Set(ref _TypeId, value); }

        private string _Articles;
        public string Articles { get => _Articles; set => Set(ref _Articles, value); }

        private string _AuxiliaryFlag;
        public string AuxiliaryFlag { get => _AuxiliaryFlag; set => Set(ref _AuxiliaryFlag, value); }

        private string _QuestionnaireCode;
        public string QuestionnaireCode { get => _QuestionnaireCode; set => Set(ref _QuestionnaireCode, value); }

        private int _Amount;
        public int Amount { get => _Amount; set => Set(ref _Amount, value); }

        private string _Condition;
        public string Condition { get => _Condition; set => Set(ref _Condition, value); }

        private string _Justification;
        public string Justification { get => _Justification; set => Set(ref _Justification, value); }

        private string _Period;
        public string Period { get => _Period; set => Set(ref _Period, value); }
    }

    public class GalsavanHmvProductCollection : GalsavanEntityCollection<GalsavanHmvProduct>
    {
    }

    /// <summary>
    /// Root of a four-level tree: group, place, sub group and type, each holding its children in a
    /// collection, with the products only under the types.
    /// </summary>
    public class GalsavanHaevgAuxiliaryGroup : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Starts as an empty collection, so a new group can be walked without null checks.
        /// Assigning null through the setter puts those checks back on every reader.
        /// </summary>
        private GalsavanHaevgAuxiliaryPlaceCollection _HaevgAuxiliaryPlaces = new GalsavanHaevgAuxiliaryPlaceCollection();
        public GalsavanHaevgAuxiliaryPlaceCollection HaevgAuxiliaryPlaces { get => _HaevgAuxiliaryPlaces; set => Set(ref _HaevgAuxiliaryPlaces, value); }
    }

    public class GalsavanHaevgAuxiliaryGroupCollection : GalsavanEntityCollection<GalsavanHaevgAuxiliaryGroup>
    {
    }

    public class GalsavanHaevgAuxiliaryPlace : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Starts empty for the same reason as the places of a group.
        /// </summary>
        private GalsavanHaevgAuxiliarySubGroupCollection _HaevgAuxiliarySubGroups = new GalsavanHaevgAuxiliarySubGroupCollection();
        public GalsavanHaevgAuxiliarySubGroupCollection HaevgAuxiliarySubGroups { get => _HaevgAuxiliarySubGroups; set => Set(ref _HaevgAuxiliarySubGroups, value); }
    }

    public class GalsavanHaevgAuxiliaryPlaceCollection : GalsavanEntityCollection<GalsavanHaevgAuxiliaryPlace>
    {
    }

    public class GalsavanHaevgAuxiliarySubGroup : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Starts empty for the same reason as the places of a group.
        /// </summary>
        private GalsavanHaevgAuxiliaryTypeCollection _HaevgAuxiliaryTypes = new GalsavanHaevgAuxiliaryTypeCollection();
        public GalsavanHaevgAuxiliaryTypeCollection HaevgAuxiliaryTypes { get => _HaevgAuxiliaryTypes; set => Set(ref _HaevgAuxiliaryTypes, value); }
    }

    public class GalsavanHaevgAuxiliarySubGroupCollection : GalsavanEntityCollection<GalsavanHaevgAuxiliarySubGroup>
    {
    }

    public class GalsavanHaevgAuxiliaryType : Entity
    {
        private string _Code;
        public string Code { get => _Code; set => Set(ref _Code, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        /// <summary>
        /// Products hang only at this level. Groups, places and sub groups reach them only by
        /// walking down through the types.
        /// </summary>
        private GalsavanHmvProductCollection _Products = new GalsavanHmvProductCollection();
        public GalsavanHmvProductCollection Products { get => _Products; set => Set(ref _Products, value); }
    }

    public class GalsavanHaevgAuxiliaryTypeCollection : GalsavanEntityCollection<GalsavanHaevgAuxiliaryType>
    {
    }

    /// <summary>
    /// An indication nests to any depth through Children and carries its own molecules at every
    /// level. Collecting all molecules therefore needs recursion, and a node that is reachable from
    /// itself would never end it.
    /// </summary>
    public class GalsavanIwwIndication : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Text;
        public string Text { get => _Text; set => Set(ref _Text, value); }

        /// <summary>
        /// Starts empty, so a leaf indication has no children rather than null.
        /// </summary>
        private GalsavanIwwIndicationCollection _Children = new GalsavanIwwIndicationCollection();
        public GalsavanIwwIndicationCollection Children { get => _Children; set => Set(ref _Children, value); }

        /// <summary>
        /// Starts empty, so an indication without molecules is walked like any other.
        /// </summary>
        private GalsavanMoleculeCollection _Molecules = new GalsavanMoleculeCollection();
        public GalsavanMoleculeCollection Molecules { get => _Molecules; set => Set(ref _Molecules, value); }
    }

    public class GalsavanIwwIndicationCollection : GalsavanEntityCollection<GalsavanIwwIndication>
    {
    }
}
