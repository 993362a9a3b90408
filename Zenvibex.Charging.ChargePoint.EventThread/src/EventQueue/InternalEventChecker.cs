/*
 * Sits between the shared internal event queue and the code that consumes events. StartListening
 * runs the hardware listener on a background thread that fills the queue, and WaitForEvents takes
 * one queued event per call. A connector status snapshot is compared with the previous snapshot
 * and turned into one ConnectorInternalEvent per connector that changed; other events pass through
 * unchanged. A snapshot with any Faulted connector is held for up to MaxTimeout milliseconds, and
 * later snapshots queue behind it so they are still compared in arrival order. StartListening must
 * run before Stop, and Dispose releases the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal class InternalEventChecker : IInternalEventChecker
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IThreadCreator _threadCreator;
        private readonly IInternalEventQueue _eventQueue;
        private readonly IHardwareEventListener _hardwareEventListener;
        private readonly IConnectorsController _connectorsController;
        /// <summary>
        /// Assigned only by StartListening; Stop joins this thread without a null check, so it
        /// needs StartListening to have run first.
        /// </summary>
        private IThreadWrapper _hwEventsThread;

        /// <summary>
        /// Length in milliseconds of the hold window for faulted snapshots; it is also the first
        /// wait timeout once a hold starts.
        /// </summary>
        private const int MaxTimeout = 1500;//THRESHOLD

        public IInternalEventQueue EventQueue => _eventQueue;
        /// <summary>
        /// Raw status events that are held back, in arrival order; they are compared against the
        /// baseline only when released, so the comparison chain keeps its order.
        /// </summary>
        private readonly List<InternalEvent> _delayedEvents = new List<InternalEvent>();

        /// <summary>
        /// -1 means wait with no timeout; while a hold is open this is set to the milliseconds left
        /// in the window.
        /// </summary>
        private int _waitForEventTimeout = -1;
        /// <summary>
        /// A running stopwatch marks an open hold window, measured from the most recent faulted
        /// snapshot.
        /// </summary>
        private readonly Stopwatch _delayedEventsStopwatch = new Stopwatch();


        public InternalEventChecker(IInternalEventQueue eventQueue,
            IHardwareEventListener hardwareEventListener,
            IConnectorsController connectorsController,
            IThreadCreator threadCreator)
        {
            _connectorsController = connectorsController;
            _threadCreator = threadCreator;
            _eventQueue = eventQueue;
            _hardwareEventListener = hardwareEventListener;
            // Builds the baseline before any event is read; it throws if any connector entry is
            // null.
            InitializeConnectorStatuses();
        }

        /// <summary>
        /// Baseline for the next comparison. It holds one entry per connector and is replaced by
        /// each snapshot that gets compared.
        /// </summary>
        public ConnectorState[] LastConnectorStatuses { get; private set; }

        public void StartListening()
        {
            // The listener writes into the same queue that WaitForEvents reads from.
            _hwEventsThread = _threadCreator.StartBackgroundThread("HwEvents", () => _hardwareEventListener.Listen(_eventQueue));
        }

        private void InitializeConnectorStatuses()
        {
            ConnectorState[] states = new ConnectorState[_connectorsController.Connectors.Count];

            for (int i = 0; i < states.Length; i++)
            {
                var con = _connectorsController.Connectors[i];
                if (con == null)
                {
                    throw new NullReferenceException($"Connector {i} was null");
                }

                // Every flag is false, the state is NotAvailable and there is no fault, so the
                // first real snapshot yields events for each flag that is true and a StateChange
                // for any other state.
                states[i] = ConnectorStateFactory.Create(
                    _connectorsController.Connectors[i].ConnectorId,
                    false, 
                    false, 
                    false, 
                    false, 
                    false,
                    false, 
                    false, 
                    ConnectorStateEnum.NotAvailable,
                    ConnectorFault.NoError,
                    0, DateTime.UtcNow);
            }

            LastConnectorStatuses = states;
        }

        /// <summary>
        /// Returns zero or more events per call. Trace: a faulted snapshot arrives at t=0 and is
        /// held, an empty list is returned and the wait becomes 1500. Another snapshot arrives at
        /// t=400 and is queued behind it, with the wait now 1100. At t=1500 the wait times out and
        /// both snapshots are compared in order and returned together.
        /// </summary>
        public List<InternalEvent> WaitForEvents()
        {
            // Returns no value when the timeout expires, which lets the release check below run
            // with no new event.
            var internalEvent = _eventQueue.WaitForEvent(_waitForEventTimeout);
            List<InternalEvent> evReturns = new List<InternalEvent>();

            if (internalEvent.HasValue)
            {
                if (internalEvent.Value is ConnectorStatusChangedInternalEvent conEv)
                {
                    var states = conEv.States;
                    // A single Faulted connector holds the whole snapshot, including the states of
                    // all the other connectors.
                    for (var i = 0; i < states.Length; i++)
                    {
                        //delay the faulted event if car was connected in 250ms. the car then reports the state as faulted
                        //so when the cable is connected press to early, then that results in delay for the faulted event
                        if (states[i].State == ConnectorStateEnum.Faulted)
                        {
                            _delayedEvents.Add(internalEvent.Value);
                            _waitForEventTimeout = MaxTimeout;
                            // A new faulted snapshot restarts the window. A fault at t=0 followed
                            // by another at t=1000 means nothing is released before t=2500.
                            _delayedEventsStopwatch.Reset();
                            _delayedEventsStopwatch.Start();
                            // Returning early skips the release check below, so this call always
                            // returns an empty list.
                            return evReturns;
                        }
                    }

                    if (_delayedEventsStopwatch.IsRunning)
                    {
                        //if there was event delayed, then we have to add the event to the list for later processing
                        _delayedEvents.Add(internalEvent.Value);
                    }
                    else
                    {
                        // Any held snapshots are compared before the new one so the baseline
                        // advances in arrival order.
                        if (_delayedEvents.Count > 0)
                        {
                            foreach (var ev in _delayedEvents)
                            {
                                AddEventToList(evReturns, ev);
                            }

                            _delayedEvents.Clear();
                        }

                        AddEventToList(evReturns, internalEvent.Value);
                    }
                }
                else
                {
                    // A firmware-update stop throws away the held snapshots without comparing
                    // them, so LastConnectorStatuses keeps its earlier baseline.
                    if (internalEvent.Value is ChargePointStoppingInternalEvent cpStopEv && cpStopEv.Reason == ChargePointStopReason.FirmwareUpdate)
                    {
                        //cancel the delay if the firmware has been updated
                        _delayedEvents.Clear();
                        _delayedEventsStopwatch.Reset();
                        _waitForEventTimeout = -1;//wait forever
                    }

                    // Events that are not connector events are never held, so they can come before
                    // held snapshots that are released in the same call.
                    AddEventToList(evReturns, internalEvent.Value);
                }
            }

            // Runs on every call, including timeouts that bring no event, either to shorten the
            // next wait or to release the held snapshots.
            if (_delayedEventsStopwatch.IsRunning)
            {
                var elapsed = (int)_delayedEventsStopwatch.ElapsedMilliseconds;
                if (elapsed < MaxTimeout)
                {
                    // For example, 400 ms elapsed gives a next wait of 1100 ms.
                    _waitForEventTimeout = MaxTimeout - elapsed;
                }
                else
                {
                    // Once 1500 ms or more have passed, the window closes and every held snapshot
                    // is compared and appended after anything this call has already collected.
                    _delayedEventsStopwatch.Reset();
                    _waitForEventTimeout = -1; //wait forever
                    if (_delayedEvents.Count > 0)
                    {
                        foreach (var ev in _delayedEvents)
                        {
                            AddEventToList(evReturns, ev);
                        }

                        _delayedEvents.Clear();
                    }
                }

            }


            return evReturns;
        }

        /// <summary>
        /// A status snapshot expands into one event per connector that changed, which can be none;
        /// any other event is added as it is.
        /// </summary>
        private void AddEventToList(List<InternalEvent> eventsList, InternalEvent internalEvent)
        {
            if (internalEvent is ConnectorStatusChangedInternalEvent conEv)
            {
                var states = conEv.States;
                var connectorEvents = GetEventsFromConnectorStatuses(states);
                eventsList.AddRange(connectorEvents);
            }
            else
            {
                eventsList.Add(internalEvent);
            }
        }

        /// <summary>
        /// Calling this also replaces the baseline, so calling it outside WaitForEvents changes
        /// what later snapshots are compared against.
        /// </summary>
        public List<InternalEvent> GetEventsFromConnectorStatuses(ConnectorState[] connectorStates)
        {
            // Skips the JSON serialization cost when debug logging is off.
            if (_log.LoggingLevel >= LoggingLevel.Debug)
            {
                _log.Debug("connectorStatuses: {0}", JsonHelper.Serialize(connectorStates));
            }

            var result = GetEventsForConnectorStatusChanges(LastConnectorStatuses, connectorStates);

            // The array reference itself becomes the new baseline.
            LastConnectorStatuses = connectorStates;
            return result;
        }


        /// <summary>
        /// The listener is stopped first, then the queue is cancelled, then the thread gets up to
        /// 1000 ms to finish; the result of Join is not checked.
        /// </summary>
        public void Stop()
        {
            _log.Debug("Stop called");

            _hardwareEventListener.Stop();
            _eventQueue.Stop();
            _hwEventsThread.Join(1_000);
        }

        private static List<InternalEvent> GetEventsForConnectorStatusChanges(
            IReadOnlyList<ConnectorState> old,
            IReadOnlyList<ConnectorState> recent)
        {
            var res = new List<InternalEvent>();
            // Snapshots are compared index by index, so a snapshot whose length differs from the
            // baseline throws instead of being compared.
            if (old.Count != recent.Count)
            {
                throw new InvalidOperationException($"GetEventsForConnectorStatusChanges old states count: {old.Count}, recent states count: {recent.Count}");
            }

            for (var i = 0; i < old.Count; i++)
            {
                // Logged for every snapshot in which the connector is LockedWithCable, even if its
                // state did not change.
                if (recent[i].State == ConnectorStateEnum.LockedWithCable)
                {
                    _log.Info("It appears that the car fell asleep and charging is not possible. Trying to wake it up.");
                }

                // Each connector is compared only with its own previous entry at the same index.
                var conStateChangeEventTypes = GetDifferences(old[i], recent[i]);

                if (conStateChangeEventTypes.Count > 0)
                {
                    // Carries every change type found for this connector together with its new
                    // state.
                    var conEvent = new ConnectorInternalEvent(conStateChangeEventTypes, recent[i]);

                    res.Add(conEvent);
                }
            }

            return res;
        }

        /// <summary>
        /// Change types are added in a fixed order: plug to charger, plug to vehicle, car ready,
        /// contactor, L1 to L3 feedback, fault active or inactive, the specific fault, then state
        /// change. For example, going from NoError to OverCurrent while the state becomes Faulted
        /// yields FaultActive, OverCurrentError, StateChange.
        /// </summary>
        private static List<ConnectorEventType> GetDifferences(ConnectorState old, ConnectorState recent)
        {
            var result = new List<ConnectorEventType>();

            if (old.PlugConnectedIntoCharger != recent.PlugConnectedIntoCharger)
            {
                result.Add(recent.PlugConnectedIntoCharger ? ConnectorEventType.PlugConnectedIntoCharger : ConnectorEventType.PlugDisconnectedFromCharger);
            }

            if (old.PlugConnectedIntoVehicle != recent.PlugConnectedIntoVehicle)
            {
                result.Add(recent.PlugConnectedIntoVehicle ? ConnectorEventType.PlugConnectedIntoVehicle : ConnectorEventType.PlugDisconnectedFromVehicle);
            }

            if (old.CarReady != recent.CarReady)
            {
                result.Add(recent.CarReady ? ConnectorEventType.CarReadyReceived : ConnectorEventType.CarNotReadyReceived);
            }

            if (old.ContactorOn != recent.ContactorOn)
            {
                result.Add(recent.ContactorOn ? ConnectorEventType.ContactorClosed : ConnectorEventType.ContactorOpened);
            }

            if (old.FeedbackL1 != recent.FeedbackL1)
            {
                result.Add(recent.FeedbackL1 ? ConnectorEventType.L1Feedback : ConnectorEventType.L1FeedbackOff);
            }

            if (old.FeedbackL2 != recent.FeedbackL2)
            {
                result.Add(recent.FeedbackL2 ? ConnectorEventType.L2Feedback : ConnectorEventType.L2FeedbackOff);
            }

            if (old.FeedbackL3 != recent.FeedbackL3)
            {
                result.Add(recent.FeedbackL3 ? ConnectorEventType.L3Feedback : ConnectorEventType.L3FeedbackOff);
            }

            if (old.FaultCode != recent.FaultCode)
            {
                result.Add(recent.FaultCode != ConnectorFault.NoError ? ConnectorEventType.FaultActive : ConnectorEventType.FaultInactive);
            }

            // Moving from one nonzero fault to another yields FaultActive again, plus the event
            // for the new code.
            if (recent.FaultCode != ConnectorFault.NoError && recent.FaultCode != old.FaultCode)
            {
                //fault special cases
                var errEventType = GetEventForFaultCode(recent.FaultCode);
                if (errEventType != ConnectorEventType.NoEvent)
                {
                    result.Add(errEventType);
                }
            }

            if (old.State != recent.State)
            {
                result.Add(ConnectorEventType.StateChange);
            }

            return result;
        }

        /// <summary>
        /// Codes with no case here map to NoEvent, which the caller leaves out.
        /// </summary>
        private static ConnectorEventType GetEventForFaultCode(ConnectorFault fault)
        {
            switch (fault)
            {
                case ConnectorFault.NoError:
                    return ConnectorEventType.NoEvent;
                case ConnectorFault.EmergencyButton:
                    return ConnectorEventType.EmergencyButtonPressed;
                case ConnectorFault.NotAuthorized:
                    return ConnectorEventType.NotAuthorizedError;
                case ConnectorFault.CarNotReady:
                    return ConnectorEventType.CarNotReadyError;
                case ConnectorFault.MeterInterfaceTimeout:
                    return ConnectorEventType.MeterInterfaceTimeoutError;
                case ConnectorFault.SystemError:
                    return ConnectorEventType.SystemError;
                case ConnectorFault.ConfigurationError:
                    return ConnectorEventType.ConfigurationInconsistentError;
                case ConnectorFault.ChargingTimeout:
                    return ConnectorEventType.ChargingTimeout;
                case ConnectorFault.MaxSessionTimeReached:
                    return ConnectorEventType.MaxSessionTimeReachedError;
                case ConnectorFault.ConnectorLocked:
                    return ConnectorEventType.ConnectorLockedError;
                case ConnectorFault.VehicleCircuitProblem:
                    return ConnectorEventType.VehicleCircuitProblemError;
                case ConnectorFault.PowerSurvey:
                    return ConnectorEventType.PowerSurveyError;
                case ConnectorFault.EVSEOverTemperature:
                    return ConnectorEventType.EVSEOverTemperature;
                case ConnectorFault.LockError:
                    return ConnectorEventType.LockErrorProblem;
                case ConnectorFault.OverCurrent:
                    return ConnectorEventType.OverCurrentError;
                default:
                    return ConnectorEventType.NoEvent;
            }
        }


        public void Dispose()
        {
            // Only the queue is disposed here; the listener and the thread are handled by Stop.
            _eventQueue.Dispose();//we have to clean up thread if it's released while not stopped
        }
    }
}
