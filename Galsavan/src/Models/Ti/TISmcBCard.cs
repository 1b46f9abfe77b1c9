using Galsavan.Models.Ti.Interfaces;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using ZalvoVel.UI.Data;

namespace Galsavan.Models.Ti
{
    /// <summary>
    /// An SMC-B (practice card) with the organization stored for it at the connector. The address
    /// and identifier properties read and write the organization, which is what
    /// Ti.SaveOrganization sends.
    /// </summary>
    public sealed class TISmcBCard : ObservableObject, ITIEntryCard<TiOrganization>
    {
        private TiOrganization _ErpObject;
        private TIEntryModel _Parent;

        public TISmcBCard(TiCardInfo cardInfo)
        {
            CardInfo = cardInfo;
            _ErpObject = new TiOrganization { TelematikId = cardInfo.TelematikId, Name = cardInfo.CardHolderName };
        }

        public TiCardInfo CardInfo { get; }

        public TiOrganization ErpObject
        {
            get { return _ErpObject; }
            set { Set(ref _ErpObject, value); }
        }

        /// <summary>
        /// The connection the card was read through; null with a single BSNR. Setting it loads the
        /// organization already stored at that connector, so a later save updates it instead of
        /// creating another one.
        /// </summary>
        public TIEntryModel Parent
        {
            get { return _Parent; }
            set
            {
                _Parent = value;
                if (value != null)
                    ErpObject = global::Galsavan.Ti.OrganizationByTelematikId(CardInfo.TelematikId, value) ?? ErpObject;
            }
        }

        public TiOrganizationIdentifierType IdentifierType { get => ErpObject.IdentifierType; set => ErpObject.IdentifierType = value; }
        public string Name { get => ErpObject.Name; set => ErpObject.Name = value; }
        public string Identifier { get => ErpObject.Identifier; set => ErpObject.Identifier = value; }
        public string Phone { get => ErpObject.Phone; set => ErpObject.Phone = value; }
        public string Fax { get => ErpObject.Fax; set => ErpObject.Fax = value; }
        public string Email { get => ErpObject.Email; set => ErpObject.Email = value; }
        public string Street { get => Address.Street; set => Address.Street = value; }
        public string HouseNumber { get => Address.HouseNumber; set => Address.HouseNumber = value; }
        public string AddressSuffix { get => Address.AddressSuffix; set => Address.AddressSuffix = value; }
        public string LandCode { get => Address.LandCode; set => Address.LandCode = value; }
        public string ZipCode { get => Address.ZipCode; set => Address.ZipCode = value; }
        public string City { get => Address.City; set => Address.City = value; }

        public string TiClientUrl => Parent?.Url;
        public string TiClientUserName => Parent?.UserName;
        public string TiClientPassword => Parent?.Password;

        private TiAddress Address => ErpObject.Address ??= new TiAddress();

        public override string ToString()
        {
            return Name;
        }
    }
}
