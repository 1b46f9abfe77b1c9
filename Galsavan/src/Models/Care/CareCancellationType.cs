/*
 * Three cancellation kinds with implicit values: License 0, Module 1, AdditionalUsers 2.
 */
namespace Galsavan.Models.Care
{
    public enum CareCancellationType
    {
        #region enumeration values
		License,
		Module,
		AdditionalUsers,
        #endregion
    }
}
