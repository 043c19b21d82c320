// Stand-in for Appccelerate.StateMachine's TransitionEventArgs (the library is not served by any package
// registry). It holds only the members this project calls: the callers log e.ToString().
namespace Appccelerate.StateMachine.Machine.Events
{
    using System;

    /// <summary>
    /// Data of TransitionBegin and TransitionDeclined: the state the machine was in, the event and its argument.
    /// </summary>
    public class TransitionEventArgs<TState, TEvent> : EventArgs
        where TState : IComparable
        where TEvent : IComparable
    {
        public TransitionEventArgs(TState stateId, TEvent eventId, object eventArgument)
        {
            this.StateId = stateId;
            this.EventId = eventId;
            this.EventArgument = eventArgument;
        }

        public TState StateId { get; }

        public TEvent EventId { get; }

        public object EventArgument { get; }

        public override string ToString()
        {
            string text = "state " + this.StateId + ", event " + this.EventId;
            if (this.EventArgument != null)
            {
                text += ", argument " + this.EventArgument;
            }

            return text;
        }
    }
}
