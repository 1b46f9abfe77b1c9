/*
 * Three highlight matching modes: StartsWith, Contains or Automatic, numbered 0 to 2.
 */
namespace Galsavan
{
    public enum HighlightMode
    {
        StartsWith = 0,
        Contains = 1,
        Automatic = 2,
    }
}
