using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvoVel.IO.Interop.RawInput
{
    /// <summary>
    /// One key event from a keyboard device (e.g. a barcode scanner), with the device it came from.
    /// </summary>
    public sealed class RawKeyEventArgs : EventArgs
    {
        public RawKeyEventArgs(IntPtr deviceHandle, string deviceName, uint message, int vKey, int makeCode)
        {
            DeviceHandle = deviceHandle;
            DeviceName = deviceName;
            Message = message;
            VKey = vKey;
            MakeCode = makeCode;
        }

        public IntPtr DeviceHandle { get; }

        /// <summary>
        /// The device's system name; equal for every event of one device.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// The keyboard message, e.g. Window_Messages.WM_KEYDOWN.
        /// </summary>
        public uint Message { get; }

        public int VKey { get; }

        public int MakeCode { get; }

        /// <summary>
        /// The character(s) the key gives in the current keyboard layout, with or without Shift;
        /// empty for keys without a character.
        /// </summary>
        public string AsString(bool shift)
        {
            if (!OperatingSystem.IsWindows())
            {
                return string.Empty;
            }
            byte[] keyState = new byte[256];
            if (shift)
            {
                keyState[Virtual_Key.VK_SHIFT] = 0x80;
            }
            StringBuilder text = new StringBuilder(8);
            int length = RawInput.ToUnicodeEx((uint)VKey, (uint)MakeCode, keyState, text, text.Capacity, 0, RawInput.GetKeyboardLayout(0));
            return length > 0 ? text.ToString(0, length) : string.Empty;
        }
    }

    /// <summary>
    /// Receives keyboard input of all keyboards through the Windows raw input API, telling the
    /// devices apart. The window whose handle is registered gets the WM_INPUT messages; they are
    /// taken from its window procedure (subclassed on the calling, i.e. the window's, thread).
    /// </summary>
    public sealed class RawInput
    {
        private const int RimTypeKeyboard = 1;
        private const uint RidInput = 0x10000003;
        private const uint RidiDeviceName = 0x20000007;
        private const uint RidevInputSink = 0x00000100;
        private const ushort RiKeyBreak = 1;

        private readonly Dictionary<IntPtr, string> _DeviceNames = new Dictionary<IntPtr, string>();
        private SubclassProc _Procedure;

        public event EventHandler<RawKeyEventArgs> KeyPressed;

        /// <summary>
        /// Registers the window for keyboard raw input. With captureInBackground the input also
        /// arrives while another application has the focus.
        /// </summary>
        public void RegisterWindow(IntPtr windowHandle, bool captureInBackground)
        {
            RawInputDevice[] devices =
            {
                new RawInputDevice
                {
                    UsagePage = 0x01,
                    Usage = 0x06,
                    Flags = captureInBackground ? RidevInputSink : 0,
                    Target = windowHandle
                }
            };
            if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            _Procedure = WindowProcedure;
            SetWindowSubclass(windowHandle, _Procedure, (UIntPtr)0x5241, UIntPtr.Zero);
        }

        /// <summary>
        /// Reads one WM_INPUT message (lParam is its raw input handle) and raises KeyPressed for
        /// a keyboard event.
        /// </summary>
        public void ProcessInput(IntPtr rawInputHandle)
        {
            uint size = 0;
            uint headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
            GetRawInputData(rawInputHandle, RidInput, IntPtr.Zero, ref size, headerSize);
            if (size == 0)
            {
                return;
            }
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(rawInputHandle, RidInput, buffer, ref size, headerSize) != size)
                {
                    return;
                }
                RawInputHeader header = Marshal.PtrToStructure<RawInputHeader>(buffer);
                if (header.Type != RimTypeKeyboard)
                {
                    return;
                }
                RawKeyboard keyboard = Marshal.PtrToStructure<RawKeyboard>(buffer + (int)headerSize);
                uint message = keyboard.Message;
                if (message == 0)
                {
                    message = (keyboard.Flags & RiKeyBreak) != 0 ? Window_Messages.WM_KEYUP : Window_Messages.WM_KEYDOWN;
                }
                KeyPressed?.Invoke(this, new RawKeyEventArgs(header.Device, GetDeviceName(header.Device), message, keyboard.VKey, keyboard.MakeCode));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private string GetDeviceName(IntPtr device)
        {
            if (device == IntPtr.Zero)
            {
                return null;
            }
            if (!_DeviceNames.TryGetValue(device, out string name))
            {
                uint length = 0;
                GetRawInputDeviceInfo(device, RidiDeviceName, null, ref length);
                StringBuilder text = new StringBuilder((int)length + 1);
                GetRawInputDeviceInfo(device, RidiDeviceName, text, ref length);
                name = text.ToString();
                _DeviceNames[device] = name;
            }
            return name;
        }

        private IntPtr WindowProcedure(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data)
        {
            if (message == Window_Messages.WM_INPUT)
            {
                ProcessInput(lParam);
            }
            return DefSubclassProc(hWnd, message, wParam, lParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RawInputDevice
        {
            public ushort UsagePage;
            public ushort Usage;
            public uint Flags;
            public IntPtr Target;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RawInputHeader
        {
            public uint Type;
            public uint Size;
            public IntPtr Device;
            public IntPtr WParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RawKeyboard
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        private delegate IntPtr SubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder data, ref uint size);

        [DllImport("comctl32.dll")]
        private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc procedure, UIntPtr id, UIntPtr data);

        [DllImport("comctl32.dll")]
        private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder buffer, int bufferSize, uint flags, IntPtr layout);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetKeyboardLayout(uint threadId);
    }
}
