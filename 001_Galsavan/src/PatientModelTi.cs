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

        /// <summary>
        /// Collects only SMC-B cards. Cards of other types are skipped.
        /// </summary>
        internal static List<TISmcBCard> GetTiCardInfos()
        {
            var cardInfos = new List<TISmcBCard>();

            // With several BSNRs the cards are read once per configured entry, and each card
            // records its entry as Parent.
            if (Config.App.UseMultipleBSNRs)
            {
                foreach (var entry in PopupEditElectronicPrescriptionDataViewModel.GetModels())
                {
                    var entryCards = Ti.GetCardInfos(entry);

                    // A null or empty card list for one entry skips that entry and does not stop
                    // the others.
                    if (entryCards != null &&
                        entryCards.Any())
                    {
                        foreach (var entryCardInfo in entryCards)
                        {
                            if (entryCardInfo.CardType == TiCardType.SmcB)
                            {

                                var smcbCard = new TISmcBCard(entryCardInfo)
                                {
                                    Parent = entry
                                };

                                cardInfos.Add(smcbCard);
                            }
                        }
                    }
                }
            }
            else
            {
                // With a single BSNR the cards are read once, and no Parent is set.
                var cards = Ti.GetCardInfos();

                if (cards != null &&
                    cards.Any())
                {
                    foreach (var cardInfo in cards)
                    {
                        if (cardInfo.CardType == TiCardType.SmcB)
                        {
                            cardInfos.Add(new TISmcBCard(cardInfo));
                        }
                    }
                }
            }

            return cardInfos;
        }
    }
}
