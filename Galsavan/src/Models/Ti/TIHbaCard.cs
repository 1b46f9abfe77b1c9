using Galsavan.Models.Ti.Interfaces;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using ZalvoVel.UI.Data;

namespace Galsavan.Models.Ti
{
    /// <summary>
    /// An HBA (doctor's card) with the practitioner stored for it at the connector. The name and
    /// identifier properties read and write the practitioner, which is what Ti.SavePractitioner
    /// sends.
    /// </summary>
    public sealed class TIHbaCard : ObservableObject, ITIEntryCard<TiPractitioner>
    {
        private TiPractitioner _ErpObject;

        public TIHbaCard(TiCardInfo cardInfo)
        {
            CardInfo = cardInfo;
            _ErpObject = new TiPractitioner { TelematikId = cardInfo.TelematikId };
        }

        public TiCardInfo CardInfo { get; }

        public TiPractitioner ErpObject
        {
            get { return _ErpObject; }
            set
            {
                Set(ref _ErpObject, value);
                RaisePropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// The connection the card was read through; null with a single BSNR.
        /// </summary>
        public TIEntryModel Parent { get; set; }

        public string Title { get => ErpObject.Title; set => ErpObject.Title = value; }
        public string NameSuffix { get => ErpObject.NameSuffix; set => ErpObject.NameSuffix = value; }
        public string NamePrefixWord { get => ErpObject.NamePrefixWord; set => ErpObject.NamePrefixWord = value; }
        public string FirstName { get => ErpObject.FirstName; set => ErpObject.FirstName = value; }
        public string LastName { get => ErpObject.LastName; set => ErpObject.LastName = value; }
        public string QualificationJobTitle { get => ErpObject.QualificationJobTitle; set => ErpObject.QualificationJobTitle = value; }
        public TiPractitionerIdentifierType IdentifierType { get => ErpObject.IdentifierType; set => ErpObject.IdentifierType = value; }
        public string Identifier { get => ErpObject.Identifier; set => ErpObject.Identifier = value; }

        /// <summary>
        /// The practitioner's name, or the card holder printed on the card while none is stored.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string name = string.Join(" ", new[] { Title, FirstName, LastName }).Trim();
                return name.Length > 0 ? name : CardInfo.CardHolderName;
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
