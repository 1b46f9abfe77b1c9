using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalvoVel
{
    /// <summary>
    /// Facts about the running application: its folder, version, build and process rights.
    /// </summary>
    public static class ApplicationBase
    {
        private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? typeof(ApplicationBase).Assembly;

        /// <summary>
        /// The folder the application runs from.
        /// </summary>
        public static string Path => AppContext.BaseDirectory;

        public static Version Version => EntryAssembly.GetName().Version;

        /// <summary>
        /// True in a debug build of the application or while a debugger is attached.
        /// </summary>
        public static bool DebugMode => Debugger.IsAttached
            || string.Equals(Process.AssemblyConfiguration, "Debug", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Starts the executable with the arguments, then calls shutdown to end this instance.
        /// </summary>
        public static void Restart(string executablePath, string arguments, Action shutdown)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(executablePath, arguments) { UseShellExecute = true });
            shutdown?.Invoke();
        }

        public static class Process
        {
            /// <summary>
            /// True when the process runs with administrator rights.
            /// </summary>
            public static bool IsElevated
            {
                get
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        return false;
                    }
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
            }

            /// <summary>
            /// The build configuration the entry assembly was made with (e.g. "Release").
            /// </summary>
            public static string AssemblyConfiguration => EntryAssembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
        }

        public static class Session
        {
            /// <summary>
            /// Dots per inch of the desktop, horizontally and vertically (96 at 100 % scaling).
            /// </summary>
            public static SizeF DesktopDpi
            {
                get
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        return new SizeF(96, 96);
                    }
                    IntPtr deviceContext = GetDC(IntPtr.Zero);
                    try
                    {
                        return new SizeF(GetDeviceCaps(deviceContext, LogPixelsX), GetDeviceCaps(deviceContext, LogPixelsY));
                    }
                    finally
                    {
                        ReleaseDC(IntPtr.Zero, deviceContext);
                    }
                }
            }

            private const int LogPixelsX = 88;
            private const int LogPixelsY = 90;

            [DllImport("user32.dll")]
            private static extern IntPtr GetDC(IntPtr hWnd);

            [DllImport("user32.dll")]
            private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

            [DllImport("gdi32.dll")]
            private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        }
    }
}
