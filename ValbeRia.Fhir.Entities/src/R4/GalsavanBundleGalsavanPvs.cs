using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Fhir.Entities.Base;

namespace ValbeRia.Fhir.Entities.R4
{
    /// <summary>
    /// Bundle from the program back to the practice system (R4): the prescribed medications and
    /// requests, the documents and the provenances of sent e-prescriptions.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GalsavanBundleGalsavanPvs : GalsavanBundle
    {
        /// <summary>
        /// BaseUrl is empty here. The identifier and timestamp are still set by the other
        /// constructor.
        /// </summary>
        public GalsavanBundleGalsavanPvs()
            : this(string.Empty)
        {
        }

        /// <param name="baseUrl">Base URL of the practice system's FHIR server the bundle is sent to.</param>
        public GalsavanBundleGalsavanPvs(string baseUrl)
        {
            BaseUrl = baseUrl;
            // Every new instance gets a new GUID, so two bundles built from the same data never
            // share an identifier.
            Identifier = Guid.NewGuid().ToString();
            // Local time with its offset, taken at construction, not at sending.
            Timestamp = DateTimeOffset.Now;
        }

        /// <summary>
        /// Get-only and without JsonProperty, so under OptIn it is never written to JSON.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>Id of the bundle from the practice system this one answers.</summary>
        [JsonProperty("bundlePvsGalsavanIdentifier")]
        public string BundlePvsGalsavanIdentifier { get; set; }

        /// <summary>Check number of the sending software.</summary>
        [JsonProperty("deviceNashipCheckNumber")]
        public string DeviceNashipCheckNumber { get; set; }

        public ObservableCollection<GalsavanMedicationPZN> MedicationPZNs { get; set; } = new ObservableCollection<GalsavanMedicationPZN>();

        public ObservableCollection<GalsavanMedicationFreeText> MedicationFreeTexts { get; set; } = new ObservableCollection<GalsavanMedicationFreeText>();

        public ObservableCollection<GalsavanMedicationDiga> MedicationDigas { get; set; } = new ObservableCollection<GalsavanMedicationDiga>();

        public ObservableCollection<GalsavanMedicationRequest> MedicationRequests { get; set; } = new ObservableCollection<GalsavanMedicationRequest>();

        public ObservableCollection<GalsavanMedicationStatement> MedicationStatements { get; set; } = new ObservableCollection<GalsavanMedicationStatement>();

        public ObservableCollection<GalsavanDocumentReference> DocumentReferences { get; set; } = new ObservableCollection<GalsavanDocumentReference>();

        public ObservableCollection<GalsavanProvenanceEPrescription> ProvenanceEPrescriptions { get; set; } = new ObservableCollection<GalsavanProvenanceEPrescription>();

        /// <summary>All medications of the bundle (PZN, free text and DiGA).</summary>
        public IEnumerable<GalsavanResource> Medications => MedicationPZNs.Cast<GalsavanResource>().Concat(MedicationFreeTexts).Concat(MedicationDigas);

        /// <summary>
        /// Empty only when all five groups are empty; the two identifier properties do not count.
        /// </summary>
        public override bool IsEmpty => !Medications.Any() && MedicationRequests.Count == 0 && MedicationStatements.Count == 0 && DocumentReferences.Count == 0 && ProvenanceEPrescriptions.Count == 0;

        /// <summary>
        /// Output order: medications (PZN, free text, DiGA), then requests, statements, documents
        /// and provenances.
        /// </summary>
        protected override IEnumerable<GalsavanResource> GetResources()
        {
            return Medications.Concat(MedicationRequests).Concat(MedicationStatements).Concat(DocumentReferences).Concat(ProvenanceEPrescriptions);
        }

        /// <summary>
        /// Unknown resource types give null. Medication profiles go through the shared
        /// MedicationClass, so both directions map them the same way.
        /// </summary>
        protected override Type ResourceClass(string resourceType, string profile)
        {
            switch (resourceType)
            {
                case "MedicationRequest": return typeof(GalsavanMedicationRequest);
                case "MedicationStatement": return typeof(GalsavanMedicationStatement);
                case "DocumentReference": return typeof(GalsavanDocumentReference);
                case "Provenance": return typeof(GalsavanProvenanceEPrescription);
                case "Medication": return GalsavanBundlePvsGalsavan.MedicationClass(profile);
                default: return null;
            }
        }

        /// <summary>
        /// GalsavanMedicationPZN derives from GalsavanMedicationFreeText, so its case must stay
        /// above the free-text case. Resources of other types are dropped without error.
        /// </summary>
        protected override void AddResource(GalsavanResource resource)
        {
            switch (resource)
            {
                case GalsavanMedicationPZN pzn: MedicationPZNs.Add(pzn); break;
                case GalsavanMedicationFreeText freeText: MedicationFreeTexts.Add(freeText); break;
                case GalsavanMedicationDiga diga: MedicationDigas.Add(diga); break;
                case GalsavanMedicationRequest request: MedicationRequests.Add(request); break;
                case GalsavanMedicationStatement statement: MedicationStatements.Add(statement); break;
                case GalsavanDocumentReference reference: DocumentReferences.Add(reference); break;
                case GalsavanProvenanceEPrescription provenance: ProvenanceEPrescriptions.Add(provenance); break;
            }
        }
    }
}
