namespace ValbeRia.Printing
{
    /// <summary>
    /// Orientation of the paper in a printer (stored as its number).
    /// </summary>
    public enum PaperOrientation
    {
        Portrait = 0,
        Landscape = 1
    }
}
