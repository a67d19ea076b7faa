using System;

namespace Bellanor
{
    /// <summary>
    /// Base class for the states run by Machine. Subclasses override Update to return a Result, and
    /// may override TransitionIn and TransitionOut. Machine calls only the internal wrappers.
    /// InternalTransitionIn binds the state to its machine and records a start time.
    /// InternalTransitionOut runs the hook, fires its event, logs the time spent in the state and
    /// unbinds it.
    /// </summary>
    public class State : Disposable
    {
        /// <summary>
        /// Value telling the machine what to do after an update. default(Result) has type Unknown,
        /// which Machine.Update treats as a bad return value.
        /// </summary>
        public struct Result
        {
            public enum ResultType
            {
                Unknown,
                Continue,
                Stop,
                TransitionTo,
            }

            ResultType _type;
            State _transitionToState;
            bool _updateAfterTransition;

            public ResultType type { get { return _type; } }
            public State transitionToState { get { return _transitionToState; } }
            public bool updateAfterTransition { get { return _updateAfterTransition; } }

            public static Result Continue
            {
                get
                {
                    // Continue and Stop leave _updateAfterTransition false. Machine reads that
                    // flag only for transitions.
                    return new Result { _type = ResultType.Continue, _transitionToState = null };
                }
            }

            public static Result Stop
            {
                get
                {
                    return new Result { _type = ResultType.Stop, _transitionToState = null };
                }
            }

            /// <summary>
            /// This overload updates the new state immediately after entering it.
            /// </summary>
            public static Result TransitionTo(State state)
            {
                return TransitionTo(state, true);
            }

            public static Result TransitionTo(State state, bool updateAfterTransition)
            {
                return new Result 
                {
                    _type = ResultType.TransitionTo,
                    _transitionToState = state,
                    _updateAfterTransition = updateAfterTransition
                };
            }

            public static Result TransitionTo<T>() where T : State, new()
            {
                return TransitionTo<T>(true);
            }

            public static Result TransitionTo<T>(bool updateAfterTransition) where T : State, new()
            {
                return TransitionTo(new T(), updateAfterTransition);
            }
        }

        /// <summary>
        /// Shortcut for subclass Update methods. It builds a fresh T and asks for an immediate
        /// update after the transition.
        /// </summary>
        protected static Result TransitionTo<T>() where T : State, new()
        {
            return Result.TransitionTo<T>();
        }

        public class EventArgs : System.EventArgs
        {
            State _State;
            internal EventArgs(State state)
            {
                _State = state;
            }
            public State State { get { return _State; } }
        }

        public class EventArgsTransitionIn : EventArgs
        {
            State _Previous;
            internal EventArgsTransitionIn(State state, State previous):base(state)
            {
                _Previous = previous;
            }
            public State Previous { get { return _Previous; } }
        }

        public class EventArgsTransitionOut : EventArgs
        {
            State _Next;
            internal EventArgsTransitionOut(State state, State next):base(state)
            {
                _Next = next;
            }
            public State Next { get { return _Next; } }
        }

        public event EventHandler<EventArgsTransitionIn> OnTransitionIn;
        public event EventHandler<EventArgsTransitionOut> OnTransitionOut;
        protected Machine _Machine;
        /// <summary>
        /// Measured in DateTime ticks of 100 ns each. For example, 5,000,000 elapsed ticks make a
        /// TimeSpan of 500 ms in the profiler log.
        /// </summary>
        long _startTicks;

        public State()
        {
        }

        ~State()
        {
        }

        public Machine Machine { get { return _Machine; } }
        /// <summary>
        /// Taken from the runtime type, so each subclass reports its own class name.
        /// </summary>
        public string Name { get { return GetType().Name; } }

        public override string ToString()
        {
            return Json.Construct(
                "Name", Name,
                "Machine", this.Machine != null ? this.Machine.name : (string)null
                );
        }

        protected virtual Result Update()
        {
            return Result.Continue;
        }

        internal Result InternalUpdate()
        {
            return Update();
        }

        protected virtual void TransitionIn(State previous)
        {
        }

        /// <summary>
        /// Precondition: the state must not already belong to a machine. _Machine is set before the
        /// hook, so TransitionIn can use Machine, and the hook runs before the OnTransitionIn
        /// event.
        /// </summary>
        internal void InternalTransitionIn(Machine machine, State previous)
        {
            _startTicks = DateTime.Now.Ticks;
            Debug.Assert(_Machine == null);
            _Machine = machine;
            TransitionIn(previous);
            Utils.Fire(OnTransitionIn, this, new EventArgsTransitionIn(this, previous));
        }

        protected virtual void TransitionOut(State next)
        {
        }

        /// <summary>
        /// The hook and the OnTransitionOut event both run while Machine is still set. The link is
        /// cleared last, which allows the state to enter a machine again.
        /// </summary>
        internal void InternalTransitionOut(State next)
        {
            TransitionOut(next);
            Utils.Fire(OnTransitionOut, this, new EventArgsTransitionOut(this, next));
            var lapsedTicks = DateTime.Now.Ticks - _startTicks;
            Logger.Log(LogCategory.Profiler, "Profile state: {0} in {1} ms", Name, new TimeSpan(lapsedTicks).TotalMilliseconds);
            _Machine = null;
        }
    }
}
