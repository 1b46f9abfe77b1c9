using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Ti;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using Galsavan.Models.Ti;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// The TI card look-ups of PatientModel.2.cs, which stays out of the build (another version).
    /// </summary>
    public sealed partial class PatientModel
    {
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
                foreach (var entry in GetTiEntries())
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

        /// <summary>
        /// Reads the entries from the comma-separated key list. Empty items are skipped, and a
        /// missing key gives no entries.
        /// </summary>
        internal static List<TIEntryModel> GetTiEntries()
        {
            var models = new List<TIEntryModel>();

            foreach (var entryKey in Singletons.Session.UserManagementClient.GetDictionaryValue(
                "EasyTIEntry.Key")?.Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries) ?? new string[0])
            {
                var entry = new TIEntryModel
                {
                    Url = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.Url"),
                    UserName = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.UserName"),
                    Password = Singletons.Session.UserManagementClient.GetDictionaryValue($"{entryKey}.Password")
                };

                // An entry is kept only when URL, user name and password are all present. An exact
                // repeat of all three is added only once, so a card list is never read twice for
                // the same login.
                if (!entry.Url.IsNullOrWhiteSpace() &&
                    !entry.UserName.IsNullOrWhiteSpace() &&
                    !entry.Password.IsNullOrWhiteSpace() &&
                    !models.Any(m => m.Url == entry.Url && m.UserName == entry.UserName && m.Password == entry.Password))
                {
                    models.Add(entry);
                }
            }

            return models;
        }
    }
}
