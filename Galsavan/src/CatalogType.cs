/*
 * Selects between two catalogs, Atc and Icd, fixed at 0 and 1.
 */
namespace Galsavan
{
    public enum CatalogType
    {
        Atc = 0,
        Icd = 1,
    }
}
