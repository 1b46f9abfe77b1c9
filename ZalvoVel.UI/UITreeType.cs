namespace ZalvoVel.UI
{
    /// <summary>
    /// Which element tree a search walks; VisualTree is another name for Visual.
    /// </summary>
    public enum UITreeType
    {
        Visual,
        Logical,
        VisualTree = Visual
    }
}
