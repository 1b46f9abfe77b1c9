/*
 * Three installation choices, Automatic, Manuel or Abort, numbered 0 to 2.
 */
namespace Galsavan
{
    public enum InstallationMethod
    {
        Automatic = 0,
        Manuel = 1,
        Abort = 2,
    }
}
