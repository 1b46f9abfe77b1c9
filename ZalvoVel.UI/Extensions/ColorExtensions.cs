using System.Windows.Media;

namespace ZalvoVel.Extensions
{
    public static class ColorExtensions
    {
        /// <summary>
        /// "#rrggbb" for use in HTML and CSS; the alpha channel is dropped.
        /// </summary>
        public static string ToHtmlString(this Color color)
        {
            return "#" + color.R.ToString("x2") + color.G.ToString("x2") + color.B.ToString("x2");
        }
    }
}
