namespace ZalvoVel.IO.Interop
{
    /// <summary>
    /// Windows virtual-key codes used by the program.
    /// </summary>
    public static class Virtual_Key
    {
        public const int VK_SHIFT = 0x10;
    }

    /// <summary>
    /// Windows message numbers used by the program.
    /// </summary>
    public static class Window_Messages
    {
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_INPUT = 0x00FF;
    }
}
