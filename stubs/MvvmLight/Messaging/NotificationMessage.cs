// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.NotificationMessage and NotificationMessage<T>, written from this project's calls.
namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Messages that carry a notification string; the generic one adds a content value of type T.
    /// </summary>
    public class NotificationMessage : MessageBase
    {
        public NotificationMessage(string notification) : this(null, notification)
        {
        }

        public NotificationMessage(object sender, string notification) : base(sender)
        {
            Notification = notification;
        }

        public string Notification { get; private set; }
    }

    public class NotificationMessage<T> : MessageBase
    {
        public NotificationMessage(T content, string notification) : base(null)
        {
            Content = content;
            Notification = notification;
        }

        public T Content { get; private set; }

        public string Notification { get; private set; }
    }
}
