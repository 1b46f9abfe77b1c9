// Stand-in for Hardcodet.Wpf.TaskbarNotification (not served here): the tray icon, on the WinForms
// NotifyIcon, with the members the main window uses.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsPrefix("http://www.hardcodet.net/taskbar", "tb")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Shows IconSource with ToolTipText in the notification area while it is visible. A double
    /// click runs DoubleClickCommand, a right click opens the
    /// ContextMenu, a click on a balloon raises TrayBalloonTipClicked. The icon is removed when the
    /// dispatcher shuts down.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, IconSourceProperty_Changed));

        public static readonly DependencyProperty ToolTipTextProperty =
            DependencyProperty.Register("ToolTipText", typeof(string), typeof(TaskbarIcon), new PropertyMetadata("", ToolTipTextProperty_Changed));

        public static readonly DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.Register("DoubleClickCommand", typeof(ICommand), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayBalloonTipClickedEvent =
            EventManager.RegisterRoutedEvent("TrayBalloonTipClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private Forms.NotifyIcon _NotifyIcon;

        static TaskbarIcon()
        {
            VisibilityProperty.OverrideMetadata(typeof(TaskbarIcon), new FrameworkPropertyMetadata(Visibility.Visible, VisibilityProperty_Changed));
        }

        public TaskbarIcon()
        {
            _NotifyIcon = new Forms.NotifyIcon();
            _NotifyIcon.BalloonTipClicked += (sender, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
            _NotifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
            _NotifyIcon.MouseUp += NotifyIcon_MouseUp;
            Dispatcher.ShutdownStarted += (sender, e) => Dispose();
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        public ICommand DoubleClickCommand
        {
            get { return (ICommand)GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add { AddHandler(TrayBalloonTipClickedEvent, value); }
            remove { RemoveHandler(TrayBalloonTipClickedEvent, value); }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            if (_NotifyIcon == null)
                return;
            Forms.ToolTipIcon icon = symbol switch
            {
                BalloonIcon.Info => Forms.ToolTipIcon.Info,
                BalloonIcon.Warning => Forms.ToolTipIcon.Warning,
                BalloonIcon.Error => Forms.ToolTipIcon.Error,
                _ => Forms.ToolTipIcon.None
            };
            _NotifyIcon.ShowBalloonTip(10000, title, message, icon);
        }

        public void Dispose()
        {
            if (_NotifyIcon == null)
                return;
            _NotifyIcon.Visible = false;
            _NotifyIcon.Dispose();
            _NotifyIcon = null;
        }

        private void NotifyIcon_MouseDoubleClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
                return;
            // The command always gets null here; Hardcodet passes DoubleClickCommandParameter and
            // runs a routed command on DoubleClickCommandTarget or the icon itself.
            if (DoubleClickCommand?.CanExecute(null) == true)
                DoubleClickCommand.Execute(null);
        }

        /// <summary>
        /// The menu opens at the mouse; its popup is brought to the foreground, so that a click
        /// elsewhere closes it.
        /// </summary>
        private void NotifyIcon_MouseUp(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right || ContextMenu == null)
                return;
            if (ContextMenu.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue)
                ContextMenu.DataContext = DataContext;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
                SetForegroundWindow(source.Handle);
        }

        private void UpdateVisible()
        {
            if (_NotifyIcon != null)
                _NotifyIcon.Visible = _NotifyIcon.Icon != null && Visibility == Visibility.Visible;
        }

        /// <summary>
        /// The image is encoded as PNG and turned into a Win32 icon.
        /// </summary>
        private static System.Drawing.Icon ToIcon(ImageSource source)
        {
            // Only a BitmapSource yields an icon in this stub, and any other image leaves the tray
            // icon hidden; Hardcodet instead loads the icon file through the resource URI of the
            // image source.
            if (source is not BitmapSource bitmap)
                return null;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(stream))
                {
                    return System.Drawing.Icon.FromHandle(image.GetHicon());
                }
            }
        }

        private static void IconSourceProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TaskbarIcon taskbarIcon = (TaskbarIcon)d;
            if (taskbarIcon._NotifyIcon == null)
                return;
            taskbarIcon._NotifyIcon.Icon = ToIcon((ImageSource)e.NewValue);
            taskbarIcon.UpdateVisible();
        }

        /// <summary>
        /// Windows takes at most 127 characters of tooltip text.
        /// </summary>
        private static void ToolTipTextProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TaskbarIcon taskbarIcon = (TaskbarIcon)d;
            string text = (string)e.NewValue ?? "";
            if (taskbarIcon._NotifyIcon != null)
                taskbarIcon._NotifyIcon.Text = text.Length > 127 ? text.Substring(0, 127) : text;
        }

        private static void VisibilityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TaskbarIcon)d).UpdateVisible();
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
