/*
 * Extends Message with an integer NotificationType field.
 */
namespace Nornenor.ZalviBex.Server
{
    public class PauseNotificationMessage : Message
    {
        public int NotificationType;
    }
}
