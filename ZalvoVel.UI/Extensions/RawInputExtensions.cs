using System.Windows;
using System.Windows.Interop;

namespace ZalvoVel.IO.Interop.RawInput
{
    public static class RawInputExtensions
    {
        /// <summary>
        /// Registers the window (its handle, created if needed) for keyboard raw input.
        /// </summary>
        public static void RegisterWindow(this RawInput rawInput, Window window, bool captureInBackground)
        {
            rawInput.RegisterWindow(new WindowInteropHelper(window).EnsureHandle(), captureInBackground);
        }
    }
}
