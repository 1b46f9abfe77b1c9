using System.Collections;
using System.Windows.Controls;

namespace Galsavan
{
	/// <summary>
	/// Represents a stack panel.
	/// </summary>
	public sealed class DialogStackPanel : DialogControl
	{
		/// <summary>
		/// Gets or sets the orientation.
		/// </summary>
		public Orientation Orientation
		{
			get { return _Orientation; }
			set { Set(ref _Orientation, value, nameof(Orientation)); }
		}
		/// <summary>
		/// Stays Horizontal, the first Orientation value, unless set.
		/// </summary>
		private Orientation _Orientation;

		/// <summary>
		/// Gets or sets the items.
		/// </summary>
		public IEnumerable Items
		{
			get { return _Items; }
			// Only assigning a new sequence goes through Set. Adding or removing items in the same
			// collection never passes this setter.
			set { Set(ref _Items, value, nameof(Items)); }
		}
		private IEnumerable _Items;

		/// <summary>
		/// Initializes a new instance of <see cref="DialogStackPanel"/>.
		/// </summary>
		/// <param name="items">The items.</param>
		public DialogStackPanel(IEnumerable items)
		{
			Items = items;
		}
	}
}
