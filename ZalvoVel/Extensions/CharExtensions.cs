namespace ZalvoVel.Extensions
{
    public static class CharExtensions
    {
        public static bool IsLetterOrDigit(this char c)
        {
            return char.IsLetterOrDigit(c);
        }
    }
}
