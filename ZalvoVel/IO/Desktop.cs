using System;
using System.Runtime.InteropServices;

namespace ZalvoVel.IO
{
    /// <summary>
    /// Desktop shell helpers (Windows).
    /// </summary>
    public static class Desktop
    {
        private const uint WmMouseMove = 0x0200;

        /// <summary>
        /// Plays the default system sound.
        /// </summary>
        public static void Beep()
        {
            if (OperatingSystem.IsWindows())
            {
                MessageBeep(0);
            }
        }

        /// <summary>
        /// Removes icons of ended processes from the notification area by passing the mouse
        /// over it (the shell drops an icon whose owner is gone only then).
        /// </summary>
        public static void RefreshSystemTray()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            IntPtr taskbar = FindWindow("Shell_TrayWnd", null);
            IntPtr notify = FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
            IntPtr pager = FindWindowEx(notify, IntPtr.Zero, "SysPager", null);
            RefreshToolbar(FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null));
            IntPtr overflow = FindWindow("NotifyIconOverflowWindow", null);
            RefreshToolbar(FindWindowEx(overflow, IntPtr.Zero, "ToolbarWindow32", null));
        }

        private static void RefreshToolbar(IntPtr toolbar)
        {
            if (toolbar == IntPtr.Zero || !GetClientRect(toolbar, out Rect rect))
            {
                return;
            }
            for (int x = 0; x < rect.Right; x += 5)
            {
                for (int y = 0; y < rect.Bottom; y += 5)
                {
                    SendMessage(toolbar, WmMouseMove, IntPtr.Zero, (IntPtr)((y << 16) | (x & 0xFFFF)));
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint type);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out Rect rect);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
    }
}
