namespace ZalvoVel.IO.Interop
{
    /// <summary>
    /// Windows virtual-key codes used by the program.
    /// </summary>
    public static class Virtual_Key
    {
        public const int VK_RETURN = 0x0D;
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_CAPITAL = 0x14;
    }

    /// <summary>
    /// Windows message numbers used by the program.
    /// </summary>
    public static class Window_Messages
    {
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_SYSKEYDOWN = 0x0104;
        public const uint WM_SYSKEYUP = 0x0105;
        public const uint WM_INPUT = 0x00FF;
    }
}
