using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galsavan.Controls.AirspaceFixer
{
    /// <summary>
    /// Hosts a window-based control such as WebBrowser, which always draws above WPF content. While
    /// FixAirspace is set, the panel shows a still picture of that control and hides it, so that
    /// dialogs and busy indicators can be drawn over it.
    /// </summary>
    public class AirspacePanel : Grid
    {
        public static readonly DependencyProperty FixAirspaceProperty = DependencyProperty.Register(nameof(FixAirspace), typeof(bool), typeof(AirspacePanel), new PropertyMetadata(false, FixAirspace_Changed));

        private readonly Image _Snapshot = new Image { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed, IsHitTestVisible = false };

        public AirspacePanel()
        {
            Children.Add(_Snapshot);
        }

        public bool FixAirspace
        {
            get { return (bool)GetValue(FixAirspaceProperty); }
            set { SetValue(FixAirspaceProperty, value); }
        }

        private static void FixAirspace_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (AirspacePanel)d;
            bool fix = (bool)e.NewValue;

            panel._Snapshot.Source = fix ? panel.CaptureScreen() : null;
            panel._Snapshot.Visibility = fix ? Visibility.Visible : Visibility.Collapsed;

            foreach (UIElement child in panel.Children.Cast<UIElement>().Where(child => child != panel._Snapshot))
                child.Visibility = fix ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Copies the screen area the panel covers; null while the panel is not shown.
        /// </summary>
        private BitmapSource CaptureScreen()
        {
            if (!IsVisible || ActualWidth < 1 || ActualHeight < 1 || PresentationSource.FromVisual(this) == null)
                return null;

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Point origin = PointToScreen(new Point(0, 0));
            int width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);

            using (var bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, bitmap.Size);

                IntPtr handle = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(handle);
                }
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);
    }
}
