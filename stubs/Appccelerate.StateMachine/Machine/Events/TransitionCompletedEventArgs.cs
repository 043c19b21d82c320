// Stand-in for Appccelerate.StateMachine's TransitionCompletedEventArgs (the library is not served by any
// package registry). It holds only the members this project calls: the callers log e.ToString().
namespace Appccelerate.StateMachine.Machine.Events
{
    using System;

    /// <summary>
    /// Data of TransitionCompleted: the transition's data and the state the machine is in now.
    /// </summary>
    public class TransitionCompletedEventArgs<TState, TEvent> : TransitionEventArgs<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        public TransitionCompletedEventArgs(TState stateId, TEvent eventId, object eventArgument, TState newStateId)
            : base(stateId, eventId, eventArgument)
        {
            this.NewStateId = newStateId;
        }

        public TState NewStateId { get; }

        public override string ToString()
        {
            return base.ToString() + ", new state " + this.NewStateId;
        }
    }
}
