/*
 * Holds a value of T and raises StateChanged with the previous and new value whenever an
 * assignment changes it. Assigning a value that is equal by Equals raises nothing. The constructor
 * logs T's name and the initial value, and setting the initial value raises no event.
 */
using Zenvibex.Charging.Common.Logging;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class WorkflowState<T>
    {
        private T _value;

        public WorkflowState(T defaultValue, ILogger log)
        {
            _value = defaultValue;
            log.Info("{0} default state: {1}", typeof(T).Name, defaultValue);
        }

        public event EventHandler<StateChangedEventArgs<T>> StateChanged;

        public T Value
        {
            get => _value;
            set
            {
                // With a reference type T, the current value must not be null, since Equals is
                // called on it.
                if (_value.Equals(value))
                    return;

                T prev = _value;
                // The value is stored before the event fires, so handlers reading Value see the
                // new state.
                _value = value;
                OnStateChanged(prev, value);
            }
        }

        private void OnStateChanged(T previousState, T newState)
        {
            this.StateChanged?.Invoke(this, new StateChangedEventArgs<T>(previousState, newState));
        }

        public override string ToString()
        {
            return _value.ToString();
        }

        public class StateChangedEventArgs<TT> : EventArgs
        {
            public TT PreviousState { get; private set; }
            public TT NewState { get; set; }

            public StateChangedEventArgs(TT previousState, TT newState)
            {
                this.PreviousState = previousState;
                this.NewState = newState;
            }
        }
    }
}
