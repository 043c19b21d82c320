// Stand-in for MvvmLight's GalaSoft.MvvmLight.ViewModelBase, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;

namespace GalaSoft.MvvmLight
{
    public abstract class ViewModelBase : ObservableObject, ICleanup
    {
        private IMessenger _messengerInstance;

        /// <summary>
        /// The messenger of this view model; Messenger.Default unless set, so views and view models share one bus.
        /// </summary>
        protected IMessenger MessengerInstance
        {
            get { return _messengerInstance ?? Messenger.Default; }
            set { _messengerInstance = value; }
        }

        /// <summary>
        /// Unregisters this view model from its messenger.
        /// </summary>
        public virtual void Cleanup()
        {
            MessengerInstance.Unregister(this);
        }

        #region set
        protected bool Set<T>(ref T field, T newValue, bool broadcast = false, [CallerMemberName] string propertyName = null)
        {
            return Set(propertyName, ref field, newValue, broadcast);
        }

        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T newValue, bool broadcast)
        {
            return Set(GetPropertyName(propertyExpression), ref field, newValue, broadcast);
        }

        protected bool Set<T>(string propertyName, ref T field, T newValue, bool broadcast = false)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }

            T oldValue = field;
            field = newValue;
            RaiseAndBroadcast(propertyName, oldValue, newValue, broadcast);
            return true;
        }
        #endregion

        #region raise
        /// <summary>
        /// Raises PropertyChanged and, when broadcast is true, sends a PropertyChangedMessage&lt;T&gt; through MessengerInstance.
        /// </summary>
        public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression, T oldValue, T newValue, bool broadcast)
        {
            RaiseAndBroadcast(GetPropertyName(propertyExpression), oldValue, newValue, broadcast);
        }

        private void RaiseAndBroadcast<T>(string propertyName, T oldValue, T newValue, bool broadcast)
        {
            RaisePropertyChanged(propertyName);
            if (broadcast)
            {
                MessengerInstance.Send(new PropertyChangedMessage<T>(this, oldValue, newValue, propertyName));
            }
        }
        #endregion
    }
}
