/*
 * Popup that creates its view model with a reference to itself, then loads its XAML layout.
 */
namespace Galsavan
{
	public partial class PopupAbout : PopupBase
	{
		public new PopupAboutViewModel ViewModel { get; private set; }

		public PopupAbout() : base()
		{
			ViewModel = new PopupAboutViewModel(this);
			InitializeComponent();
		}





		#region PopupAbout members




		#endregion
	}
}
