// Stand-in for Telerik UI for WPF: the simple Rad controls, each on the plain WPF control it resembles.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs()
        {
        }

        public RadRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            if (genericHandler is RadRoutedEventHandler handler)
                handler(genericTarget, this);
            else
                base.InvokeEventHandler(genericHandler, genericTarget);
        }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    /// <summary>
    /// Raises PreviewClick before each click is carried out; a handler that sets Handled stops the
    /// click and the toggle.
    /// </summary>
    public class RadToggleButton : ToggleButton
    {
        public static readonly RoutedEvent PreviewClickEvent =
            EventManager.RegisterRoutedEvent("PreviewClick", RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(RadToggleButton));

        public event RoutedEventHandler PreviewClick
        {
            add { AddHandler(PreviewClickEvent, value); }
            remove { RemoveHandler(PreviewClickEvent, value); }
        }

        protected override void OnClick()
        {
            RoutedEventArgs args = new RoutedEventArgs(PreviewClickEvent, this);
            RaiseEvent(args);
            if (!args.Handled)
                base.OnClick();
        }
    }

    public class RadToggleSwitchButton : ToggleButton
    {
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadMenuItem : MenuItem
    {
    }

    /// <summary>
    /// Raises PreviewCollapsed before it closes; a handler that sets Handled keeps it open.
    /// </summary>
    public class RadExpander : Expander
    {
        public static readonly RoutedEvent PreviewCollapsedEvent =
            EventManager.RegisterRoutedEvent("PreviewCollapsed", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadExpander));

        static RadExpander()
        {
            IsExpandedProperty.OverrideMetadata(typeof(RadExpander), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceIsExpanded));
        }

        public event RadRoutedEventHandler PreviewCollapsed
        {
            add { AddHandler(PreviewCollapsedEvent, value); }
            remove { RemoveHandler(PreviewCollapsedEvent, value); }
        }

        private static object CoerceIsExpanded(DependencyObject d, object value)
        {
            RadExpander expander = (RadExpander)d;
            if ((bool)value == false && expander.IsExpanded)
            {
                RadRoutedEventArgs args = new RadRoutedEventArgs(PreviewCollapsedEvent, expander);
                expander.RaiseEvent(args);
                if (args.Handled)
                    return true;
            }
            return value;
        }
    }

    /// <summary>
    /// Button that opens DropDownContent in a popup below it; DropDownOpening comes before it opens.
    /// </summary>
    public class RadDropDownButton : Button
    {
        public static readonly DependencyProperty DropDownContentProperty =
            DependencyProperty.Register("DropDownContent", typeof(object), typeof(RadDropDownButton), new PropertyMetadata(null, OnDropDownContentChanged));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(RadDropDownButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly RoutedEvent DropDownOpeningEvent =
            EventManager.RegisterRoutedEvent("DropDownOpening", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RadDropDownButton));

        private readonly ContentPresenter _Presenter = new ContentPresenter();
        private readonly Popup _Popup;

        public RadDropDownButton()
        {
            _Popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1), Child = _Presenter }
            };
            _Popup.Closed += (sender, e) => IsOpen = false;
        }

        public event RoutedEventHandler DropDownOpening
        {
            add { AddHandler(DropDownOpeningEvent, value); }
            remove { RemoveHandler(DropDownOpeningEvent, value); }
        }

        public object DropDownContent
        {
            get { return GetValue(DropDownContentProperty); }
            set { SetValue(DropDownContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            IsOpen = !IsOpen;
        }

        private static void OnDropDownContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadDropDownButton button = (RadDropDownButton)d;
            // The content stays a logical child of the button, so its bindings find the names of the view.
            button.RemoveLogicalChild(e.OldValue);
            button.AddLogicalChild(e.NewValue);
            button._Presenter.Content = e.NewValue;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadDropDownButton button = (RadDropDownButton)d;
            if ((bool)e.NewValue)
                button.RaiseEvent(new RoutedEventArgs(DropDownOpeningEvent, button));
            button._Popup.IsOpen = (bool)e.NewValue;
        }
    }

    public class RadRibbonWindow : Window
    {
        /// <summary>
        /// Nothing in this stub reads this value, so the window always keeps the plain WPF frame.
        /// In Telerik, setting it to false lets the theme draw the window instead of Windows.
        /// </summary>
        public static bool IsWindowsThemeEnabled { get; set; } = true;
    }

    public delegate void WindowClosedEventHandler(object sender, WindowClosedEventArgs e);

    /// <summary>
    /// This stub carries no DialogResult or PromptResult, unlike Telerik's WindowClosedEventArgs.
    /// </summary>
    public class WindowClosedEventArgs : RoutedEventArgs
    {
    }
}
