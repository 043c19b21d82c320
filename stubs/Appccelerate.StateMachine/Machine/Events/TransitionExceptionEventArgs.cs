// Stand-in for Appccelerate.StateMachine's TransitionExceptionEventArgs (the library is not served by any
// package registry). It holds only the members this project calls: e.Exception.
namespace Appccelerate.StateMachine.Machine.Events
{
    using System;

    /// <summary>
    /// Data of TransitionExceptionThrown: the transition's data and the exception that one of its actions threw.
    /// </summary>
    public class TransitionExceptionEventArgs<TState, TEvent> : TransitionEventArgs<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        public TransitionExceptionEventArgs(TState stateId, TEvent eventId, object eventArgument, Exception exception)
            : base(stateId, eventId, eventArgument)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; }

        public override string ToString()
        {
            return base.ToString() + ", exception " + this.Exception.Message;
        }
    }
}
