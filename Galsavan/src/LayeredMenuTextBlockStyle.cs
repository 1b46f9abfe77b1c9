/*
 * Three text block styles: Paragraph and two header levels, numbered 0 to 2.
 */
namespace Galsavan
{
    public enum LayeredMenuTextBlockStyle
    {
        Paragraph = 0,
        Header1 = 1,
        Header2 = 2,
    }
}
