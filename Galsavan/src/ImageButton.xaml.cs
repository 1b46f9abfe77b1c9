/*
 * Exposes the icon, icon size, colour, offset and mouse-over and pressed background brushes as
 * dependency properties, and relays a button click through its own Click event. IconMargin is not
 * stored but computed from IconOffset, so the IconOffset change callback raises a property-changed
 * notification for IconMargin to keep anything reading it current.
 */
using System.CodeDom.Compiler;
using ZalvoVel.UI;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ObnoNix.Controls;

namespace Galsavan
{
	/// <summary>
	/// Interaction logic for ImageButton.xaml
	/// </summary>
	public partial class ImageButton : ControlBase
	{
		#region Dependency properties
		public static readonly DependencyProperty IconProperty = DependencyPropertyEx.Register("Icon");
		/// <summary>
		/// Unset icon size falls back to 16 and unset colour to black; both background brushes
		/// default to transparent.
		/// </summary>
		public static readonly DependencyProperty IconSizeProperty = DependencyPropertyEx.Register("IconSize", new PropertyMetadata(16d));
		public static readonly DependencyProperty IconColorProperty = DependencyPropertyEx.Register("IconColor", new PropertyMetadata(Colors.Black));
		/// <summary>
		/// Only IconOffset registers a change callback, because IconMargin is derived from it and
		/// the other properties have nothing depending on them.
		/// </summary>
		public static readonly DependencyProperty IconOffsetProperty = DependencyPropertyEx.Register("IconOffset", new PropertyMetadata(IconOffsetProperty_Changed));
		public static readonly DependencyProperty BackgroundMouseOverProperty = DependencyPropertyEx.Register("BackgroundMouseOver", new PropertyMetadata(Brushes.Transparent));
		public static readonly DependencyProperty BackgroundPressedProperty = DependencyPropertyEx.Register("BackgroundPressed", new PropertyMetadata(Brushes.Transparent));
		public static readonly DependencyProperty CommandProperty = DependencyPropertyEx.Register("Command");
		public static readonly DependencyProperty CommandParameterProperty = DependencyPropertyEx.Register("CommandParameter");

		public string Icon
		{
			get => GetValue<string>(() => Icon);
			set => SetValue(() => Icon, value);
		}

		public double IconSize
		{
			get => GetValue<double>(() => IconSize);
			set => SetValue(() => IconSize, value);
		}

		public Color IconColor
		{
			get => GetValue<Color>(() => IconColor);
			set => SetValue(() => IconColor, value);
		}

		public Point IconOffset
		{
			get => GetValue<Point>(() => IconOffset);
			set => SetValue(() => IconOffset, value);
		}

		public Brush BackgroundMouseOver
		{
			get => GetValue<Brush>(() => BackgroundMouseOver);
			set => SetValue(() => BackgroundMouseOver, value);
		}

		public Brush BackgroundPressed
		{
			get => GetValue<Brush>(() => BackgroundPressed);
			set => SetValue(() => BackgroundPressed, value);
		}

		/// <summary>
		/// Declared with new, so this hides the inherited Command member; code holding the control
		/// through a base-class reference reaches the base member instead of this property.
		/// </summary>
		public new ICommand Command
		{
			get => GetValue<ICommand>(() => Command);
			set => SetValue(() => Command, value);
		}

		public new object CommandParameter
		{
			get => GetValue<object>(() => CommandParameter);
			set => SetValue(() => CommandParameter, value);
		}
		#endregion

		/// <summary>
		/// Maps the offset to a left and top margin, e.g. an IconOffset of (4, -2) gives
		/// Thickness(4, -2, 0, 0); right and bottom stay zero.
		/// </summary>
		public Thickness IconMargin
		{
			get => new Thickness(IconOffset.X, IconOffset.Y, 0, 0);
		}

		public event RoutedEventHandler Click;

		public ImageButton()
		{
			InitializeComponent();

			Focusable = true;
		}

		/// <summary>
		/// Re-raises the click to Click subscribers with the sender and arguments it received
		/// unchanged; with no subscriber nothing happens.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Click?.Invoke(sender, e);
		}

		private static void IconOffsetProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ImageButton).RaisePropertyChanged("IconMargin");
		}
	}
}
