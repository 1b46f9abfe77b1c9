namespace ZalvoVel.Text
{
    /// <summary>
    /// A text that shows itself in double quotes (or as null), for debugger displays.
    /// </summary>
    public sealed class QuotedString
    {
        private readonly string _Value;

        public QuotedString(string value)
        {
            _Value = value;
        }

        public override string ToString()
        {
            return _Value == null ? "null" : "\"" + _Value + "\"";
        }
    }
}
