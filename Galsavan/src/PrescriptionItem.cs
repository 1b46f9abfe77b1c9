/*
 * Models one line of a prescription: product identity, quantity, dosage, free text and
 * substitution settings, each stored through the base Set helper. The item finds its owning
 * document by asking the shared model, and changes to amount, dosage or the aid product ask that
 * document to recompute packages. A full product constructor sets defaults; a name-only
 * constructor leaves most values unset.
 */
using System;
using System.Windows.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using ValbeRia.Entities;
using ValbeRia.Fhir.Entities.R4;

namespace Galsavan
{
    public sealed class PrescriptionItem : Entity
    {
        /// <summary>
        /// May be null; Document is then null too, and the package updates in the setters are
        /// skipped.
        /// </summary>
        private readonly PrescriptionModel PrescriptionModel;

        private int _ProductId;
        private string _Pzn;
        private string _Name;
        private int _Amount;
        private Dosage _Dosage;
        private bool _AutIdem;
        private PrescriptionType[] _ValidTypes;

        private GalsavanProduct _Product;
        private GalsavanProductPackage _Package;
        private GalsavanHmvProduct _HmvProduct;
        private string _FreeTextLine1;
        private string _FreeTextLine2;
        private string _FreeTextAmount;
        private PrescriptionSubstituteType _SubstituteType;
        private GalsavanMedicationFreeText _GalsavanMedicationFreeText;
        private PrescriptionItemType _Type;

        public int ProductId { get => _ProductId; set => Set(ref _ProductId, value); }
        public string Pzn { get => _Pzn; set => Set(ref _Pzn, value); }
        public string Name { get => _Name; set => Set(ref _Name, value); }
        /// <summary>
        /// The package update is not tied to Set's result, so it runs on every assignment once a
        /// document is found.
        /// </summary>
        public int Amount { get => _Amount; set { Set(ref _Amount, value); Document?.UpdatePackages(true); } }
        public Dosage Dosage { get => _Dosage; set { Set(ref _Dosage, value); Document?.UpdatePackages(true); } }
        public bool AutIdem { get => _AutIdem; set => Set(ref _AutIdem, value); }

        public PrescriptionType[] ValidTypes { get => _ValidTypes; set => Set(ref _ValidTypes, value); }

        public GalsavanProduct Product { get => _Product; set => Set(ref _Product, value); }
        public GalsavanProductPackage Package { get => _Package; set => Set(ref _Package, value); }
        public GalsavanHmvProduct HmvProduct { get => _HmvProduct; set { Set(ref _HmvProduct, value); Document?.UpdatePackages(true); } }
        /// <summary>
        /// Both lines must be non-empty here, while HasFreeText needs only one: FreeTextLine1 "x"
        /// with FreeTextLine2 null gives IsFreeText false and HasFreeText true.
        /// </summary>
        public bool IsFreeText => !FreeTextLine1.IsNullOrEmpty() && !FreeTextLine2.IsNullOrEmpty();
        public bool HasFreeText => !FreeTextLine1.IsNullOrEmpty() || !FreeTextLine2.IsNullOrEmpty();
        public string FreeTextLine1 { get => _FreeTextLine1; set => Set(ref _FreeTextLine1, value); }
        public string FreeTextLine2 { get => _FreeTextLine2; set => Set(ref _FreeTextLine2, value); }
        public string FreeTextAmount { get => _FreeTextAmount; set => Set(ref _FreeTextAmount, value); }

        public PrescriptionSubstituteType SubstituteType { get => _SubstituteType; set => Set(ref _SubstituteType, value); }

        public GalsavanMedicationFreeText PvsSourceMedication { get => _GalsavanMedicationFreeText; set => Set(ref _GalsavanMedicationFreeText, value); }

        public PrescriptionItemType Type { get => _Type; set => Set(ref _Type, value); }

        /// <summary>
        /// Looked up again on each access rather than cached, so it follows the model's current
        /// assignment of this item.
        /// </summary>
        public PrescriptionDocument Document => PrescriptionModel?.GetDocumentFromItem(this);

        /// <summary>
        /// Amount and Dosage go through their setters, so construction can already trigger package
        /// updates if the model resolves a document. All PrescriptionType values start as valid.
        /// </summary>
        public PrescriptionItem(PrescriptionModel prescriptionModel, int productId, string pzn, string name, PrescriptionItemType type = PrescriptionItemType.Product)
        {
            PrescriptionModel = prescriptionModel;

            ProductId = productId;
            Pzn = pzn;
            Name = name;
            Amount = 1;
            Dosage = new Dosage();
            ValidTypes = EnumEx.GetValues<PrescriptionType>();
            Type = type;
        }

        /// <summary>
        /// ProductId and Amount stay 0, Pzn and ValidTypes stay null, and Type keeps its enum
        /// default. Only Dosage gets a fresh instance.
        /// </summary>
        public PrescriptionItem(PrescriptionModel prescriptionModel, string name)
        {
            PrescriptionModel = prescriptionModel;

            Name = name;
            Dosage = new Dosage();
        }

    }
}
