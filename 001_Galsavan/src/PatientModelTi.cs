using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalsavanData.Ti;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using Galsavan.Models.Ti;
using ZalvoVel.Extensions;
using ValbeRia.Fhir.Entities.R4;

namespace Galsavan
{
    /// <summary>
    /// The TI card look-ups of PatientModel.2.cs, which stays out of the build (another version).
    /// </summary>
    public sealed partial class PatientModel
    {
        /// <summary>
        /// A cancellation context brings back the e-prescriptions sent before (access code and task
        /// id); the cancellation popup lists them with the SMC-B cards that revoke them.
        /// </summary>
        private static void ShowElectronicPrescriptionCancellation(GalsavanBundlePvsGalsavan fhirData)
        {
            var documents = new ObservableCollection<ElectronicPrescriptionCancellationDocument>(fhirData.GalsavanDocumentReferences
                .Where(reference => reference.ERecipeAccess?.Code != null)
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
