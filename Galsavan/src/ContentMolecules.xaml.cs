/*
 * Scrolls the molecule list in response to the shared content-view scroll commands by locating a
 * ScrollViewer inside the list's visual tree and calling its line or page methods.
 */
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using ObnoNix.Controls;
using GalsavanData.DataService.Entities;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
	public partial class ContentMolecules : SubControlBase, IContentView
	{
		public ContentMoleculesViewModel ViewModel => Singletons.ViewModels.ContentMolecules;

		public ContentMolecules()
		{
			Log.Method(LogEntrySource.UI, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					Singletons.Views.ContentMolecules = this;
				}

			});
		}

		public void ScrollUp()
		{
			// The predicate accepts any child, so the first ScrollViewer the visual-tree search
			// returns is scrolled; the lookup repeats on every call rather than being cached.
			this.lstMolecules.FindChild<ScrollViewer>(UITreeType.Visual, child => true)!.LineUp();
		}

		public void ScrollDown()
		{
			this.lstMolecules.FindChild<ScrollViewer>(UITreeType.Visual, child => true)!.LineDown();
		}

		public void ScrollPageUp()
		{
			this.lstMolecules.FindChild<ScrollViewer>(UITreeType.Visual, child => true)!.PageUp();
		}

		public void ScrollPageDown()
		{
			this.lstMolecules.FindChild<ScrollViewer>(UITreeType.Visual, child => true)!.PageDown();
		}
	}
}
