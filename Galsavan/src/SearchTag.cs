namespace Galsavan
{
    /// <summary>
    /// A filter shown as a tag beside the search box (an ATC or ICD code chosen in a catalogue);
    /// the content that made it removes it again through RemoveSearchTag.
    /// </summary>
    public sealed class SearchTag
    {
        public SearchTagContext Context { get; }

        public string Text { get; }

        public object Value { get; }

        public TagDisplayColor Color { get; }

        public SearchTag(SearchTagContext context, string text, object value, TagDisplayColor color = TagDisplayColor.Default)
        {
            Context = context;
            Text = text;
            Value = value;
            Color = color;
        }
    }
}
