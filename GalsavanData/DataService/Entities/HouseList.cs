using System;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Entries start as an empty collection, so a new list reads as empty, not null.
    /// </summary>
    public class GalsavanHouseList : Entity
    {
        private GalsavanHouseListEntryCollection _Entries = new GalsavanHouseListEntryCollection();
        public GalsavanHouseListEntryCollection Entries { get => _Entries; set => Set(ref _Entries, value); }
    }

    public class GalsavanHouseListEntry : Entity
    {
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }
    }

    public class GalsavanHouseListEntryCollection : GalsavanEntityCollection<GalsavanHouseListEntry>
    {
    }

    /// <summary>
    /// Date is not nullable, so an undated log carries DateTime.MinValue. Entries start empty.
    /// </summary>
    public class GalsavanHouseListChangeLog : Entity
    {
        private DateTime _Date;
        public DateTime Date { get => _Date; set => Set(ref _Date, value); }

        private GalsavanHouseListChangeLogEntryCollection _Entries = new GalsavanHouseListChangeLogEntryCollection();
        public GalsavanHouseListChangeLogEntryCollection Entries { get => _Entries; set => Set(ref _Entries, value); }
    }

    public class GalsavanHouseListChangeLogCollection : GalsavanEntityCollection<GalsavanHouseListChangeLog>
    {
    }

    /// <summary>
    /// Each entry holds one changed property for one Pzn.
    /// </summary>
    public class GalsavanHouseListChangeLogEntry : Entity
    {
        private string _Pzn;
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }

        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _ChangedProperty;
        public string ChangedProperty { get => _ChangedProperty; set => Set(ref _ChangedProperty, value); }

        /// <summary>
        /// Old and new values are kept as strings whatever the property's type, so comparing them
        /// here is textual.
        /// </summary>
        private string _OldValue;
        public string OldValue { get => _OldValue; set => Set(ref _OldValue, value); }

        private string _NewValue;
        public string NewValue { get => _NewValue; set => Set(ref _NewValue, value); }
    }

    public class GalsavanHouseListChangeLogEntryCollection : GalsavanEntityCollection<GalsavanHouseListChangeLogEntry>
    {
    }
}
