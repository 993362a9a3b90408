/*
 * Pushes finished charging sessions that have not yet been reported to the primary and secondary
 * power-management masters, then records which masters now hold them. Start subscribes to the
 * communicator's master-switch events and starts a 30-second timer, and Stop reverses both. Every
 * trigger runs SendUnsent. It reads sessions from the session repository, builds one
 * ChargingSessionListRequest per enabled master and sends it with CallSync, then writes
 * per-session sync flags back.
 */
using Zenvibex.Charging.ChargePoint.Common.PowerManagement;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using System;
using System.Linq;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal class SessionSyncService : ISessionSyncService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Serves as both the first delay and the period of the timer, so the first periodic sync
        /// runs 30 seconds after Start.
        /// </summary>
        private static readonly TimeSpan SendInterval = TimeSpan.FromSeconds(30);

        private readonly IPMCommunicator _pmCommunicator;
        private readonly IChargingAuthorizationRepository _chargingAuthorizationRepository;
        private readonly IChargingSessionRepository _chargingSessionRepository;
        private readonly Timer _timer;

        public SessionSyncService(IPMCommunicator pmCommunicator, IChargingAuthorizationRepository chargingAuthorizationRepository, IChargingSessionRepository chargingSessionRepository)
        {
            _pmCommunicator = pmCommunicator;
            _chargingAuthorizationRepository = chargingAuthorizationRepository;
            _chargingSessionRepository = chargingSessionRepository;
            // Created with only a callback, so it stays idle until Start calls Change.
            _timer = new Timer(OnTimeout);
        }

        public void Start()
        {
            try
            {
                // Handlers are attached before the timer starts, and Stop detaches them only after
                // stopping it.
                _pmCommunicator.SwitchedToPrimaryMaster += OnSwitchToPrimary;
                _pmCommunicator.SwitchedToSecondaryMaster += OnSwitchToSecondary;
                _timer.Change(SendInterval, SendInterval);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        public void Stop()
        {
            try
            {
                // Passing -1 for both due time and period disables the timer; a callback that is
                // already running still completes.
                _timer.Change(-1, -1);
                _pmCommunicator.SwitchedToSecondaryMaster -= OnSwitchToSecondary;
                _pmCommunicator.SwitchedToPrimaryMaster -= OnSwitchToPrimary;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void OnTimeout(object state)
        {
            try
            {
                // Periodic runs ask for sessions on behalf of both masters; the catch keeps an
                // exception from escaping the thread-pool callback.
                SendUnsent(true, true);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void OnSwitchToPrimary(object sender, EventArgs e)
        {
            // Only the primary filter is set for the query, but the secondary block below still
            // runs on the sessions read if that master is enabled.
            SendUnsent(true, false);
        }

        private void OnSwitchToSecondary(object sender, EventArgs e)
        {
            SendUnsent(false, true);
        }

        private void SendUnsent(bool primaryMaster, bool secondaryMaster)
        {
            // The last two arguments are false.Some() for each requested master and Option.None()
            // otherwise. Of the returned sessions, only those with an end time are kept, so
            // sessions still in progress are never sent.
            var unsentSessions = _chargingSessionRepository
                .ListChargingSessions(
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    primaryMaster ? false.Some() : Option.None(),
                    secondaryMaster ? false.Some() : Option.None())
                .Where(s => s.ChargingEndedTime != null)
                .ToArray();

            // Each flag becomes true only when that master is enabled and its block finishes
            // without an exception.
            bool sentToPrimary = false;
            bool sentToSecondary = false;

            try
            {
                if (_pmCommunicator.IsPrimaryMasterEnabled)
                {
                    var clusterSessions = unsentSessions
                        .Where(s => s.SentToPrimaryMaster == false)
                        .Select(s => new ClusterChargingSession
                        {
                            IdTag = s.ChargingAuthorizationId == null ? null :
                            _chargingAuthorizationRepository.ListChargingAuthorizations(id: s.ChargingAuthorizationId.Value)
                                .FirstOrDefault()?.IdentificationCode,
                            ConsumedEnergy = s.ActiveEnergyConsumed ?? 0,
                            EndTime = s.ChargingEndedTime ?? DateTime.MinValue,
                            PlannedDepartureTime = s.SelectedDepartureTime ?? s.ProposedDepartureTime,
                            StartTime = s.ChargingStartedTime
                        })
                        .ToArray();

                    // With nothing to send no call is made, yet the master still counts as synced
                    // below.
                    if (clusterSessions.Length > 0)
                    {
                        _pmCommunicator.CallSync<ChargingSessionListResponse>(
                            new ChargingSessionListRequest
                            {
                                Sessions = clusterSessions
                            },
                            forPrimary: true,
                            forSecondary: false);
                    }

                    // Not reached if CallSync throws, so a failed send does not mark the sessions
                    // as sent to the primary.
                    sentToPrimary = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error syncing charging sessions to primary master");
            }

            try
            {
                if (_pmCommunicator.IsSecondaryMasterEnabled)
                {
                    var clusterSessions = unsentSessions
                        .Where(s => s.SentToSecondaryMaster == false)
                        .Select(s => new ClusterChargingSession
                        {
                            ConsumedEnergy = s.ActiveEnergyConsumed ?? 0,
                            EndTime = s.ChargingEndedTime ?? DateTime.MinValue,
                            PlannedDepartureTime = s.SelectedDepartureTime ?? s.ProposedDepartureTime,
                            StartTime = s.ChargingStartedTime
                        })
                        .ToArray();

                    if (clusterSessions.Length > 0)
                    {
                        _pmCommunicator.CallSync<ChargingSessionListResponse>(
                            new ChargingSessionListRequest
                            {
                                Sessions = clusterSessions
                            },
                            forPrimary: false,
                            forSecondary: true);
                    }

                    sentToSecondary = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error syncing charging sessions to secondary master");
            }

            // Every session read at the start is updated, even one filtered out above because that
            // controller already had it. The flags passed combine this run's results with each
            // session's previous state.
            if (sentToPrimary || sentToSecondary)
            {
                // Example: a session stored as sent to primary but not to secondary, in a run
                // where primary is disabled and secondary succeeds, is written as true, true. If
                // neither master succeeds, nothing is written.
                foreach (var session in unsentSessions)
                {
                    _chargingSessionRepository.UpdateChargingSessionMasterSync(
                        session.ChargingSessionId,
                        sentToPrimary || session.SentToPrimaryMaster == true,
                        sentToSecondary || session.SentToSecondaryMaster == true);
                }
            }
        }
    }
}
