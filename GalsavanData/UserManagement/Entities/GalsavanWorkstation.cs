using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Configuration;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>A computer of the care edition; the server workstation holds the facility's settings.</summary>
    public sealed class GalsavanWorkstation : GalsavanEntity
    {
        private string _MachineName;
        private string _HardwareId;
        private bool _IsServer;
        private string _ExtensionNumber;
        private string _Notes;
        private string _CareRefreshToken;
        private UiConfig _UiConfig;

        public string MachineName { get => _MachineName; set => Set(ref _MachineName, value); }
        /// <summary>
        /// LoginCare finds the workstation by exact HardwareId equality to store its refresh token.
        /// With duplicates, only the lowest id matches.
        /// </summary>
        public string HardwareId { get => _HardwareId; set => Set(ref _HardwareId, value); }
        public bool IsServer { get => _IsServer; set => Set(ref _IsServer, value); }
        public string ExtensionNumber { get => _ExtensionNumber; set => Set(ref _ExtensionNumber, value); }
        public string Notes { get => _Notes; set => Set(ref _Notes, value); }
        public string CareRefreshToken { get => _CareRefreshToken; set => Set(ref _CareRefreshToken, value); }
        /// <summary>
        /// Written only on insert or when UpdateWorkstation is called with updateUiConfig true.
        /// Otherwise the stored value stays.
        /// </summary>
        public UiConfig UiConfig { get => _UiConfig; set => Set(ref _UiConfig, value); }
    }

    public sealed class GalsavanWorkstationCollection : GalsavanEntityCollection<GalsavanWorkstation, GalsavanWorkstationCollection>
    {
    }

    /// <summary>A running program session of a workstation (counted against the licensed users).</summary>
    public sealed class GalsavanWorkstationSession : GalsavanEntity
    {
        private GalsavanWorkstation _Workstation;
        /// <summary>
        /// Set by the database to now() on each renewal, not from this property.
        /// </summary>
        private DateTime _LastLoginDate;

        public GalsavanWorkstation Workstation { get => _Workstation; set => Set(ref _Workstation, value); }
        public DateTime LastLoginDate { get => _LastLoginDate; set => Set(ref _LastLoginDate, value); }
    }

    public sealed class GalsavanWorkstationSessionCollection : GalsavanEntityCollection<GalsavanWorkstationSession, GalsavanWorkstationSessionCollection>
    {
        /// <summary>
        /// Most recently renewed session first.
        /// </summary>
        public IEnumerable<GalsavanWorkstationSession> OrderByLastLoginDateDescending() => this.OrderByDescending(session => session.LastLoginDate);
    }
}
