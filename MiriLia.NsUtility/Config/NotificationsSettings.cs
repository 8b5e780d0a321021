// Settings of the certificate-expiry notifications: early warning lead time (days), re-notification periods (days), last notices.
namespace MiriLia.NsUtility.Config
{
    public class NotificationsSettings
    {
        public bool EarlyNotificationEnabled { get; set; }
        public int FirstNotificationTime { get; set; }
        public int EarlyReNotificationPeriod { get; set; }
        public int ReNotificationPeriod { get; set; }
        public DateTime LastEarlyNotification { get; set; } = DateTime.MinValue;
        public DateTime LastNotification { get; set; } = DateTime.MinValue;
    }
}
