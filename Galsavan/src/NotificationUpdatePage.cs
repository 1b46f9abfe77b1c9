/*
 * Update notification pages: three progress pages, then four error pages numbered 3 to 6.
 */
namespace Galsavan
{
    public enum NotificationUpdatePage
    {
        Ready = 0,
        Downloading = 1,
        Done = 2,
        Error = 3,
        ErrorRemote = 4,
        ErrorDiskSpace = 5,
        ErrorUac = 6,
    }
}
