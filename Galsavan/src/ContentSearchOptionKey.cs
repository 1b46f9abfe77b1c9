/*
 * Keys for nine content search options, numbered 0 through 8 in declaration order.
 */
namespace Galsavan
{
    public enum ContentSearchOptionKey
    {
        Products = 0,
        HouseList = 1,
        Atc = 2,
        Icd = 3,
        Molecules = 4,
        Hmv = 5,
        Iww = 6,
        RedHandLetters = 7,
        Digas = 8,
    }
}
