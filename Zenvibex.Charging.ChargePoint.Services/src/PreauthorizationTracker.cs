/*
 * Tracks open card preauthorizations (holds) that are waiting for charging to start, each with a
 * one-shot timer. The most recently added hold is marked as the current session. When a timer
 * fires, its session is removed and StartChargingTimedOut is raised with it on the timer's thread.
 * Remove and Stop instead halt and dispose timers, so those sessions no longer time out. A single
 * lock guards the session list and the current marker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class PreauthorizationTracker
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Several holds can be open at once; lookups match on TransactionReference and take the
        /// first match.
        /// </summary>
        private List<PreauthorizationSession> _preauthSessions = new();
        private readonly object _lockSessionsList = new();
        private string _currentSessionTransactionReference;

        public enum PreauthSessionState
        {
            Idle,
            WaitingForStartCharging,
            WaitingForChargingStartedOnSatelliteCharger,
        }

        public class PreauthorizationSession
        {
            public PreauthSessionState State;
            public string TransactionReference;
            public string ChargerCode;
            public string ConnectorCode;
            public Timer Timer;
        }

        /// <summary>
        /// The setter logs only real changes, so clearing an already empty marker stays quiet.
        /// </summary>
        public string CurrentSessionTransactionReference
        {
            get => _currentSessionTransactionReference;
            private set
            {
                if (value != _currentSessionTransactionReference)
                {
                    _currentSessionTransactionReference = value;
                    _log.Info("CurrentSession: " + _currentSessionTransactionReference);
                }
            }
        }

        public event EventHandler<PreauthorizationSession> StartChargingTimedOut;

        /// <summary>
        /// Clears the marker without removing the session, so its timer still runs.
        /// </summary>
        public void ForgetCurrentSession()
        {
            _log.Debug("Forgetting current session");
            CurrentSessionTransactionReference = null;
        }

        public void Add(string transactionReference, string chargerCode, string connectorCode, TimeSpan startChargingTimeout)
        {
            _log.Debug($"Adding transactionReference: {transactionReference}, chargerCode: {chargerCode}, connectorCode: {connectorCode}, startChargingTimeout: {startChargingTimeout}");

            var session = new PreauthorizationSession()
            {
                TransactionReference = transactionReference,
                ChargerCode = chargerCode,
                ConnectorCode = connectorCode,
                State = PreauthSessionState.Idle
            };
            // A period of InfiniteTimeSpan makes the timer fire only once, after
            // startChargingTimeout. The callback removes the session before raising the event, so
            // handlers get a session that is no longer tracked.
            session.Timer = new Timer((_) =>
            {
                Remove(transactionReference);
                StartChargingTimedOut?.Invoke(this, session);
            }, null, startChargingTimeout, Timeout.InfiniteTimeSpan);

            lock (_lockSessionsList)
            {
                _preauthSessions.Add(session);
                // The newest hold always takes over the current marker from any earlier one.
                CurrentSessionTransactionReference = transactionReference;
            }
        }

        public PreauthorizationSession GetSession(string transactionReference)
        {
            lock (_lockSessionsList)
            {
                return _preauthSessions.Find(s => s.TransactionReference == transactionReference);
            }
        }

        public bool IsCurrentSession(string transactionReference)
        {
            lock (_lockSessionsList)
            {
                bool isCurrentSession = transactionReference == CurrentSessionTransactionReference;
                if (!isCurrentSession)
                {
                    _log.Warn("NOT current preauth session: " + transactionReference + " (current is: " + CurrentSessionTransactionReference + ")");
                }
                return isCurrentSession;
            }            
        }

        /// <summary>
        /// Returns whether the reference was the current session, not whether it was found. An
        /// unknown reference gives false, and so does a tracked session that is not current,
        /// although that session is still removed.
        /// </summary>
        public bool Remove(string transactionReference)
        {
            lock (_lockSessionsList)
            {
                bool isCurrentSession = (CurrentSessionTransactionReference == transactionReference);
                if (isCurrentSession)
                {
                    CurrentSessionTransactionReference = null;
                }
                var session = _preauthSessions.Find(s => s.TransactionReference == transactionReference);
                if (session != null)
                {
                    // The timer is halted and disposed so the timeout is not raised for a session
                    // that ended normally.
                    session.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    session.Timer.Dispose();
                    _preauthSessions.Remove(session);
                }
                return isCurrentSession;
            }
        }

        /// <summary>
        /// Stops every pending start-charging timer and empties the list, so the holds tracked so
        /// far raise no further timeouts.
        /// </summary>
        public void Stop()
        {
            lock (_lockSessionsList)
            {
                foreach (var session in _preauthSessions)
                {
                    session.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    session.Timer.Dispose();
                }

                _preauthSessions.Clear();
            }
        }
    }
}
