// Stand-in for Appccelerate.StateMachine's ActiveStateMachine (the library is not served by any package
// registry). It holds only the members this project calls: the fluent In(...) definitions, Initialize, Start,
// Stop, IsRunning, Fire and the four transition events.
namespace Appccelerate.StateMachine
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Appccelerate.StateMachine.Machine;
    using Appccelerate.StateMachine.Machine.Events;

    /// <summary>
    /// A state machine that runs on its own worker thread. Fire queues the event and returns at once; the worker,
    /// started by Start and ended by Stop, takes the events in order. Events fired while the machine is stopped
    /// wait in the queue for the next Start.
    /// </summary>
    public class ActiveStateMachine<TState, TEvent>
        where TState : IComparable
        where TEvent : IComparable
    {
        #region Fields

        private readonly Dictionary<TState, Dictionary<TEvent, Transition<TState>>> transitions =
            new Dictionary<TState, Dictionary<TEvent, Transition<TState>>>();

        private readonly Queue<KeyValuePair<TEvent, object>> events = new Queue<KeyValuePair<TEvent, object>>();

        private readonly object sync = new object();

        private Thread worker;

        private bool running;

        private bool initialized;

        private TState currentState;

        #endregion

        #region Events

        /// <summary>
        /// Raised on the worker thread before the actions of a transition run.
        /// </summary>
        public event EventHandler<TransitionEventArgs<TState, TEvent>> TransitionBegin;

        /// <summary>
        /// Raised on the worker thread when the current state has no transition for the event.
        /// </summary>
        public event EventHandler<TransitionEventArgs<TState, TEvent>> TransitionDeclined;

        /// <summary>
        /// Raised on the worker thread when the actions have run and the machine is in the target state.
        /// </summary>
        public event EventHandler<TransitionCompletedEventArgs<TState, TEvent>> TransitionCompleted;

        /// <summary>
        /// Raised on the worker thread when an action throws; the remaining actions are skipped and the state stays.
        /// </summary>
        public event EventHandler<TransitionExceptionEventArgs<TState, TEvent>> TransitionExceptionThrown;

        #endregion

        #region Definition and control

        public bool IsRunning
        {
            get
            {
                lock (this.sync)
                {
                    return this.running;
                }
            }
        }

        /// <summary>
        /// Starts the definition of the transitions that leave the given state.
        /// </summary>
        public IStateSyntax<TState, TEvent> In(TState state)
        {
            Dictionary<TEvent, Transition<TState>> stateTransitions;
            if (!this.transitions.TryGetValue(state, out stateTransitions))
            {
                stateTransitions = new Dictionary<TEvent, Transition<TState>>();
                this.transitions.Add(state, stateTransitions);
            }

            return new TransitionSyntax<TState, TEvent>(stateTransitions);
        }

        public void Initialize(TState initialState)
        {
            lock (this.sync)
            {
                if (this.initialized)
                {
                    throw new InvalidOperationException("The state machine is already initialized.");
                }

                this.currentState = initialState;
                this.initialized = true;
            }
        }

        /// <summary>
        /// Starts the worker thread. A worker that is still finishing its event after Stop is waited for by the new
        /// worker, so events are never handled by two threads at once.
        /// </summary>
        public void Start()
        {
            lock (this.sync)
            {
                if (!this.initialized)
                {
                    throw new InvalidOperationException("The state machine must be initialized before it is started.");
                }

                if (this.running)
                {
                    return;
                }

                Thread previous = this.worker;
                this.running = true;
                this.worker = new Thread(() => this.Run(previous));
                this.worker.IsBackground = true;
                this.worker.Name = "ActiveStateMachine<" + typeof(TState).Name + ", " + typeof(TEvent).Name + ">";
                this.worker.Start();
            }
        }

        /// <summary>
        /// Ends the worker thread once it has finished the event in hand. Stop does not wait for it, so an action may
        /// call Stop on its own machine. Queued events stay for the next Start.
        /// </summary>
        public void Stop()
        {
            lock (this.sync)
            {
                this.running = false;
                Monitor.PulseAll(this.sync);
            }
        }

        public void Fire(TEvent eventId)
        {
            this.Fire(eventId, null);
        }

        public void Fire(TEvent eventId, object eventArgument)
        {
            lock (this.sync)
            {
                this.events.Enqueue(new KeyValuePair<TEvent, object>(eventId, eventArgument));
                Monitor.PulseAll(this.sync);
            }
        }

        #endregion

        #region Worker

        private void Run(Thread previous)
        {
            if (previous != null)
            {
                previous.Join();
            }

            while (true)
            {
                KeyValuePair<TEvent, object> next;
                TState state;
                lock (this.sync)
                {
                    while (this.IsCurrentWorker() && this.events.Count == 0)
                    {
                        Monitor.Wait(this.sync);
                    }

                    if (!this.IsCurrentWorker())
                    {
                        return;
                    }

                    next = this.events.Dequeue();
                    state = this.currentState;
                }

                this.Handle(state, next.Key, next.Value);
            }
        }

        private bool IsCurrentWorker()
        {
            return this.running && this.worker == Thread.CurrentThread;
        }

        private void Handle(TState state, TEvent eventId, object eventArgument)
        {
            Dictionary<TEvent, Transition<TState>> stateTransitions;
            Transition<TState> transition = null;
            if (this.transitions.TryGetValue(state, out stateTransitions))
            {
                stateTransitions.TryGetValue(eventId, out transition);
            }

            var args = new TransitionEventArgs<TState, TEvent>(state, eventId, eventArgument);
            if (transition == null)
            {
                this.TransitionDeclined?.Invoke(this, args);
                return;
            }

            this.TransitionBegin?.Invoke(this, args);
            try
            {
                foreach (Action<object> action in transition.Actions)
                {
                    action(eventArgument);
                }
            }
            catch (Exception exception)
            {
                this.TransitionExceptionThrown?.Invoke(
                    this,
                    new TransitionExceptionEventArgs<TState, TEvent>(state, eventId, eventArgument, exception));
                return;
            }

            TState newState = transition.HasTarget ? transition.Target : state;
            lock (this.sync)
            {
                this.currentState = newState;
            }

            this.TransitionCompleted?.Invoke(
                this,
                new TransitionCompletedEventArgs<TState, TEvent>(state, eventId, eventArgument, newState));
        }

        #endregion
    }
}
