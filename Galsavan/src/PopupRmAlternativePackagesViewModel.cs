/*
 * Prepares the alternative-package popup. The constructor tags the original package and each
 * cheapest alternative with an RmPackageType, then exposes the alternatives as a collection. The
 * selection setter keeps IsSelectedPackageOriginalPackage in step by comparing Pzn values with the
 * original.
 */
using System.Linq;
using Galsavan.Models.ReleaseManagement;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;

namespace Galsavan
{
	public sealed class PopupRmAlternativePackagesViewModel : ObnoNix.Models.ViewModelBase
	{
		public PopupRmAlternativePackages View { get; }

		private GalsavanRmStatusCode _AlternativePackagesStatus;
		public GalsavanRmStatusCode AlternativePackagesStatus
		{
			get { return _AlternativePackagesStatus; }
			set { Set(ref _AlternativePackagesStatus, value); }
		}

		private GalsavanProductPackageCollection _AlternativePackages;
		public GalsavanProductPackageCollection AlternativePackages
		{
			get { return _AlternativePackages; }
			set { Set(ref _AlternativePackages, value); }
		}

		private GalsavanProductPackage _SelectedPackage;
		public GalsavanProductPackage SelectedPackage
		{
			get { return _SelectedPackage; }
			set
			{
				// The flag is updated before the selection is stored. This reads OriginalPackage,
				// so OriginalPackage must be set before any selection.
				IsSelectedPackageOriginalPackage = value?.Pzn == OriginalPackage.Pzn;
				Set(ref _SelectedPackage, value);
			}
		}

		private GalsavanProductPackage _OriginalPackage;
		public GalsavanProductPackage OriginalPackage
		{
			get { return _OriginalPackage; }
			set { Set(ref _OriginalPackage, value); }
		}

		private bool _IsSelectedPackageOriginalPackage;

		public bool IsSelectedPackageOriginalPackage
		{
			get { return _IsSelectedPackageOriginalPackage; }
			set { Set(ref _IsSelectedPackageOriginalPackage, value); }
		}

		/// <summary>
		/// Recomputed on each read. Fixed prices of 0, 0 and 0 give false; 0 and 2 give true.
		/// </summary>
		public bool IsPriceFixedAvailable => AlternativePackages.Sum(ap => ap.PriceFixed) > 0;


		public PopupRmAlternativePackagesViewModel(PopupRmAlternativePackages view, RmAlternativePackagesResult alternativePackagesResult, GalsavanProductPackage originalPackage)
		{
			// This tags the caller's package object itself; the alternatives below are tagged the
			// same way.
			originalPackage.RmPackageType = GalsavanRmPackageType.Original;

			View = view;
			AlternativePackagesStatus = alternativePackagesResult.Status;

			// For prices 4.50, 3.20 and 3.20, the lowest is 3.20, so both 3.20 packages are
			// tagged.
			var lowestPrice = alternativePackagesResult.Packages.Min(x => x.PricePharmacySale);
			foreach (var package in alternativePackagesResult.Packages.Where(p => p.PricePharmacySale == lowestPrice))
			{
				package.RmPackageType = GalsavanRmPackageType.FromABPackageWithLowestPricePharmacySale; 
			}

			AlternativePackages = new GalsavanProductPackageCollection(alternativePackagesResult.Packages);
			// Assigned last, so no selection may be made before construction finishes.
			OriginalPackage = originalPackage;
		}
	}
}
