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

    public class RadRibbonWindow : Window
    {
        public static bool IsWindowsThemeEnabled { get; set; } = true;
    }

    public delegate void WindowClosedEventHandler(object sender, WindowClosedEventArgs e);

    public class WindowClosedEventArgs : RoutedEventArgs
    {
    }
}
