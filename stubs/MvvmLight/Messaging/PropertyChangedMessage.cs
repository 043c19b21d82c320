// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<T>, written from this project's calls.
namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// What ViewModelBase broadcasts when a property changes with broadcast set.
    /// </summary>
    public class PropertyChangedMessage<T> : MessageBase
    {
        public PropertyChangedMessage(object sender, T oldValue, T newValue, string propertyName) : base(sender)
        {
            OldValue = oldValue;
            NewValue = newValue;
            PropertyName = propertyName;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }

        public string PropertyName { get; private set; }
    }
}
