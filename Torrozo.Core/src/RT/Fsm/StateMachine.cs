/*
 * Runs table-driven state machines that take integer messages one at a time on their own
 * background thread, and gives entities a base class built on one. Any thread posts with PostMsg
 * into a blocking queue. The machine thread takes each message in order, or takes TIME_OUT when
 * none arrives within the interval. It looks up the handler for the current state and message,
 * falling back to one registered for any state. When the handler succeeds, it runs the old state's
 * exit and the new state's enter. Handlers and enter and exit actions all run on that thread, and
 * the tables they come from are plain dictionaries with no locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Fsm
{
    /// <summary>
    /// Messages every state machine knows; their values do not meet any entity's own messages.
    /// </summary>
    public enum FSM_MSG
    {
        /// <summary>
        /// As an enter message, NONE tells Enter to post nothing after a successful enter handler.
        /// </summary>
        NONE = 10000,
        TIME_OUT,
        WARNING,
        ALARM,
        ERROR,
        NOTIFY,
    }

    public enum FSM_STATE
    {
        /// <summary>
        /// Given as the next state, SAME_STATE keeps the current state without running exit or
        /// enter.
        /// </summary>
        SAME_STATE = 10000,
    }

    /// <summary>
    /// A table of (state, message) → handler and next state, run on its own thread. With no message
    /// waiting for the interval, TIME_OUT is handled. A handler returning true moves to the next
    /// state, false stays; a null handler always moves. Entering a state runs its enter handler and,
    /// when that returns true, posts its message; leaving it runs its exit handler. Both handlers
    /// still see the state being left: State changes after them.
    /// </summary>
    public class StateMachine
    {
        private class Transit
        {
            public Func<object[], bool> Handler;
            public int Next;
        }

        private class EnterExit
        {
            public Func<object[], bool> Enter;
            public int Message;
            public Func<object[], bool> Exit;
        }

        /// <summary>
        /// Keyed by (state, message); Tuple compares by value, so registering the same pair again
        /// replaces the entry.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, Transit> _transitions = new Dictionary<Tuple<int, int>, Transit>();
        /// <summary>
        /// Checked only when _transitions has no entry for the pair, so a state-specific transition
        /// overrides an any-state one for the same message.
        /// </summary>
        private readonly Dictionary<int, Transit> _anyState = new Dictionary<int, Transit>();
        private readonly Dictionary<int, EnterExit> _enterExit = new Dictionary<int, EnterExit>();
        private readonly Dictionary<int, string> _stateNames = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _messageNames = new Dictionary<int, string>();
        private readonly BlockingCollection<Tuple<int, object[]>> _queue = new BlockingCollection<Tuple<int, object[]>>();
        private readonly int _initialState;
        private readonly int _intervalMs;
        private Thread _thread;
        private volatile bool _running;

        public string Name { get; }

        public int State { get; private set; }

        public StateMachine(string name, int initialState, int intervalMs)
        {
            Name = name;
            State = _initialState = initialState;
            _intervalMs = intervalMs;
        }

        public void Transition(int state, int msg, Func<object[], bool> handler, int next)
        {
            _transitions[Tuple.Create(state, msg)] = new Transit { Handler = handler, Next = next };
        }

        public void AnyStateTransition(int msg, Func<object[], bool> handler, int next)
        {
            _anyState[msg] = new Transit { Handler = handler, Next = next };
        }

        public void EnterExitTransition(int state, Func<object[], bool> enter, int msg, Func<object[], bool> exit)
        {
            _enterExit[state] = new EnterExit { Enter = enter, Message = msg, Exit = exit };
        }

        public void MapState(int state, string name) => _stateNames[state] = name;

        public void MapMessage(int msg, string name) => _messageNames[msg] = name;

        public bool FindTransition(int state, int msg) => Find(state, msg) != null;

        private Transit Find(int state, int msg)
        {
            return _transitions.TryGetValue(Tuple.Create(state, msg), out var t) ? t : _anyState.TryGetValue(msg, out t) ? t : null;
        }

        public void PostMsg(int msg, object[] args) => _queue.Add(Tuple.Create(msg, args));

        public void Start()
        {
            _running = true;
            _thread = new Thread(Run) { Name = Name, IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// The loop sees the flag only between messages, so the thread ends after its current
        /// handler or its current wait of at most the interval.
        /// </summary>
        public void Stop() => _running = false;

        private void Run()
        {
            // Runs the initial state's enter handler on the machine thread with an empty array for
            // args; a true result queues its message behind any messages posted before Start.
            Enter(_initialState, null);
            while (_running)
            {
                // With intervalMs 1000 and nothing posted for a second, TIME_OUT is handled with
                // an empty argument array.
                if (!_queue.TryTake(out var message, _intervalMs))
                    message = Tuple.Create((int)FSM_MSG.TIME_OUT, (object[])null);
                try
                {
                    Handle(message.Item1, message.Item2 ?? new object[0]);
                }
                catch (Exception ex)
                {
                    // A throwing handler is logged with the state and message names and the loop
                    // goes on; if the throw came before Enter set State, the machine stays in the
                    // old state.
                    LOG.Error($"{Name}: {StateName(State)} {MessageName(message.Item1)}", ex);
                }
            }
        }

        private void Handle(int msg, object[] args)
        {
            var transit = Find(State, msg);
            if (transit == null)
                return;
            if (transit.Handler != null && !transit.Handler(args))
                return;
            // Moving to the current state counts as no move: no log line, no exit, no enter.
            if (transit.Next == (int)FSM_STATE.SAME_STATE || transit.Next == State)
                return;
            LOG.Info($"{Name}: {StateName(State)} --{MessageName(msg)}--> {StateName(transit.Next)}");
            if (_enterExit.TryGetValue(State, out var leaving))
                leaving.Exit?.Invoke(args);
            Enter(transit.Next, args);
        }

        private void Enter(int state, object[] args)
        {
            if (_enterExit.TryGetValue(state, out var entering) && entering.Enter != null)
            {
                // The entered state's message is posted only when an enter handler exists and
                // returns true; it waits behind messages already queued, and by the time it is
                // taken State holds the new state.
                if (entering.Enter(args ?? new object[0]) && entering.Message != (int)FSM_MSG.NONE)
                    PostMsg(entering.Message, null);
            }
            State = state;
        }

        private string StateName(int state) => _stateNames.TryGetValue(state, out var name) ? name : state.ToString();

        /// <summary>
        /// An unnamed message falls back to its FSM_MSG name, or to the plain number when the value
        /// is no FSM_MSG member: 10001 prints TIME_OUT, 5 prints 5.
        /// </summary>
        private string MessageName(int msg) => _messageNames.TryGetValue(msg, out var name) ? name : ((FSM_MSG)msg).ToString();
    }

    public class StateMachine<T> : StateMachine
    {
        public StateMachine(string name, int initialState, int intervalMs) : base(name, initialState, intervalMs)
        {
        }
    }

    public interface IEntity
    {
        bool Check(int msg, out string reason, params object[] args);

        void PostMsg<T>(T msg, params object[] args);
    }

    /// <summary>
    /// An entity owns a state machine; Initialize runs Init and starts the machine's thread.
    /// </summary>
    public class Entity : IEntity
    {
        /// <summary>
        /// Must be assigned before Initialize reaches Start, for example in an Init override, since
        /// Initialize calls fsm.Start directly.
        /// </summary>
        protected StateMachine fsm;

        public bool Running { get; protected set; }

        public bool Initialize()
        {
            // When Init returns false the machine is not started and no enter handler runs.
            if (!Init())
                return false;
            fsm.Start();
            return true;
        }

        public void Terminate()
        {
            fsm?.Stop();
            Running = false;
        }

        protected virtual bool Init() => true;

        /// <summary>
        /// Whether the message may be posted now: the machine has a transition for it.
        /// </summary>
        public virtual bool Check(int msg, out string reason, params object[] args)
        {
            // State is read on the calling thread while moves happen on the machine thread; args
            // take no part in the check.
            reason = fsm.FindTransition(fsm.State, msg) ? string.Empty : $"{fsm.Name} can not do {msg} now";
            return reason == string.Empty;
        }

        /// <summary>
        /// Convert.ToInt32 accepts an enum member or any number, so an enum value 3 posts message
        /// 3.
        /// </summary>
        public void PostMsg<T>(T msg, params object[] args) => fsm.PostMsg(Convert.ToInt32(msg), args);

        protected void Transition(int state, int msg, Func<object[], bool> handler, int next) => fsm.Transition(state, msg, handler, next);

        protected void AnyStateTransition(int msg, Func<object[], bool> handler, int next) => fsm.AnyStateTransition(msg, handler, next);

        protected void EnterExitTransition(int state, Func<object[], bool> enter, int msg, Func<object[], bool> exit = null)
        {
            fsm.EnterExitTransition(state, enter, msg, exit);
        }
    }
}
