using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ZalvoVel.Data;

namespace Galsavan
{
    /// <summary>
    /// A menu button of the main window: its Header is a toggle button, its Content drops down
    /// below it while IsOpen. CoerceArrowOffset lets neighbouring menus open their drop-downs at
    /// one place: the handler returns where the arrow to this menu sits in the drop-down.
    /// </summary>
    public class LayeredMenu : HeaderedContentControl
    {
        /// <summary>
        /// Two-way by default, so a bound IsOpen follows the popup closing itself.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(LayeredMenu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsOpen_Changed));

        public static readonly DependencyProperty DropDownOffsetProperty = DependencyProperty.Register(nameof(DropDownOffset), typeof(double), typeof(LayeredMenu));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public double DropDownOffset
        {
            get => (double)GetValue(DropDownOffsetProperty);
            // Set only by IsOpen_Changed when the menu opens.
            private set => SetValue(DropDownOffsetProperty, value);
        }

        public event EventHandler<ObjectEventArgs<double>> CoerceArrowOffset;

        public event EventHandler DropDownOpened;

        public LayeredMenu()
        {
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, nameof(Header));
            toggle.AppendChild(header);
            // Two-way, so checking the toggle opens the menu and closing the menu unchecks it.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(10));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            // A click outside closes the popup, and through the two-way binding IsOpen and the
            // toggle reset too.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.StaysOpenProperty, false);
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
            // Positive values move the drop-down to the right of the menu's left edge.
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.HorizontalOffsetProperty, new Binding(nameof(DropDownOffset)) { RelativeSource = RelativeSource.TemplatedParent });
            popup.AppendChild(border);

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(Grid));
            panel.AppendChild(toggle);
            panel.AppendChild(popup);
            Template = new ControlTemplate(typeof(LayeredMenu)) { VisualTree = panel };
        }

        private static void IsOpen_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LayeredMenu menu = (LayeredMenu)d;
            // The offset is worked out only on opening; closing keeps the last one.
            if (!(bool)e.NewValue)
            {
                return;
            }
            // Without a handler the arrow sits in the middle and the drop-down opens below the menu.
            double centre = menu.ActualWidth / 2 - 4;
            ObjectEventArgs<double> args = new ObjectEventArgs<double>(centre);
            menu.CoerceArrowOffset?.Invoke(menu, args);
            // e.g. a width of 100 gives 46. A handler that puts the arrow at 146 gives an offset
            // of -100, so the drop-down moves 100 to the left.
            menu.DropDownOffset = centre - args.Value;
            // Raised after the offset is set, so handlers see the final position.
            menu.DropDownOpened?.Invoke(menu, EventArgs.Empty);
        }
    }
}
