using System;
using System.Runtime.CompilerServices;

namespace Bellanor
{
    /// <summary>
    /// Finite-state machine that holds one current State. TransitionTo fires onStart if the machine
    /// was stopped, then runs: onStateChange, the old state's exit, the new state's entry,
    /// onStateChanged, disposal of the old state, and optionally an Update. Update asks the current
    /// state for a Result and continues, stops, or transitions. Stop exits the state with a null
    /// successor, fires onStop and disposes it. started simply means a current state exists.
    /// logEnable attaches a Log that writes these events through Logger.
    /// </summary>
    public class Machine : Disposable
    {
        /// <summary>
        /// This EventArgs hides System.EventArgs inside Machine. It carries the machine and the
        /// state involved, which is null for onDisposeMachine.
        /// </summary>
        public class EventArgs : System.EventArgs
        {
            Machine _machine;
            State _state;

            internal EventArgs(Machine machine, State state)
            {
                _machine = machine;
                _state = state;
            }

            public Machine machine { get { return _machine; } }
            public State state { get { return _state; } }
            public override string ToString()
            {
                return Json.Construct(
                    "Machine", _machine, 
                    "State", _state
                    );
            }
        }

        public class EventArgsStateChange : System.EventArgs
        {
            Machine _machine;
            State _previous;
            State _next;

            internal EventArgsStateChange(Machine machine, State previous, State next)
            {
                _machine = machine;
                _previous = previous;
                _next = next;
            }

            public Machine machine { get { return _machine; } }
            public State previous { get { return _previous; } }
            public State next { get { return _next; } }
            public override string ToString()
            {
                return Json.Construct(
                    "Machine", _machine, 
                    "Previous", _previous,
                    "Next", _next
                    );
            }
        }

        /// <summary>
        /// Subscribes in its constructor and unsubscribes in Dispose. Machine creates and disposes
        /// it through logEnable.
        /// </summary>
        private class Log:Disposable
        {
            Machine _machine;
            public Log(Machine machine)
            {
                _machine = machine;
                _machine.onDisposeMachine += Machine_OnDispose;
                _machine.onStart += Machine_OnStart;
                _machine.onStateChange += Machine_OnStateChange;
                _machine.onStop += Machine_OnStop;
            }

            void LogEvent(string evt)
            {
                LogEvent(evt, string.Empty);
            }

            void LogEvent(string evt, string msg)
            {
                // Writes lines such as "name.OnStart " or "name.OnStateChange NextState" under the
                // Fsm category.
                Logger.Log(LogCategory.Fsm, "{0}.{1} {2}", _machine.name, evt, msg);
            }

            void Machine_OnStop(object sender, Machine.EventArgs e)
            {
                LogEvent("OnStop");
            }

            void Machine_OnStateChanged(object sender, EventArgsStateChange e)
            {
                LogEvent("OnStateChanged", e.next.Name);
            }

            void Machine_OnStateChange(object sender, EventArgsStateChange e)
            {
                LogEvent("OnStateChange", e.next.Name);
            }

            void Machine_OnStart(object sender, Machine.EventArgs e)
            {
                LogEvent("OnStart");
            }

            void Machine_OnDispose(object sender, Machine.EventArgs e)
            {
                LogEvent("OnDispose");
            }

            protected override void Dispose(bool diposing)
            {
                if (diposing)
                {
                    // Removing a handler that was never added leaves the event unchanged.
                    _machine.onDisposeMachine -= Machine_OnDispose;
                    _machine.onStart -= Machine_OnStart;
                    _machine.onStateChange -= Machine_OnStateChange;
                    _machine.onStateChanged -= Machine_OnStateChanged;
                    _machine.onStop -= Machine_OnStop;
                }
                base.Dispose(diposing);
            }
        }

        public event EventHandler<Machine.EventArgs> onStart;
        public event EventHandler<Machine.EventArgs> onStop;
        public event EventHandler<Machine.EventArgsStateChange> onStateChange;
        public event EventHandler<Machine.EventArgsStateChange> onStateChanged;
        public event EventHandler<Machine.EventArgs> onDisposeMachine;
        string _name;
        State _state;
        /// <summary>
        /// Reset to 0 when the machine starts from the stopped state.
        /// </summary>
        float _timer;
        Log _log;

        public Machine(string name)
        {
            _name = name;
        }

        public string name { get { return _name; } }
        public bool started { get { return (_state != null); } }
        public State state { get { return _state; } }
        public float timer { get { return _timer; } }

        public override string ToString()
        {
            return Json.Construct(
                "Name", name,
                "Started", started,
                "Timer", timer,
                "Current", state
                );
        }

        /// <summary>
        /// Each call creates a fresh T, and the new state is updated right after entering.
        /// </summary>
        public void TransitionTo<T>() where T : State, new()
        {
            TransitionTo<T>(true);
        }

        public void TransitionTo<T>(bool updateAfterTransition) where T : State, new()
        {
            var state = new T();
            TransitionTo(state, updateAfterTransition);
        }

        public void TransitionTo(State state)
        {
            TransitionTo(state, true);
        }

        public void TransitionTo(State state, bool updateAfterTransition)
        {
            Debug.Assert(state != null);
            // On the first transition, onStart fires with the target state before any state-change
            // event.
            if (!started)
            {
                _timer = 0f;
                Utils.Fire(onStart, this, new EventArgs(this, state));
            }
            var previous = _state;
            // Handlers of onStateChange run while the old state is still current and not yet
            // exited.
            Utils.Fire(onStateChange, this, new EventArgsStateChange(this, previous, state));
            if (previous != null)
            {
                previous.InternalTransitionOut(state);
            }
            // The field is assigned before the entry hook runs, so code reached from TransitionIn
            // already sees the new state as current.
            _state = state;
            _state.InternalTransitionIn(this, previous);
            Utils.Fire(onStateChanged, this, new EventArgsStateChange(this, previous, state));
            if (previous != null)
			{
				// The old state is disposed only after onStateChanged, so those handlers can still
				// read e.previous.
				previous.Dispose();
				previous = null;
			}
			
			// An immediate update can chain transitions recursively. If A's Update returns a
			// transition to B, and B's returns one to C, all three steps happen inside this single
			// call.
			if (updateAfterTransition)
            {
                Update();
            }
        }

        public void Update()
        {
            // Requires a current state. Update must not be called before the first TransitionTo or
            // after Stop.
            Debug.Assert(started);
            var result = _state.InternalUpdate();
            switch (result.type)
            {
                case State.Result.ResultType.Continue:
                    break;
                case State.Result.ResultType.Stop:
                    Stop();
                    break;
                case State.Result.ResultType.TransitionTo:
                    TransitionTo(result.transitionToState, result.updateAfterTransition);
                    break;
                // A Result left at its default type, Unknown, ends up here.
                default:
                    Debug.Exception("Bad execution return value {0}", result);
                    break;
            }
        }

        public void Stop()
        {
            if (started)
            {
                // The exit hook receives null as its successor, which is how a state can tell a
                // stop from a transition.
                _state.InternalTransitionOut(null);
                // onStop handlers still receive the stopped state, which is disposed only after
                // they run.
                Utils.Fire(onStop, this, new EventArgs(this, _state));
                _state.Dispose();
                _state = null;
            }
        }

        /// <summary>
        /// True when the current state is T or derives from it. It is false when stopped.
        /// </summary>
        public bool InIn<T>() where T : State
        {
            return (_state != null) && (_state is T);
        }

        /// <summary>
        /// Returns null when stopped or when the current state is not a T.
        /// </summary>
        public T GetState<T>() where T : State
        {
            var state = _state as T;
            return state;
        }

        /// <summary>
        /// Stop runs first, so the state is disposed before onDisposeMachine fires. The Log is
        /// removed only afterwards, so it still records OnDispose.
        /// </summary>
        override protected void Dispose(bool diposing)
        {
            if (diposing)
            {
                Stop();
                Utils.Fire(onDisposeMachine, this, new EventArgs(this, null));
                logEnable = false;
            }
            base.Dispose(diposing);
        }

        /// <summary>
        /// Setting true while a Log exists keeps that one. Setting false disposes it, which unhooks
        /// its handlers.
        /// </summary>
        public bool logEnable
        {
            get { return (_log != null); }
            set 
            {
                if(value)
                {
                    if(_log == null)
                    {
                        _log = new Log(this);
                    }
                }
                else
                {
                    if(_log != null)
                    {
                        _log.Dispose();
                        _log = null;
                    }
                }
            }
        }
    }
}
