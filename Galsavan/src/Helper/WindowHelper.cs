using System.Windows;

namespace Galsavan.Helper
{
    public static class WindowHelper
    {
        /// <summary>
        /// Shows the window, restores it from minimized and brings it in front of other windows.
        /// </summary>
        public static void EnsureWindowOnTop(Window window)
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            // Toggling Topmost lifts the window above others without keeping it there.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
    }
}
