using System;
using System.Collections.Generic;
using System.Linq;
using ValbeRia.Entities;

namespace GalsavanData.Care.Entities
{
    public class CareAccount
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class CareFacility
    {
        public string Name { get; set; }
        public string Street { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string PartnerId { get; set; }
        public bool HasInvoiceAddress { get; set; }
        public string InvoiceStreet { get; set; }
        public string InvoicePostcode { get; set; }
        public string InvoiceCity { get; set; }
        public string InvoicePhoneNumber { get; set; }
        public string InvoiceEmail { get; set; }
    }

    public class CarePartner
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class CareAccountSystem
    {
        public string Id { get; set; }
        public string SystemId { get; set; }
        public string Name { get; set; }
        public int UserCount { get; set; }
    }

    public class CareModule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public float Price { get; set; }
    }

    public class CareUserPackage
    {
        public string Id { get; set; }
        public int UserCount { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>
    /// The facility's licence as the care server reports it.
    /// </summary>
    public class CareLicense
    {
        public string LicenseId { get; set; }
        public string LicenseName { get; set; }
        public bool IsUnlocked { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int IncludedUsers { get; set; }
        /// <summary>
        /// These start as empty lists, but a deserializer or caller can still set them to null,
        /// which IsModuleActive and TotalActiveAdditionalUsers allow for.
        /// </summary>
        public List<CareModule> IncludedModules { get; set; } = new List<CareModule>();
        public List<CareModule> AdditionalModules { get; set; } = new List<CareModule>();
        public List<CareUserPackage> AdditionalUsers { get; set; } = new List<CareUserPackage>();
        /// <summary>
        /// Module ids are matched exactly (ordinal, case-sensitive) against both module lists.
        /// </summary>
        public bool IsMedPlanActive => IsModuleActive("mod-medplan");
        public bool IsAmtsActive => IsModuleActive("mod-amts");

        /// <summary>
        /// The module is in the licence (included or added) and the licence is unlocked and not expired.
        /// </summary>
        private bool IsModuleActive(string moduleId)
        {
            // Expiry is compared with local DateTime.Now and strictly, so an expiration equal to
            // now already counts as expired; null means no expiry. Null module lists count as
            // empty rather than throwing.
            return IsUnlocked && (ExpirationDate == null || ExpirationDate > DateTime.Now)
                && (IncludedModules ?? new List<CareModule>()).Concat(AdditionalModules ?? new List<CareModule>()).Any(m => m.Id == moduleId);
        }
        /// <summary>
        /// Counts packages with no expiry or one still in the future, regardless of IsUnlocked or
        /// the licence's own expiry. Example: packages of 5 (no expiry), 3 (expired) and 2
        /// (expiring later) give 7. A null list gives 0.
        /// </summary>
        public int TotalActiveAdditionalUsers => AdditionalUsers?.Where(u => u.ExpirationDate == null || u.ExpirationDate > DateTime.Now).Sum(u => u.UserCount) ?? 0;
    }

    /// <summary>
    /// A licence offered for order.
    /// </summary>
    public class CareOrderLicense
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public float Price { get; set; }
        public int IncludedUsers { get; set; }
        public List<CareModule> IncludedModules { get; set; } = new List<CareModule>();
    }

    public class CareOrder
    {
        public string LicenseId { get; set; }
        public string[] ModuleIds { get; set; }
        public int AdditionalUsers { get; set; }
        public string Notes { get; set; }
        public string PromoCode { get; set; }
    }

    public class CareCancellation
    {
        public string LicenseId { get; set; }
        public string[] ModuleIds { get; set; }
        public string[] AdditionalUsers { get; set; }
        public bool NextPossibleDate { get; set; }
        public DateTime? SpecificCancellationDate { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// An offered licence as a selectable row of the order form.
    /// </summary>
    public class CareOrderLicenseEntity : Entity
    {
        private bool _IsSelected;

        public string Id { get; set; }
        public string Name { get; set; }
        public float Price { get; set; }
        public int IncludedUsers { get; set; }
        public List<CareModule> IncludedModules { get; set; }

        public bool IsSelected
        {
            get => _IsSelected;
            set => Set(ref _IsSelected, value);
        }

        /// <summary>
        /// Null IncludedModules become an empty list; otherwise the row shares the source's list
        /// instance rather than a copy. A null license throws NullReferenceException.
        /// </summary>
        public static CareOrderLicenseEntity FromCareOrderLicense(CareOrderLicense license) => new CareOrderLicenseEntity
        {
            Id = license.Id,
            Name = license.Name,
            Price = license.Price,
            IncludedUsers = license.IncludedUsers,
            IncludedModules = license.IncludedModules ?? new List<CareModule>()
        };
    }

    /// <summary>
    /// An offered module as a row of the order form.
    /// </summary>
    public class CareOrderModuleEntity : Entity
    {
        private bool _IsSelected;
        private bool _IsEnabled = true;
        private bool _IsIncluded;

        public string Id { get; set; }
        public string Name { get; set; }
        public float Price { get; set; }

        public bool IsSelected
        {
            get => _IsSelected;
            set => Set(ref _IsSelected, value);
        }

        public bool IsEnabled
        {
            get => _IsEnabled;
            set => Set(ref _IsEnabled, value);
        }

        public bool IsIncluded
        {
            get => _IsIncluded;
            set => Set(ref _IsIncluded, value);
        }

        /// <summary>
        /// Rows start enabled, unselected and not included; the factory leaves these three flags
        /// for the caller to set.
        /// </summary>
        public static CareOrderModuleEntity FromCareOrderModule(CareModule module) => new CareOrderModuleEntity
        {
            Id = module.Id,
            Name = module.Name,
            Price = module.Price
        };
    }
}
