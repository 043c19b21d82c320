// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.Messenger, written from this project's calls.
using System;
using System.Collections.Generic;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Delivers each message synchronously to every action registered for exactly its type.
    /// Recipients are held strongly until they unregister.
    /// </summary>
    public class Messenger : IMessenger
    {
        private static readonly Messenger DefaultInstance = new Messenger();

        private readonly object _sync = new object();
        private readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();

        private sealed class Registration
        {
            /// <summary>
            /// Held as a strong reference, unlike MvvmLight, whose Messenger keeps weak references
            /// to recipients and actions, so a recipient that never unregisters can be collected
            /// there but stays alive here.
            /// </summary>
            public object Recipient;
            public Delegate Action;
        }

        public static IMessenger Default
        {
            get { return DefaultInstance; }
        }

        #region register
        /// <summary>
        /// Only this overload exists; MvvmLight's overloads with a token or
        /// receiveDerivedMessagesToo, which filter by token or also deliver messages of derived
        /// types, have no counterpart here.
        /// </summary>
        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            if (recipient == null)
            {
                throw new ArgumentNullException("recipient");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            lock (_sync)
            {
                List<Registration> list;
                if (!_registrations.TryGetValue(typeof(TMessage), out list))
                {
                    list = new List<Registration>();
                    _registrations.Add(typeof(TMessage), list);
                }

                list.Add(new Registration { Recipient = recipient, Action = action });
            }
        }
        #endregion

        #region send
        /// <summary>
        /// Calls the actions on a copy of the list, so that an action may register or unregister.
        /// </summary>
        public void Send<TMessage>(TMessage message)
        {
            Registration[] targets;
            lock (_sync)
            {
                List<Registration> list;
                if (!_registrations.TryGetValue(typeof(TMessage), out list))
                {
                    return;
                }

                targets = list.ToArray();
            }

            foreach (Registration registration in targets)
            {
                ((Action<TMessage>)registration.Action)(message);
            }
        }
        #endregion

        #region unregister
        public void Unregister(object recipient)
        {
            lock (_sync)
            {
                foreach (Type messageType in new List<Type>(_registrations.Keys))
                {
                    Remove(messageType, recipient, null);
                }
            }
        }

        public void Unregister<TMessage>(object recipient)
        {
            lock (_sync)
            {
                Remove(typeof(TMessage), recipient, null);
            }
        }

        /// <summary>
        /// Removes the recipient's registrations whose action equals this one (same target and method).
        /// </summary>
        public void Unregister<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_sync)
            {
                Remove(typeof(TMessage), recipient, action);
            }
        }

        private void Remove(Type messageType, object recipient, Delegate action)
        {
            List<Registration> list;
            if (!_registrations.TryGetValue(messageType, out list))
            {
                return;
            }

            list.RemoveAll(r => ReferenceEquals(r.Recipient, recipient) && (action == null || action.Equals(r.Action)));
            if (list.Count == 0)
            {
                _registrations.Remove(messageType);
            }
        }
        #endregion
    }
}
