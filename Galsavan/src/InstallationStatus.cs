/*
 * Installation progress states run from 0 to 3, followed by four error states numbered 4 to 7.
 */
namespace Galsavan
{
    public enum InstallationStatus
    {
        None = 0,
        WaitForInstallation = 1,
        Installing = 2,
        Finished = 3,
        Error = 4,
        ErrorRemote = 5,
        ErrorDiskspace = 6,
        ErrorUac = 7,
    }
}
