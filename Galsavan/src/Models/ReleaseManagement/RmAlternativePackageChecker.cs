using System;
using System.Linq;
using GalsavanData.DataService.Entities;

namespace Galsavan.Models.ReleaseManagement
{
    /// <summary>
    /// Asks release management whether a cheaper package should be prescribed instead of the given
    /// one, for the insurance of the current patient.
    /// </summary>
    public static class RmAlternativePackageChecker
    {
        public static RmAlternativePackagesResult CheckForAlternativePackage(GalsavanProductPackage package)
        {
            int? iknr = System.Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr);
            return Singletons.Session.DataServiceClient.GetRmAlternativePackages(package.Id, iknr);
        }
    }
}
