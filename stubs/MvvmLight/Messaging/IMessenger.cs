// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.IMessenger, written from this project's calls.
using System;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Registers, sends and unregisters typed messages; no token overloads.
    /// </summary>
    public interface IMessenger
    {
        void Register<TMessage>(object recipient, Action<TMessage> action);

        void Send<TMessage>(TMessage message);

        void Unregister(object recipient);

        void Unregister<TMessage>(object recipient);

        void Unregister<TMessage>(object recipient, Action<TMessage> action);
    }
}
