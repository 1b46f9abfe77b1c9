/*
 * Single, MultipleExclusive or MultipleInclusive molecule search, with values 0 to 2.
 */
namespace Galsavan
{
    public enum MoleculeSearchMode
    {
        Single = 0,
        MultipleExclusive = 1,
        MultipleInclusive = 2,
    }
}
