using System.Collections.ObjectModel;
using System.Linq;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using Galsavan.Models.Ti;
using ZalvoVel.Extensions;
using ValbeRia.Fhir.Entities.R4;

namespace Galsavan
{
    /// <summary>
    /// The e-prescription cancellation that a practice system asks for in its bundle.
    /// </summary>
    public sealed partial class PatientModel
    {
        /// <summary>
        /// A cancellation context brings back the e-prescriptions to revoke as document references
        /// of type cancellation (access code and task id); the cancellation popup lists them with
        /// the SMC-B cards that revoke them.
        /// </summary>
        private static void ShowElectronicPrescriptionCancellation(GalsavanBundlePvsGalsavan fhirData)
        {
            var documents = new ObservableCollection<ElectronicPrescriptionCancellationDocument>(fhirData.GalsavanDocumentReferences
                .Where(reference => reference.DocumentType == GalsavanDocumentReferenceDocumentType.Cancellation && reference.ERecipeAccess != null)
                .Select(reference => new ElectronicPrescriptionCancellationDocument(new TiDocumentWithContent
                {
                    Content = reference.Content?.Data?.ToUnicodeString(),
                    DocState = TiDocState.Verified,
                    DocType = TiDocType.Cancellation,
                    EasytiDocumentUUID = reference.ERecipeAccess.Code,
                    Filename = reference.ERecipeAccess.TaskId
                })));
            if (documents.Count == 0)
                return;
            Async.Create(GetTiCardInfos).Run(cards => new PopupElectronicPrescriptionCancellation(documents, new ObservableCollection<TISmcBCard>(cards)).Show());
        }
    }
}
