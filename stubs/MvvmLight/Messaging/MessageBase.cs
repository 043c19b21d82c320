// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.MessageBase, written from this project's calls.
namespace GalaSoft.MvvmLight.Messaging
{
    public class MessageBase
    {
        public MessageBase(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; private set; }
    }
}
