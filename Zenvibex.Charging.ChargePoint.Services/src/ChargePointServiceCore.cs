/*
 * Turns requests from the central system into actions on the charge point and answers each one
 * with a status. Most operations wrap their parameters in a task object and put it on the internal
 * event queue. The calling thread then blocks in WaitForTaskToComplete for a fixed time and maps
 * the task's result, or the timeout, to the reply. Other operations go straight to the user
 * identification repository, the charging-profile manager, the task scheduler, the configuration
 * store or the thread pool. Many operations record diagnostic events before and after the action.
 * Task objects are disposed right after their wait, so results are read inside the using block.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Payment;
using Zenvibex.Charging.ChargePoint.Services.ChargingProfiles;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using AuthorizationStatus = Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE.AuthorizationStatus;
using DataTransferStatus = Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE.DataTransferStatus;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// Stateless apart from its injected dependencies, so each request is handled on the caller's
    /// thread and only shares state through the queues, repositories and settings providers it
    /// calls.
    /// </summary>
    public class ChargePointServiceCore : IChargePointServiceCore
    {
        #region FIELDS

        /// <summary>
        /// Timeout in milliseconds used for every task wait in this class except UnlockConnector,
        /// which waits 7000 ms. When it elapses, callers report a rejected or failed status, even
        /// though the task may still be running on the event thread.
        /// </summary>
        private const int WaitForEventThreadMs = 5000;

        /// <summary>
        /// One logger shared by all instances, used for rejected requests and caught exceptions.
        /// </summary>
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IUserIdentificationRepository _userIdentificationRepository;
        private readonly IReservationManager _reservationManager;        
        private readonly ITaskSchedulerService _taskSchedulerService;
        private readonly IDiagnosticsUploadService _diagnosticsUploadService;
        private readonly IThreadCreator _threadCreator;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly IChargePointConfigurationAccess _configurationAccess;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        #endregion FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// Only stores the dependencies and does no null checks, so a missing dependency shows up
        /// later as a NullReferenceException in the method that uses it.
        /// </summary>
        public ChargePointServiceCore(
            IUserIdentificationRepository userIdentificationRepository,
            IReservationManager reservationManager,
            ITaskSchedulerService taskSchedulerService,
            IDiagnosticsUploadService diagnosticsUploadService,
            IThreadCreator threadCreator,
            IInternalEventQueueAccess internalEventQueue,
            IChargePointConfigurationAccess configurationAccess,
            IDiagnosticEventQueue diagnosticEventQueue
            )
        {
            _userIdentificationRepository = userIdentificationRepository;
            _reservationManager = reservationManager;
            _taskSchedulerService = taskSchedulerService;
            _diagnosticsUploadService = diagnosticsUploadService;
            _threadCreator = threadCreator;
            _internalEventQueue = internalEventQueue;
            _configurationAccess = configurationAccess;
            _diagnosticEventQueue = diagnosticEventQueue;
        }

        #endregion CONSTRUCTORS

        #region PUBLIC METHODS

        public CancelReservationStatus CancelReservation(CancelReservationParams cancelReservationParams)
        {
            // Cancel is called first and marks the reservation Cancelled in the manager. A null
            // return (nothing cancelled) is answered with Rejected before any task is queued.
            ChargingReservation reservation = _reservationManager.Cancel(
                cancelReservationParams.BackendReservationId,
                ChargingReservationStatus.Cancelled);

            if (reservation == null)
            {
                return CancelReservationStatus.Rejected;
            }
            else
            {
                // The task targets the connector taken from the returned reservation, not from the
                // request, which carries only the backend reservation id.
                var cancelReservationTask = new CancelReservationTask(
                    reservation.ConnectorId,
                    cancelReservationParams.BackendReservationId,
                    false);
                using (cancelReservationTask)
                {
                    _internalEventQueue.Enqueue(cancelReservationTask);
                    // Accepted only when the event thread finishes within 5000 ms and reports
                    // true. A timeout falls through to the final Rejected, even though Cancel has
                    // already run in the manager.
                    if (cancelReservationTask.WaitForTaskToComplete(WaitForEventThreadMs))
                    {
                        return cancelReservationTask.Result ? CancelReservationStatus.Accepted : CancelReservationStatus.Rejected;
                    }
                }
            }

            return CancelReservationStatus.Rejected;            
        }

        public AvailabilityStatus ChangeAvailability(ChangeAvailabilityParams changeAvailabilityParams)
        {
            // Connector ids configured across all EVSEs. Connector 0 is not in this list and
            // stands for the whole charge point.
            IList<int> evseConnectorIdsList = ChargePointSettingsProvider.Settings.Evses.GetConnectorsIds();
            int connectorId = changeAvailabilityParams.ConnectorId;
            AvailabilityType type = changeAvailabilityParams.Type;
            
            // An unknown non-zero connector is refused before any task is created or queued.
            if (connectorId != 0 && !evseConnectorIdsList.Contains(connectorId))
            {
                _log.Error("Invalid connectorId: {0}", connectorId);
                return AvailabilityStatus.Rejected;
            }

            // The request's own task is always included, so for connector 0 the charge point as a
            // whole also gets a task.
            List<ChangeAvailabilityTask> list = new List<ChangeAvailabilityTask> { new ChangeAvailabilityTask(changeAvailabilityParams) };

            if (connectorId == 0)
            {                
                // For connector 0, one extra task per configured connector is added with the same
                // availability type. For example, connectors {1, 2} give three tasks: 0, 1 and 2.
                list.AddRange(evseConnectorIdsList.Select(cid => new ChangeAvailabilityTask(new ChangeAvailabilityParams(cid, type))));
            }
            else
            {
                if (!evseConnectorIdsList.Contains(connectorId))
                {
                    _log.Error("Invalid connectorId: {0}", connectorId);
                    return AvailabilityStatus.Rejected;
                }
            }

            // The combined result starts at Accepted and can only move to Scheduled or Rejected.
            // Rejected wins over Scheduled, which wins over Accepted. For example, results
            // Accepted, Scheduled, Accepted give Scheduled, and Scheduled, Rejected give Rejected.
            AvailabilityStatus resultAvailabilityStatus = AvailabilityStatus.Accepted;            

            try
            {
                // schedule all
                foreach (ChangeAvailabilityTask task in list)
                {
                    // All tasks are queued before any wait, so the event thread can work on them
                    // while this thread waits on the first one.
                    _internalEventQueue.Enqueue(task);
                }

                // then wait all
                foreach (ChangeAvailabilityTask task in list)
                {
                    // if one is not completed in time 
                    if (!task.WaitForTaskToComplete(WaitForEventThreadMs))
                    {
                        // A single timeout ends the whole request with Rejected, and results of
                        // later tasks are not read. The finally block still disposes every task.
                        return AvailabilityStatus.Rejected;
                    }

                    // Result is read only after a successful wait. A task that timed out never
                    // reaches this line.
                    AvailabilityStatus currentAvailabilityStatus = task.Result.AvailabilityStatus;

                    // do not overrule Rejected result
                    if (resultAvailabilityStatus == AvailabilityStatus.Rejected)
                    {
                        continue;
                    }

                    if (currentAvailabilityStatus == AvailabilityStatus.Rejected)
                    {
                        resultAvailabilityStatus = AvailabilityStatus.Rejected;
                        continue;
                    }

                    // overrule Accepted with Scheduled
                    if (resultAvailabilityStatus == AvailabilityStatus.Scheduled)
                    {
                        continue;
                    }

                    if (currentAvailabilityStatus == AvailabilityStatus.Scheduled)
                    {
                        resultAvailabilityStatus = AvailabilityStatus.Scheduled;
                        continue;
                    }

                    // Reached only when both the running result and this task's result are
                    // Accepted, so the value stays Accepted.
                    resultAvailabilityStatus = AvailabilityStatus.Accepted;
                }
            }
            finally
            {
                // Runs on every exit path, including the early Rejected return and exceptions, so
                // no task in the list is left undisposed.
                foreach (ChangeAvailabilityTask task in list)
                {
                    task.Dispose();
                }
            }

            return resultAvailabilityStatus;
        }

        public ConfigurationStatus ChangeConfiguration(string key, string value)
        {
            ConfigurationStatus changeConfigurationResult;

            _diagnosticEventQueue.EnqueueOtherEvent(
                EventTypeEnum.ConfigurationSetRequest,
                "Key: " + key + ", Value: " + Obfuscate(key, value));

            // Validation and persistence are left to the configuration access, whose status is
            // passed back to the caller unchanged.
            changeConfigurationResult = _configurationAccess.SetConfiguration(key, value);

            // Both Accepted and RebootRequired are recorded as ConfigurationSetAccepted. Any other
            // status is recorded as ConfigurationSetRejected with the actual status in the text.
            _diagnosticEventQueue.EnqueueOtherEvent(changeConfigurationResult == ConfigurationStatus.Accepted || changeConfigurationResult == ConfigurationStatus.RebootRequired ? EventTypeEnum.ConfigurationSetAccepted : EventTypeEnum.ConfigurationSetRejected,
                string.Format("Key: {0} Result: {1}", key, changeConfigurationResult));

            return changeConfigurationResult;
        }

        /// <summary>
        /// Only for the key AuthorizationKey is the value replaced by a fixed row of asterisks, so
        /// that value never appears in diagnostic events. The match is exact and case-sensitive,
        /// and any other key's value is returned unchanged.
        /// </summary>
        private static string Obfuscate(string key, string value)
        {
            if (key == "AuthorizationKey")
            {
                return "********************";
            }

            return value;
        }

        public ClearCacheStatus ClearCache()
        {
            // The request event is queued before the repository call, and exactly one of
            // ClearCacheAccepted or ClearCacheRejected follows it.
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.ClearCache, "");

            try
            {
                _userIdentificationRepository.ClearUserIdentificationCache();                

                _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.ClearCacheAccepted, "");
                return ClearCacheStatus.Accepted;
            }
            catch (Exception ex)
            {
                // Any exception from the repository becomes Rejected with the reason
                // InternalError, so callers never see an exception from this method.
                _log.Error(ex, "Failed to clear cache");
                _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.ClearCacheRejected, "Reason: InternalError");
                return ClearCacheStatus.Rejected;
            }
        }

        public ClearChargingProfileStatus ClearChargingProfile(ClearChargingProfileParams clearChargingProfileParams)
        {
            ClearChargingProfileStatus status;

            try
            {
                // ConnectorId arrives as a string. If it is null or not an integer, null is passed
                // as the connector instead of rejecting the request.
                var connectorIdParsingSucceeded = Int32.TryParse(clearChargingProfileParams.ConnectorId, out var connectorId);

                status = ChargingProfilesManagerProvider.GetManager().ClearChargingProfile(connectorIdParsingSucceeded ? connectorId : (int?)null,
                                                                                           clearChargingProfileParams.Id,
                                                                                           clearChargingProfileParams.ChargingProfilePurpose,
                                                                                           clearChargingProfileParams.StackLevel);
            }
            catch (Exception ex)
            {
                // The full parameters are serialized into the log. Any exception, from parsing or
                // from the manager, is answered with Unknown rather than Rejected.
                _log.Error(ex, "clearChargingProfileParams: {0}", JsonHelper.Serialize(clearChargingProfileParams));
                return ClearChargingProfileStatus.Unknown;
            }

            return status;
        }

        public DataTransferResult DataTransfer(DataTransferParams dataTransferParams)
        {
            // Messages are dispatched first on VendorId and then on MessageId. Unknown vendors get
            // UnknownVendorId and unknown message ids get UnknownMessageId.
            if (dataTransferParams.VendorId == "Zenvibex")
            {
                try
                {
                    switch (dataTransferParams.MessageId)
                    {
                        case "SetChargingMode":
                            // Deserialization errors and false results both end in Rejected:
                            // exceptions are caught below, and a false result breaks out to the
                            // final Rejected return.
                            if (SetChargingMode(JsonHelper.Deserialize<SetChargingMode>(dataTransferParams.Data)))
                            {
                                return new DataTransferResult { Status = DataTransferStatus.Accepted };
                            }
                            break;
                        case "SetChargingRateKmPerKWh":
                            if (SetChargingRate(JsonHelper.Deserialize<SetChargingRateKmPerKWh>(dataTransferParams.Data)))
                            {
                                return new DataTransferResult { Status = DataTransferStatus.Accepted };
                            }
                            break;
                        case "CreditCardChargingStartedOnSatelliteCharger":
                            // The payload is deserialized on this thread, so a bad payload is
                            // rejected here. The payment service call then runs on the thread pool
                            // and the reply is Accepted without waiting for its outcome.
                            var chargingStartedData = JsonHelper.Deserialize<CreditCardChargingStartedOnSatelliteCharger>(dataTransferParams.Data);
                            _threadCreator.QueueOnThreadPool($"ChargingStartedOnSatelliteCharger", () => { PaymentServiceProvider.GetService().ChargingStartedOnSatelliteCharger(chargingStartedData); });
                            return new DataTransferResult { Status = DataTransferStatus.Accepted };
                        case "CreditCardTransactionBillingData":
                            // Same pattern as the satellite-charger case: parse now, hand off to
                            // the payment service on the thread pool, and answer Accepted
                            // immediately.
                            var billingData = JsonHelper.Deserialize<CreditCardTransactionBillingData>(dataTransferParams.Data);
                            _threadCreator.QueueOnThreadPool($"BillingDataReceived", () => { PaymentServiceProvider.GetService().BillingDataReceived(billingData); });
                            return new DataTransferResult { Status = DataTransferStatus.Accepted };
                        case "TxLimit":
                            {
                                SetTxLimits setTxLimits = JsonHelper.Deserialize<SetTxLimits>(dataTransferParams.Data);
                                bool result = false;
                                // Up to three attempts, each one preceded by a one-second pause. A
                                // false result retries, true stops. For example, false then true
                                // gives Accepted after about two seconds plus processing time.
                                for (int remainingAttempts = 3; remainingAttempts > 0; remainingAttempts--)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    using (SetTxLimitsTask setTxLimitsTask = new SetTxLimitsTask(setTxLimits.TransactionId, setTxLimits.EnergyLimit, setTxLimits.DurationLimit))
                                    {
                                        _internalEventQueue.Enqueue(setTxLimitsTask);
                                        // A timed-out attempt stops the retries with result still
                                        // false, so one 5000 ms timeout means Rejected. The worst
                                        // case blocks the caller for about 3 × (1 s + 5 s) = 18 s.
                                        if (setTxLimitsTask.WaitForTaskToComplete(WaitForEventThreadMs))
                                        {
                                            result = setTxLimitsTask.Result;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    if (result)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Goes on to the next attempt, which waits one second and
                                        // queues a new task. Each attempt creates and disposes its
                                        // own task.
                                        continue;
                                    }
                                }
                                return new DataTransferResult { Status = result ? DataTransferStatus.Accepted : DataTransferStatus.Rejected };
                            }                            
                        case "SetRequiredEnergy":
                            {
                                SetRequiredEnergy setRequiredEnergy = JsonHelper.Deserialize<SetRequiredEnergy>(dataTransferParams.Data);
                                bool result = false;
                                // Same retry rule as TxLimit: three attempts with a one-second
                                // pause before each, stop on true or on a timeout, and answer
                                // Rejected unless an attempt returned true.
                                for (int remainingAttempts = 3; remainingAttempts > 0; remainingAttempts--)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    // The connector id is taken from the payload, unlike TxLimit,
                                    // which sends only the transaction id and limits.
                                    using (SetRequiredEnergyTask setRequiredEnergyTask = new SetRequiredEnergyTask(setRequiredEnergy.ConnectorId, setRequiredEnergy.TransactionId, setRequiredEnergy.RequiredEnergy))
                                    {
                                        _internalEventQueue.Enqueue(setRequiredEnergyTask);
                                        if (setRequiredEnergyTask.WaitForTaskToComplete(WaitForEventThreadMs))
                                        {
                                            result = setRequiredEnergyTask.Result;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    if (result)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                return new DataTransferResult { Status = result ? DataTransferStatus.Accepted : DataTransferStatus.Rejected };
                            }
                        default:
                            return new DataTransferResult { Status = DataTransferStatus.UnknownMessageId };
                    } // switch (dataTransferParams.MessageId)
                }
                catch (Exception ex)
                {
                    // Catches exceptions from deserialization, settings lookups and the queued
                    // tasks for every Zenvibex message, then falls through to Rejected.
                    _log.Error(ex, "Error processing {0} DataTransfer message", dataTransferParams.MessageId);
                }

                return new DataTransferResult { Status = DataTransferStatus.Rejected };
            } // if (dataTransferParams.VendorId == "Zenvibex")
            else if (dataTransferParams.VendorId == "IXSATEC")
            {
                if (dataTransferParams.MessageId == "TxEnergyLimit")
                {
                    // Parsing is done by IxsatecEnergyLimit.Parse into an Option, so a malformed
                    // payload gives no value instead of throwing. That case is logged and
                    // rejected.
                    Option<Comm.Vendor.IxsatecEnergyLimit> parsedData = Comm.Vendor.IxsatecEnergyLimit.Parse(dataTransferParams.Data);
                    if (!parsedData.HasValue)
                    {
                        _log.Warn("Cannot parse data transfer message: {0}", JsonHelper.Serialize(dataTransferParams));
                        return new DataTransferResult { Status = DataTransferStatus.Rejected };
                    }

                    bool result = false;
                    // Same three-attempt retry as the Zenvibex cases. There is no try/catch around
                    // this vendor branch, so an exception here propagates to the caller.
                    for (int remainingAttempts = 3; remainingAttempts > 0; remainingAttempts--)
                    {
                        System.Threading.Thread.Sleep(1000);

                        using (SetEnergyLimitTask setEnergyLimitTask = new SetEnergyLimitTask(parsedData.Value.BackendTransactionId, parsedData.Value.ConnectorId, parsedData.Value.EnergyLimitWh))
                        {
                            _internalEventQueue.Enqueue(setEnergyLimitTask);
                            if (setEnergyLimitTask.WaitForTaskToComplete(WaitForEventThreadMs))
                            {
                                result = setEnergyLimitTask.Result;
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (result)
                        {
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    return new DataTransferResult { Status = result ? DataTransferStatus.Accepted : DataTransferStatus.Rejected };
                }

                // Any other message id from this vendor is answered with UnknownMessageId.
                return new DataTransferResult { Status = DataTransferStatus.UnknownMessageId };
            } // if (dataTransferParams.VendorId == "IXSATEC")

            return new DataTransferResult { Status = DataTransferStatus.UnknownVendorId };
        }

        public GetConfigurationResult GetConfiguration(string[] keys)
        {
            // Passes the keys straight to the configuration access, which builds the result,
            // including any unknown keys.
            return _configurationAccess.GetConfiguration(keys);
        }

        public string GetDiagnostics(GetDiagnosticsParams getDiagnosticsParams)
        {
            // Only one upload may run at a time, unless the current status looks stuck.
            DiagnosticsStatus uploadStatus = _diagnosticsUploadService.Status;

            if (uploadStatus == DiagnosticsStatus.Uploading)
            {
                TimeSpan statusDuration = _diagnosticsUploadService.StatusDuration;
                // An Uploading status older than three hours is treated as left over from an
                // earlier upload. It is logged as an error and a new upload is allowed. Three
                // hours or less gives the fixed string Rejected-CurrentlyUploading in place of a
                // file name.
                if (statusDuration.TotalHours > 3.0)
                {
                    _log.Error("GetDiagnostics: uploadStatus has been {0} for {1} (hh:mm:ss). This could be due to problem with previous upload. Will allow another upload to start.", uploadStatus, statusDuration);
                }
                else
                {
                    _log.Warn("GetDiagnostics rejected - status has been {0} for {1} (hh:mm:ss).", uploadStatus, statusDuration);
                    return "Rejected-CurrentlyUploading";
                }
            }

            // An unset (default) StartTime becomes midnight UTC of today, and an unset StopTime
            // becomes now. For example, an empty request at 14:30 UTC covers 00:00 to 14:30 of the
            // same day.
            var actualStartTime = getDiagnosticsParams.StartTime == default(DateTime) ? DateTime.UtcNow.Date : getDiagnosticsParams.StartTime;
            var actualStopTime = getDiagnosticsParams.StopTime == default(DateTime) ? DateTime.UtcNow : getDiagnosticsParams.StopTime;
            // The file name joins a fixed prefix, Const.OneVersionToRuleThemAll and both times
            // formatted with Const.ShortIsoTimeDate. It is built before the upload starts so it
            // can be returned at once.
            string fileName = string.Format("INCH-Operations-" + Const.OneVersionToRuleThemAll + "_{0}-{1}.zip",
                actualStartTime.ToString(Const.ShortIsoTimeDate),
                actualStopTime.ToString(Const.ShortIsoTimeDate));
            // The resolved times are written back into the parameter object, so both the
            // diagnostic event and the queued upload use the filled-in values.
            getDiagnosticsParams.StartTime = actualStartTime;
            getDiagnosticsParams.StopTime = actualStopTime;
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.GetDiagnosticsRequest,
                                                string.Format("Location: {0}, Start: {1}, Stop: {2}",
                                                                getDiagnosticsParams.Location,
                                                                getDiagnosticsParams.StartTime,
                                                                getDiagnosticsParams.StopTime));

            // The upload runs on the thread pool. The method returns the file name before the
            // upload has started or finished, and failures there do not affect the reply.
            _threadCreator.QueueOnThreadPool("UploadDiagnostics", () => {
                _diagnosticsUploadService.Upload(
                getDiagnosticsParams.StartTime,
                getDiagnosticsParams.StopTime,
                getDiagnosticsParams.Location,
                fileName);
            });
                        
            return fileName;
        }        

        public int GetLocalListVersion()
        {
            // -1 means the local authorization list is disabled.
            if (!ChargePointSettingsProvider.Settings.Authorization.OcppLocalAuthListEnabled)
                return -1;

            // Uses a repository created by UserIdentificationRepositoryFactory rather than the
            // injected one.
            var userIdentificationRepository = UserIdentificationRepositoryFactory.Create();
            // Highest WhiteListVersion among entries with source OcppAuthList. The cast to int?
            // makes Max return null on an empty set, which gives 0 instead of an exception.
            return userIdentificationRepository.ListUserIdentifications(Option.None,
                                                Option.None,
                                                Option.Some(UserIdentificationSource.OcppAuthList),
                                                Option.None,
                                                Option.None,
                                                Option.None,
                                                Option.None,
                                                true).Max(x => (int?)x.WhiteListVersion) ?? 0;
        }

        public GetCompositeScheduleResult GetCompositeSchedule(GetCompositeScheduleParams getCompositeScheduleParams)
        {
            var chargingProfilesManager = ChargingProfilesManagerProvider.GetManager();
            var now = DateTime.UtcNow;
            // The schedule window starts now and runs for the requested Duration. The same now is
            // returned as ScheduleStart, so the result lines up with the window that was computed.
            var to = now + getCompositeScheduleParams.Duration;
            Option<ChargingSchedule> result = chargingProfilesManager.GetCompositeSchedule(getCompositeScheduleParams.ConnectorId,
                                                                                            now,
                                                                                            to,
                                                                                            getCompositeScheduleParams.ChargingRateUnit);

            // Accepted only when the manager produced a schedule. Otherwise ChargingSchedule is
            // null and Status is Rejected.
            return new GetCompositeScheduleResult
            {
                ConnectorId = getCompositeScheduleParams.ConnectorId,
                ScheduleStart = now,
                Status = result.HasValue ? GetCompositeScheduleStatus.Accepted : GetCompositeScheduleStatus.Rejected,
                ChargingSchedule = result.Or(null)
            };
        }

        public RemoteStartStopStatus RemoteStartTransaction(RemoteStartTransactionParams remoteStartTransactionParams)
        {
            // The request event is recorded first. The finally block below then adds exactly one
            // accepted or rejected event, even when an exception is rethrown.
            _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStartTransactionRequest,
                                        string.Format("TagID: {0}, HasProfile: {1}",
                                                        remoteStartTransactionParams.IdTag,
                                                        remoteStartTransactionParams.ChargingProfile != null),
                                        connectorId: remoteStartTransactionParams.ConnectorId);

            // These two locals are read by the finally block. reason stays N/A on paths that
            // reject without setting it, such as a failed authorization.
            bool transactionWasRemotelyStarted = false;
            string reason = "N/A";

            try
            {
                var chargePointSettings = ChargePointSettingsProvider.Settings;

                // With ChargerWhitelistOnly authorization, remote starts are always refused,
                // before any connector check.
                if (chargePointSettings.Authorization.Type == AuthorizationType.ChargerWhitelistOnly)
                {
                    reason = String.Format("RemoteStartTransaction was requested, but authorization type is ChargerWhitelistOnly.");
                    _log.Warn(reason);
                    return RemoteStartStopStatus.Rejected;
                }

                // Connector 0 skips this check. Any other connector must belong to a configured
                // EVSE.
                if (remoteStartTransactionParams.ConnectorId != 0 && chargePointSettings.Evses.GetEvseByConnectorId(remoteStartTransactionParams.ConnectorId) == null)
                {
                    reason = String.Format("RemoteStartTransaction was requested at connector {0} which doesn't exist.", remoteStartTransactionParams.ConnectorId);
                    _log.Warn(reason);
                    return RemoteStartStopStatus.Rejected;
                }

                // When remote requests must be authorized, the answer comes only from the
                // authorization service, which gets the IdTag as an Rfid identification, and no
                // RemoteStartTransactionTask is queued in that case.
                if (chargePointSettings.Authorization.AuthorizeRemoteTxRequests)
                {
                    transactionWasRemotelyStarted = AuthorizationServiceFactory.GetService().Authorize(new AuthorizationEventData(remoteStartTransactionParams.IdTag,
                                                                                                      UserIdentificationType.Rfid,
                                                                                                      remoteStartTransactionParams.ConnectorId));

                    return transactionWasRemotelyStarted ? RemoteStartStopStatus.Accepted : RemoteStartStopStatus.Rejected;
                }

                using (var remoteStartTransactionTask = new RemoteStartTransactionTask(remoteStartTransactionParams))
                {
                    _internalEventQueue.Enqueue(remoteStartTransactionTask);

                    // The wait's return value is ignored. The task's Status is inspected instead,
                    // so a timeout shows up as Running.
                    remoteStartTransactionTask.WaitForTaskToComplete(WaitForEventThreadMs);

                    switch (remoteStartTransactionTask.Status)
                    {
                        // Still running after 5000 ms counts as rejected, even though the task may
                        // start the transaction later.
                        case TaskInternalEventStatus.Running:
                            reason = "Still running";
                            return RemoteStartStopStatus.Rejected;

                        case TaskInternalEventStatus.Completed:
                            // Only in this case can the accepted event be recorded. The task's own
                            // status and reason for rejection are passed on unchanged.
                            transactionWasRemotelyStarted = remoteStartTransactionTask.Result.RemoteStartStopStatus == RemoteStartStopStatus.Accepted;
                            reason = remoteStartTransactionTask.Result.ReasonForRejection;
                            return remoteStartTransactionTask.Result.RemoteStartStopStatus;

                        case TaskInternalEventStatus.Failed:
                            reason = "Internal error";
                            return RemoteStartStopStatus.Rejected;

                        case TaskInternalEventStatus.Aborted:
                            reason = "Aborted";
                            return RemoteStartStopStatus.Rejected;

                        default:
                            _log.Error("Unsupported TaskInternalEventStatus: " + remoteStartTransactionTask.Status.ToString());
                            reason = "Internal error";
                            return RemoteStartStopStatus.Rejected;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "remoteStartTransactionParams: {0}", JsonHelper.Serialize(remoteStartTransactionParams));
                // The exception is logged with the parameters and rethrown, so the caller sees it.
                // The finally block still records a rejection event.
                throw;
            }
            finally
            {
                // Runs after every return above, so the diagnostic event always matches the status
                // that was returned.
                if (transactionWasRemotelyStarted)
                {                    
                    _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStartTransactionAccepted,
                                                "",
                                                connectorId: remoteStartTransactionParams.ConnectorId);
                }
                else
                {
                    _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStartTransactionRejected,
                                                            reason,
                                                            connectorId: remoteStartTransactionParams.ConnectorId);
                }
            }
        }

        public RemoteStartStopStatus RemoteStopTransaction(RemoteStopTransactionParams remoteStopTransactionParams)
        {
            // The request event uses connector 0 because only the transaction id is known at this
            // point. The task's result supplies the real connector for the outcome event.
            _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStopTransactionRequest,
                                        string.Format("TransactionID: {0}",
                                                        remoteStopTransactionParams.TransactionId),
                                        connectorId: 0);

            bool transactionWasRemotelyStopped = false;
            string reason = "N/A";

            using (var remoteStopTransactionTask = new RemoteStopTransactionTask(remoteStopTransactionParams))
            {
                try
                {
                    _internalEventQueue.Enqueue(remoteStopTransactionTask);

                    // As with remote start, the boolean from the wait is ignored and the switch on
                    // Status decides the reply.
                    remoteStopTransactionTask.WaitForTaskToComplete(WaitForEventThreadMs);

                    switch (remoteStopTransactionTask.Status)
                    {
                        case TaskInternalEventStatus.Running:
                            reason = "Still running";
                            return RemoteStartStopStatus.Rejected;

                        case TaskInternalEventStatus.Completed:
                            // Result is non-null on this path, which is what allows the finally
                            // block to read Result.ConnectorId without a null check when stopped
                            // is true.
                            transactionWasRemotelyStopped = remoteStopTransactionTask.Result.RemoteStartStopStatus == RemoteStartStopStatus.Accepted;
                            reason = remoteStopTransactionTask.Result.ReasonForRejection;
                            return remoteStopTransactionTask.Result.RemoteStartStopStatus;

                        case TaskInternalEventStatus.Failed:
                            reason = "Internal error";
                            return RemoteStartStopStatus.Rejected;

                        case TaskInternalEventStatus.Aborted:
                            reason = "Aborted";
                            return RemoteStartStopStatus.Rejected;

                        default:
                            _log.Error("Unsupported TaskInternalEventStatus: " + remoteStopTransactionTask.Status.ToString());
                            reason = "Internal error";
                            return RemoteStartStopStatus.Rejected;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "remoteStopTransactionParams: {0}", JsonHelper.Serialize(remoteStopTransactionParams));
                    throw;
                }
                finally
                {
                    // The accepted event is only reached after a Completed result, so Result
                    // exists there. The rejected event uses ?. and falls back to connector 0
                    // because Result may be absent after a timeout, failure or abort.
                    if (transactionWasRemotelyStopped)
                    {                        
                        _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStopTransactionAccepted,
                                                    "",
                                                    connectorId: remoteStopTransactionTask.Result.ConnectorId);
                    }
                    else
                    {
                        _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.RemoteStopTransactionRejected,
                                                                reason,
                                                                connectorId: remoteStopTransactionTask.Result?.ConnectorId ?? 0);
                    }
                }
            }
        }

        public ReservationStatus ReserveNow(ReserveNowParams reserveNowParams)
        {
            // ConnectorId arrives as a string. If it cannot be parsed, the request is rejected
            // without queueing anything.
            if (!Int32.TryParse(reserveNowParams.ConnectorId, out var connectorId))
            {
                _log.Error("Cannot parse connectorId `{0}' for reservation `{1}'", reserveNowParams.ConnectorId, reserveNowParams.ReservationId);
                return ReservationStatus.Rejected;
            }

            using (var reserveNowTask = new ReserveNowTask(connectorId,
                                                reserveNowParams.ReservationId,
                                                reserveNowParams.IdTag,
                                                reserveNowParams.ParentIdTag,
                                                reserveNowParams.ExpiryDate))
            {
                _internalEventQueue.Enqueue(reserveNowTask);

                // The task's ReservationStatus is returned only if it completes within 5000 ms.
                // Otherwise the request falls through to Rejected.
                if (reserveNowTask.WaitForTaskToComplete(WaitForEventThreadMs))
                {
                    return reserveNowTask.Result;
                }
            }

            return ReservationStatus.Rejected;
        }

        public ResetStatus Reset(ResetParams resetParams)
        {
            ChargePointStopReason chargePointStopReason;
            // Each reset type picks its own stop reason and diagnostic event. Any other type
            // throws ApplicationException, and nothing is queued.
            if (resetParams.Type == ResetType.Soft)
            {
                chargePointStopReason = ChargePointStopReason.SoftReset;
                _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.Cm300ComputerSoftResetRequest, "");
            }
            else if (resetParams.Type == ResetType.Hard)
            {
                chargePointStopReason = ChargePointStopReason.HardReset;
                _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.Cm300ComputerReboot, "");
            }
            else
            {
                throw new ApplicationException("ResetType not supported: " + resetParams.Type.ToString());
            }

            // The reboot is only requested through the internal queue, so Accepted is returned
            // right away without waiting for it to happen. ComputerRebootSkipped is recorded after
            // the request for both types.
            _internalEventQueue.Enqueue(new ChargePointRebootRequestedInternalEvent(chargePointStopReason));
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.ComputerRebootSkipped, "");

            return ResetStatus.Accepted;
        }

        public UpdateStatus SendLocalList(SendLocalListParams sendLocalListParams)
        {
            AuthorizationSettings authSettings = ChargePointSettingsProvider.Settings.Authorization;
            // The checks run in order, and the first match decides the reply: feature disabled
            // gives NotSupported, list too long gives Failed, an empty differential list gives
            // Accepted, and an entry missing IdTag or IdTagInfo gives NotSupported.
            if (!authSettings.OcppLocalAuthListEnabled)
            {
                _log.Warn("LocalList is not supported");
                return UpdateStatus.NotSupported;
            }

            // The first length check only covers the incoming list. For differential updates, the
            // count after merging with stored entries is checked again further down.
            if (sendLocalListParams.LocalAuthorizationList.Count() > authSettings.OcppLocalAuthListMaxLength)
            {
                _log.Warn("LocalList too big, OcppLocalAuthListMaxLength={0}", authSettings.OcppLocalAuthListMaxLength);
                return UpdateStatus.Failed;
            }

            if (sendLocalListParams.UpdateType == UpdateType.Differential && !sendLocalListParams.LocalAuthorizationList.Any())
            {
                // An empty differential update is accepted without touching storage, so the stored
                // list version stays as it was.
                return UpdateStatus.Accepted;
            }

            // Every entry is validated before anything is written, so an entry missing its data
            // rejects the whole list without a partial update.
            foreach(var authorizationData in sendLocalListParams.LocalAuthorizationList)
            {
                if (String.IsNullOrEmpty(authorizationData.IdTag) || authorizationData.IdTagInfo == null)
                {
                    return UpdateStatus.NotSupported;
                }
            }

            try
            {
                UpdateStatus result = UpdateStatus.Accepted;
                var userIdentificationRepository = UserIdentificationRepositoryFactory.Create();

                if (sendLocalListParams.UpdateType == UpdateType.Full)
                {                    
                    // A full update replaces the stored whitelist. All entries get the new
                    // ListVersion, and an empty full list leaves the whitelist empty.
                    userIdentificationRepository.DeleteUserIdentificationWhiteList();                    
                    foreach (var authorizationData in sendLocalListParams.LocalAuthorizationList)
                    {
                        userIdentificationRepository.SaveLocalUserIdentification(new UserIdentification
                        {
                            IdentificationCode = authorizationData.IdTag,
                            UserIdentificationSource = UserIdentificationSource.OcppAuthList,
                            UserIdentificationStatus = Convert(authorizationData.IdTagInfo.Status),
                            WhiteListVersion = sendLocalListParams.ListVersion,
                            ExpirationDate = authorizationData.IdTagInfo.ExpiryDate
                        });
                    }

                    return result;
                }

                // Number of stored OcppAuthList entries. Each new tag in the differential loop
                // adds one, so the limit applies to the merged list.
                int currentCount = userIdentificationRepository.ListUserIdentifications(                                                Option.None,
                                                                                        Option.None,
                                                                                        Option.Some(UserIdentificationSource.OcppAuthList),
                                                                                        Option.None,
                                                                                        Option.None,
                                                                                        Option.None,
                                                                                        Option.None,
                                                                                        true).Count;

                // differential update - just update what's necessary
                foreach(var authorizationData in sendLocalListParams.LocalAuthorizationList)
                {
                    // Looks up the stored entry for this IdTag among OcppAuthList entries, using
                    // the fifth filter. null means the tag is new.
                    UserIdentification currentUserIdentification = userIdentificationRepository.ListUserIdentifications(                                                Option.None,
                                                                                        Option.None,
                                                                                        Option.Some(UserIdentificationSource.OcppAuthList),
                                                                                        Option.None,
                                                                                        Option.Some(authorizationData.IdTag),
                                                                                        Option.None,
                                                                                        Option.None,
                                                                                        true).FirstOrDefault();
                    if (currentUserIdentification == null)
                    {
                        ++currentCount;
                        // For example, with a maximum of 10 and 9 stored entries, the first new
                        // tag makes 10 and is saved, and a second new tag makes 11 and returns
                        // Failed. Entries saved earlier in the loop stay stored.
                        if (currentCount > authSettings.OcppLocalAuthListMaxLength)
                        {
                            _log.Warn("LocalList too big during differential update, OcppLocalAuthListMaxLength={0}", authSettings.OcppLocalAuthListMaxLength);
                            return UpdateStatus.Failed;
                        }

                        userIdentificationRepository.SaveLocalUserIdentification(new UserIdentification
                        {
                            IdentificationCode = authorizationData.IdTag,
                            UserIdentificationSource = UserIdentificationSource.OcppAuthList,
                            UserIdentificationStatus = Convert(authorizationData.IdTagInfo.Status),
                            WhiteListVersion = sendLocalListParams.ListVersion,
                            ExpirationDate = authorizationData.IdTagInfo.ExpiryDate
                        });
                    }
                    else
                    {
                        // A stored entry whose version is already at or above the incoming
                        // ListVersion stops the update with VersionMismatch. Entries written
                        // earlier in this loop are kept.
                        if (currentUserIdentification.WhiteListVersion >= sendLocalListParams.ListVersion)
                        {
                            return UpdateStatus.VersionMismatch;
                        }

                        // The stored entry is changed in place and written back, so its
                        // IdentificationCode and source stay as they were.
                        currentUserIdentification.UserIdentificationStatus = Convert(authorizationData.IdTagInfo.Status);
                        currentUserIdentification.WhiteListVersion = sendLocalListParams.ListVersion;
                        currentUserIdentification.ExpirationDate = authorizationData.IdTagInfo.ExpiryDate;

                        userIdentificationRepository.UpdateLocalUserIdentification(currentUserIdentification);
                    }
                }

                // update old entries which were not included in the differential update
                foreach (var userIdentification in userIdentificationRepository.ListUserIdentifications(                                                Option.None,
                                                                                                    Option.None,
                                                                                                    Option.Some(UserIdentificationSource.OcppAuthList),
                                                                                                    Option.None,
                                                                                                    Option.None,
                                                                                                    Option.None,
                                                                                                    Option.None,
                                                                                                    true).Where(x => x.WhiteListVersion != sendLocalListParams.ListVersion).ToList())
                {
                    // Raising the untouched entries to the new version makes the whole list share
                    // one version, which GetLocalListVersion then reports. For example, entries at
                    // 5 plus a differential version 6 leave every entry at 6.
                    userIdentification.WhiteListVersion = sendLocalListParams.ListVersion;
                    userIdentificationRepository.UpdateLocalUserIdentification(userIdentification);
                }

                return result;
            }
            catch
            {
                // Any exception from the repository or from Convert becomes Failed. The exception
                // itself is not logged, only a fixed warning.
                _log.Warn("SendLocalList failed");
                return UpdateStatus.Failed;
            }
            
        }

        /// <summary>
        /// Maps the four listed AuthorizationStatus values one-to-one. Any other value throws
        /// ArgumentException, which SendLocalList's catch turns into Failed.
        /// </summary>
        public static UserIdentificationStatus Convert(AuthorizationStatus authorizationStatus)
        {
            switch (authorizationStatus)
            {
                case AuthorizationStatus.Accepted:
                    return UserIdentificationStatus.Authorized;
                case AuthorizationStatus.Blocked:
                    return UserIdentificationStatus.Blocked;
                case AuthorizationStatus.Expired:
                    return UserIdentificationStatus.Expired;
                case AuthorizationStatus.Invalid:
                    return UserIdentificationStatus.Invalid;
            }

            throw new ArgumentException("Invalid enum value for AuthorizationStatus");
        }

        public ChargingProfileStatus SetChargingProfile(SetChargingProfileParams profileParams)
        {
            ChargingProfileStatus status;

            try
            {
                // ConnectorId is a string. If it cannot be parsed, the request is rejected before
                // the charging-profile manager is called.
                if (!Int32.TryParse(profileParams.ConnectorId, out var connectorId))
                {
                    _log.Warn("SetChargingProfile: Could not parse connectorId: " + profileParams.ConnectorId);
                    return ChargingProfileStatus.Rejected;
                }
                
                // The manager decides whether the profile is accepted. Its exceptions are caught
                // below, logged with the serialized parameters and answered with Rejected.
                status = ChargingProfilesManagerProvider.GetManager().SetChargingProfile(connectorId, profileParams.ChargingProfile);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "profileParams: {0}", JsonHelper.Serialize(profileParams));
                return ChargingProfileStatus.Rejected;
            }

            return status;
        }

        public TriggerMessageStatus TriggerMessage(TriggerMessageParams triggerMessageParams)
        {
            int connectorId;
            try
            {
                // The connector id is parsed before the switch, so even message types that do not
                // use it are rejected when it is malformed; it is optional in OCPP, absent reads as 0.
                connectorId = triggerMessageParams.ConnectorId == null ? 0 : Int32.Parse(triggerMessageParams.ConnectorId);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to parse connectorId: {0}", triggerMessageParams.ConnectorId);
                return TriggerMessageStatus.Rejected;
            }

            switch (triggerMessageParams.RequestedMessage)
            {
                case MessageTrigger.BootNotification:
                    // A default DateTime (DateTime.MinValue) is already in the past, so the task
                    // is due as soon as it is scheduled. The reply is Accepted without waiting for
                    // the message to be sent.
                    _taskSchedulerService.Schedule(new ScheduledTask()
                    {
                        Time = new DateTime(),
                        Type = ScheduledTaskType.TriggerBootNotification
                    });
                    return TriggerMessageStatus.Accepted;
                case MessageTrigger.DiagnosticsStatusNotification:
                    _taskSchedulerService.Schedule(new ScheduledTask()
                    {
                        Time = new DateTime(),
                        Type = ScheduledTaskType.TriggerDiagnosticsNotification
                    });
                    return TriggerMessageStatus.Accepted;
                case MessageTrigger.FirmwareStatusNotification:
                    _taskSchedulerService.Schedule(new ScheduledTask()
                    {
                        Time = new DateTime(),
                        Type = ScheduledTaskType.TriggerFirmwareStatusNotification
                    });
                    return TriggerMessageStatus.Accepted;
                case MessageTrigger.Heartbeat:
                    _taskSchedulerService.Schedule(new ScheduledTask()
                    {
                        Time = new DateTime(),
                        Type = ScheduledTaskType.TriggerHeartbeat
                    });
                    return TriggerMessageStatus.Accepted;
                case MessageTrigger.MeterValues:
                    // Meter values are read and sent synchronously on this thread instead of
                    // through the internal queue.
                    return TriggerMeterValues(connectorId);
                case MessageTrigger.StatusNotification:                
                    // Status notifications go through the event thread. A timeout after 5000 ms
                    // gives Rejected, and otherwise the task's own status is returned.
                    using (TriggerMessageTask triggerMessageTask = new TriggerMessageTask(MessageTrigger.StatusNotification, connectorId))
                    {
                        _internalEventQueue.Enqueue(triggerMessageTask);                        
                        return triggerMessageTask.WaitForTaskToComplete(WaitForEventThreadMs) ? triggerMessageTask.Result : TriggerMessageStatus.Rejected;
                    }
                default:
                    // Any other requested message, including ones in the enum that are not handled
                    // here, is answered with NotImplemented.
                    return TriggerMessageStatus.NotImplemented;
            }
        }

        public UnlockStatus UnlockConnector(UnlockConnectorParams unlockConnectorParams)
        {
            // Int32.Parse is not guarded here, so a null or non-numeric ConnectorId throws to the
            // caller before any diagnostic event is queued.
            int connectorId = Int32.Parse(unlockConnectorParams.ConnectorId);
            _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.UnlockConnectorRequest, "", connectorId: connectorId);

            using (var unlockConnectorTask = new UnlockConnectorTask(connectorId))
            {
                _internalEventQueue.Enqueue(unlockConnectorTask);
                // Unlocking waits 7000 ms instead of WaitForEventThreadMs, presumably to give the
                // locking mechanism more time.
                if (unlockConnectorTask.WaitForTaskToComplete(7000))
                {
                    // Each possible result maps to one diagnostic event: Unlocked gives accepted,
                    // UnlockFailed gives failed with LockingMechanismFailed, and anything else
                    // gives failed with NotSupported. The task's result is returned unchanged.
                    if (unlockConnectorTask.Result == UnlockStatus.Unlocked)
                    {
                        _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.UnlockConnectorAccepted, "", connectorId: connectorId);
                    }
                    else if(unlockConnectorTask.Result == UnlockStatus.UnlockFailed)
                    {
                        _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.UnlockConnectorFailed, "LockingMechanismFailed", connectorId: connectorId);
                    }
                    else
                    {                        
                        _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.UnlockConnectorFailed, "NotSupported", connectorId: connectorId);
                    }

                    return unlockConnectorTask.Result;
                }

                // A timeout is recorded with the reason NotSupported but answered with
                // UnlockFailed.
                _diagnosticEventQueue.EnqueueEvseEvent(EventTypeEnum.UnlockConnectorFailed, "NotSupported", connectorId: connectorId);
                return UnlockStatus.UnlockFailed;
            }
        }

        public void UpdateFirmware(UpdateFirmwareParams updateFirmwareParams)
        {
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.FirmwareUpdateRequest, "");

            // The download is scheduled for RetrieveDate with the given location. The method
            // returns before anything is downloaded and has no status to report.
            var task = new ScheduledTask
            {
                Time = updateFirmwareParams.RetrieveDate,
                Type = ScheduledTaskType.FirmwareDownload,
                Location = updateFirmwareParams.Location
            };

            // Retries and RetryInterval are copied only when they are provided. Otherwise the
            // ScheduledTask's own defaults for RetriesLeft and RetryInterval apply.
            if (updateFirmwareParams.Retries.HasValue)
            {
                task.RetriesLeft = updateFirmwareParams.Retries.Value;
            }

            if (updateFirmwareParams.RetryInterval.HasValue)
            {
                task.RetryInterval = updateFirmwareParams.RetryInterval.Value;
            }

            _taskSchedulerService.Schedule(task);
        }

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        private static TriggerMessageStatus TriggerMeterValues(int connectorId)
        {
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;
            List<EvseSettings> evseSettingsList = new List<EvseSettings>();
            // Connector 0 covers every configured EVSE. Any other connector covers only its EVSE,
            // or none if it is unknown.
            if (connectorId == 0)
            {
                evseSettingsList.AddRange(settings.Evses);
            }
            else
            {
                EvseSettings currentEvseSettings = settings.Evses.GetEvseByConnectorId(connectorId);
                if (currentEvseSettings != null)
                {
                    evseSettingsList.Add(currentEvseSettings);
                }
            }

            foreach (EvseSettings evseSettings in evseSettingsList)
            {
                // Each EVSE's energy meter service reads and sends its measurements in turn on the
                // calling thread. An exception from any of them propagates out of TriggerMessage.
                EnergyMeterServiceProvider.Get(evseSettings).ReadAndSendMeasurements();
            }

            // Accepted is returned even when the list is empty, for example for an unknown
            // non-zero connector.
            return TriggerMessageStatus.Accepted;
        }

        private bool SetChargingMode(SetChargingMode message)
        {
            // The DataTransfer payload names a connector. It is resolved to its EVSE here, and an
            // unknown connector returns false, which the caller reports as Rejected.
            EvseSettings currentEvse = ChargePointSettingsProvider.Settings.Evses.GetEvseByConnectorId(message.ConnectorId);
            if (currentEvse == null)
            {
                return false;
            }

            // The EVSE id, transaction id, charging mode and departure time from the message are
            // copied into the parameters for ChangeChargingModeTask.
            var task = new ChangeChargingModeParameters();
            task.EvseId = currentEvse.EvseId;
            task.BackendId = message.TransactionId;
            task.ChargingMode = message.ChargingMode;
            task.DepartureTime = message.DepartureTime;

            using (ChangeChargingModeTask setCharginModeTask = new ChangeChargingModeTask(task))
            {
                _internalEventQueue.Enqueue(setCharginModeTask);
                // A task that does not complete in time counts as not done.
                return setCharginModeTask.WaitForTaskToComplete(WaitForEventThreadMs) && setCharginModeTask.Result;
            }
        }

        private bool SetChargingRate(SetChargingRateKmPerKWh message)
        {
            // Resolves the connector to its EVSE in the same way as SetChargingMode. An unknown
            // connector gives false.
            EvseSettings currentEvse = ChargePointSettingsProvider.Settings.Evses.GetEvseByConnectorId(message.ConnectorId);
            if (currentEvse == null)
            {
                return false;
            }

            // The rate from the message goes into KmPerKWh alongside the EVSE and transaction ids
            // for ChangeChargingRateTask.
            var task = new ChangeChargingRateParameters();
            task.EvseId = currentEvse.EvseId;
            task.BackendId = message.TransactionId;
            task.KmPerKWh = message.Rate;

            using (ChangeChargingRateTask setCharginRateTask = new ChangeChargingRateTask(task))
            {
                _internalEventQueue.Enqueue(setCharginRateTask);
                // This follows the same pattern as SetChargingMode.
                return setCharginRateTask.WaitForTaskToComplete(WaitForEventThreadMs) && setCharginRateTask.Result;
            }
        }

        #endregion PRIVATE METHODS
    }
}
