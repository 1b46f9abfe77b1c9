/*
 * Three notification item states: Pending, Success or Error, with values 0 to 2.
 */
namespace Galsavan
{
    public enum NotificationItemStatus
    {
        Pending = 0,
        Success = 1,
        Error = 2,
    }
}
