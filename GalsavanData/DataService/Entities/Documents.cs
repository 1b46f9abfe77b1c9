using System;
using System.Collections.Generic;
using GalsavanData.DataService.Enums;
using ValbeRia.Entities;

namespace GalsavanData.DataService.Entities
{
    /// <summary>
    /// Every property here writes through the base Set. Collection-typed properties start as empty
    /// instances and read as non-null until a caller assigns null.
    /// </summary>
    public class GalsavanDocument : Entity
    {
        private GalsavanDocumentType _Type;
        public GalsavanDocumentType Type { get => _Type; set => Set(ref _Type, value); }

        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private GalsavanDocumentCategoryCollection _Categories = new GalsavanDocumentCategoryCollection();
        public GalsavanDocumentCategoryCollection Categories { get => _Categories; set => Set(ref _Categories, value); }
    }

    public class GalsavanDocumentCollection : GalsavanEntityCollection<GalsavanDocument>
    {
    }

    public class GalsavanDocumentCategory : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Content;
        public string Content { get => _Content; set => Set(ref _Content, value); }
    }

    public class GalsavanDocumentCategoryCollection : GalsavanEntityCollection<GalsavanDocumentCategory>
    {
    }

    public class VigieA : Entity
    {
        /// <summary>
        /// This array has no initializer, unlike the collection properties, so it stays null until
        /// assigned.
        /// </summary>
        private VigieADocument[] _Documents;
        public VigieADocument[] Documents { get => _Documents; set => Set(ref _Documents, value); }
    }

    public class VigieADocument : Entity
    {
        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private string _Text;
        public string Text { get => _Text; set => Set(ref _Text, value); }

        private string _Url;
        public string Url { get => _Url; set => Set(ref _Url, value); }
    }

    public class GalsavanRedHandLetter : Entity
    {
        private string _NameShort;
        public string NameShort { get => _NameShort; set => Set(ref _NameShort, value); }

        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        /// <summary>
        /// This is not nullable, so a letter never given a date carries DateTime.MinValue rather
        /// than null.
        /// </summary>
        private DateTime _Date;
        public DateTime Date { get => _Date; set => Set(ref _Date, value); }

        /// <summary>
        /// This is null until assigned, so readers must expect a letter with no document.
        /// </summary>
        private GalsavanRedHandLetterDocument _Document;
        public GalsavanRedHandLetterDocument Document { get => _Document; set => Set(ref _Document, value); }
    }

    public class GalsavanRedHandLetterCollection : GalsavanEntityCollection<GalsavanRedHandLetter>
    {
        public GalsavanRedHandLetterCollection() { }

        /// <summary>
        /// A null sequence gives an empty collection, because the base constructor substitutes an
        /// empty one.
        /// </summary>
        public GalsavanRedHandLetterCollection(IEnumerable<GalsavanRedHandLetter> items) : base(items) { }
    }

    public class GalsavanRedHandLetterDocument : Entity
    {
        private string _FileName;
        public string FileName { get => _FileName; set => Set(ref _FileName, value); }
    }

    public class GalsavanRedHandLettersTableColumn : Entity
    {
        private string _Title;
        public string Title { get => _Title; set => Set(ref _Title, value); }

        private string _Key;
        public string Key { get => _Key; set => Set(ref _Key, value); }
    }

    /// <summary>
    /// This is a plain name/value pair. Nothing here stops two entries in one list from sharing a
    /// Name.
    /// </summary>
    public class GalsavanAmtsMetadataEntry : Entity
    {
        private string _Name;
        public string Name { get => _Name; set => Set(ref _Name, value); }

        private string _Value;
        public string Value { get => _Value; set => Set(ref _Value, value); }
    }
}
