namespace Galsavan
{
    /// <summary>
    /// Where the popup presenter places a popup; every value but Center shows it modeless.
    /// </summary>
    public enum PopupAlignment
    {
        Center,
        TopLeft,
        TopCenter,
        TopRight,
        RightCenter,
        BottomRight,
        BottomCenter,
        BottomLeft,
        LeftCenter
    }
}
