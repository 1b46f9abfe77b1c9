/*
 * Opens the manual software update popup: the three versions passed in are stored on a view model
 * built with this window, and then the markup is loaded.
 */
using System.Windows.Controls;
using System;

namespace Galsavan
{
	/// <summary>
	/// Interaction logic for PopupManuelSoftwareUpdate.xaml
	/// </summary>
	public partial class PopupManuelSoftwareUpdate
	{
		public PopupManuelSoftwareUpdateViewModel ViewModel { get; private set; }

		public PopupManuelSoftwareUpdate(Version versionGalsavan, string versionPro, Version versionUpdateService)
		{
			this.ViewModel = new PopupManuelSoftwareUpdateViewModel(this);
			this.ViewModel.VersionGalsavan = versionGalsavan;
			this.ViewModel.VersionPro = versionPro;
			this.ViewModel.VersionUpdateService = versionUpdateService;
			// The view model is filled before the markup loads, so it already holds the versions
			// when the markup is read.
			this.InitializeComponent();
		}
	}
}
