// Stand-in for Appccelerate.StateMachine's fluent definition syntax (the library is not served by any package
// registry). It holds only the members this project calls:
// In(state).On(event)[.Goto(state)].Execute(Action) / .Execute<T>(Action<T>), chained with the next .On(event).
namespace Appccelerate.StateMachine.Machine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Returned by In(state): each transition of that state starts with On(event).
    /// </summary>
    public interface IStateSyntax<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        ITransitionSyntax<TState, TEvent> On(TEvent eventId);
    }

    /// <summary>
    /// Returned by On(event): the transition's target (without Goto it is an internal transition: the actions run
    /// and the state stays) and its actions, then the next On(event) of the same state.
    /// </summary>
    public interface ITransitionSyntax<TState, TEvent> : IStateSyntax<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        ITransitionSyntax<TState, TEvent> Goto(TState target);

        ITransitionSyntax<TState, TEvent> Execute(Action action);

        /// <summary>
        /// The action gets the argument passed to Fire(event, argument).
        /// </summary>
        ITransitionSyntax<TState, TEvent> Execute<T>(Action<T> action);
    }

    /// <summary>
    /// One defined transition: its target (none for an internal transition) and its actions in order.
    /// </summary>
    internal class Transition<TState>
    {
        public bool HasTarget;

        public TState Target;

        public readonly List<Action<object>> Actions = new List<Action<object>>();
    }

    /// <summary>
    /// Writes the fluent definitions of one state into the machine's table.
    /// </summary>
    internal class TransitionSyntax<TState, TEvent> : ITransitionSyntax<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        private readonly Dictionary<TEvent, Transition<TState>> stateTransitions;

        private Transition<TState> current;

        public TransitionSyntax(Dictionary<TEvent, Transition<TState>> stateTransitions)
        {
            this.stateTransitions = stateTransitions;
        }

        public ITransitionSyntax<TState, TEvent> On(TEvent eventId)
        {
            if (this.stateTransitions.ContainsKey(eventId))
            {
                throw new InvalidOperationException("A transition for event " + eventId + " is already defined in this state.");
            }

            this.current = new Transition<TState>();
            this.stateTransitions.Add(eventId, this.current);
            return this;
        }

        public ITransitionSyntax<TState, TEvent> Goto(TState target)
        {
            this.current.HasTarget = true;
            this.current.Target = target;
            return this;
        }

        public ITransitionSyntax<TState, TEvent> Execute(Action action)
        {
            this.current.Actions.Add(argument => action());
            return this;
        }

        public ITransitionSyntax<TState, TEvent> Execute<T>(Action<T> action)
        {
            this.current.Actions.Add(argument => action(CastArgument<T>(argument)));
            return this;
        }

        private static T CastArgument<T>(object argument)
        {
            if (argument is T value)
            {
                return value;
            }

            if (argument == null && default(T) == null)
            {
                return default(T);
            }

            throw new ArgumentException("The event argument " + (argument ?? "null") + " is not a " + typeof(T).Name + ".");
        }
    }
}
