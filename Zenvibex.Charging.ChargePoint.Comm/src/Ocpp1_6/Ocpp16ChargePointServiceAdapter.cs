/*
 * Each public method handles one central-system command. It copies the request fields the core
 * needs into a core parameter object, changing some connector ids to strings and second counts to
 * TimeSpan, calls the core once, and builds the OCPP response from the result. Enum values move
 * between the layers through Map, by member name; core statuses that OCPP 1.6 lacks are folded
 * into Rejected first. The only state is the core reference, read on every call, so
 * InjectChargePointServiceCore has to run before commands can succeed. The static Convert
 * overloads translate id-tag info and charging profiles inward and composite schedules outward.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.Common.BE;
using BE = Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using CommonBE = Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    /// <summary>
    /// Turns each OCPP 1.6 command from the central system into the service core's parameters, calls
    /// the core, and turns its result into the OCPP response. Until a core is injected, every command
    /// throws (NullChargePointServiceCore), which the wire reports to the central system as a fault.
    /// </summary>
    public class Ocpp16ChargePointServiceAdapter : IOcpp16ChargePointServiceAdapter
    {
        /// <summary>
        /// Every handler reads this field at call time, so a core injected later is used from the
        /// next command on.
        /// </summary>
        private IChargePointServiceCore _core = new NullChargePointServiceCore();

        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            // The argument is stored as given, with no null check.
            _core = chargePointServiceCore;
        }

        public CancelReservationResponse CancelReservation(CancelReservationRequest request)
        {
            var status = _core.CancelReservation(new BE.CancelReservationParams(request.reservationId));
            return new CancelReservationResponse { status = Map<CancelReservationStatus>(status) };
        }

        public ChangeAvailabilityResponse ChangeAvailability(ChangeAvailabilityRequest request)
        {
            // A value other than Operative, even one not defined in the enum, becomes Inoperative.
            var type = request.type == AvailabilityType.Operative ? BE.AvailabilityType.Operative : BE.AvailabilityType.Inoperative;
            var status = _core.ChangeAvailability(new BE.ChangeAvailabilityParams(request.connectorId, type));
            return new ChangeAvailabilityResponse { status = Map<AvailabilityStatus>(status) };
        }

        public ChangeConfigurationResponse ChangeConfiguration(ChangeConfigurationRequest request)
        {
            // Only key and value reach the core. chargeBoxIdentity, which these request classes
            // keep out of JSON, is never passed on by any handler here.
            var status = _core.ChangeConfiguration(request.key, request.value);
            // OCPP 1.6 has no ReadOnly or InvalidFormat answer; the key is refused.
            var result = status switch
            {
                BE.ConfigurationStatus.Accepted => ConfigurationStatus.Accepted,
                BE.ConfigurationStatus.RebootRequired => ConfigurationStatus.RebootRequired,
                BE.ConfigurationStatus.NotSupported => ConfigurationStatus.NotSupported,
                _ => ConfigurationStatus.Rejected
            };
            return new ChangeConfigurationResponse { status = result };
        }

        public ClearCacheResponse ClearCache(ClearCacheRequest request)
        {
            return new ClearCacheResponse { status = Map<ClearCacheStatus>(_core.ClearCache()) };
        }

        public ClearChargingProfileResponse ClearChargingProfile(ClearChargingProfileRequest request)
        {
            // An absent connector id stays null and a present one becomes text, for example 2
            // becomes "2". The purpose is mapped by name only when one was sent.
            var status = _core.ClearChargingProfile(new BE.ClearChargingProfileParams(
                request.id,
                request.connectorId?.ToString(),
                request.chargingProfilePurpose.HasValue ? Map<CommonBE.ChargingProfilePurpose>(request.chargingProfilePurpose.Value) : null,
                request.stackLevel));
            return new ClearChargingProfileResponse { status = Map<ClearChargingProfileStatus>(status) };
        }

        public DataTransferResponse2 DataTransfer(DataTransferRequest2 request)
        {
            var result = _core.DataTransfer(new BE.DataTransferParams(request.vendorId, request.messageId, request.data));
            // The core's Data is returned as it is, with only the status mapped.
            return new DataTransferResponse2(Map<DataTransferStatus>(result.Status), result.Data);
        }

        public GetCompositeScheduleResponse GetCompositeSchedule(GetCompositeScheduleRequest request)
        {
            // Without a requested unit the charge point answers in amperes, the unit it controls.
            var unit = request.chargingRateUnit.HasValue
                ? Map<CommonBE.ChargingRateUnitType>(request.chargingRateUnit.Value)
                : CommonBE.ChargingRateUnitType.A;
            // The duration arrives in seconds; for example, 3600 becomes a one-hour TimeSpan.
            var result = _core.GetCompositeSchedule(new BE.GetCompositeScheduleParams(
                request.connectorId, TimeSpan.FromSeconds(request.duration), unit));

            var response = new GetCompositeScheduleResponse { status = Map<GetCompositeScheduleStatus>(result.Status) };
            // Only an Accepted result fills the optional fields. Otherwise they stay null, and the
            // null checks on the message class leave them out, so a Rejected response carries only
            // its status.
            if (result.Status == BE.GetCompositeScheduleStatus.Accepted)
            {
                response.connectorId = result.ConnectorId;
                response.scheduleStart = result.ScheduleStart;
                response.chargingSchedule = Convert(result.ChargingSchedule);
            }
            return response;
        }

        public GetConfigurationResponse GetConfiguration(GetConfigurationRequest request)
        {
            // A null Settings gives a null array. An empty unknown-key list is sent as null, the
            // same as a missing one.
            var result = _core.GetConfiguration(request.key);
            return new GetConfigurationResponse(
                result.Settings?.Select(s => new KeyValue { key = s.Key, @readonly = s.IsReadonly, value = s.Value }).ToArray(),
                result.UnknownKeys?.Count > 0 ? result.UnknownKeys.ToArray() : null);
        }

        public GetDiagnosticsResponse GetDiagnostics(GetDiagnosticsRequest request)
        {
            // retryInterval is converted from seconds; for example, 60 becomes one minute.
            var fileName = _core.GetDiagnostics(new BE.GetDiagnosticsParams(
                request.location, request.startTime, request.stopTime, request.retries, TimeSpan.FromSeconds(request.retryInterval)));
            // A null file name from the core is left out of the JSON by the response's
            // NullValueHandling.
            return new GetDiagnosticsResponse { fileName = fileName };
        }

        public GetLocalListVersionResponse GetLocalListVersion(GetLocalListVersionRequest request)
        {
            return new GetLocalListVersionResponse { listVersion = _core.GetLocalListVersion() };
        }

        public RemoteStartTransactionResponse RemoteStartTransaction(RemoteStartTransactionRequest request)
        {
            // A missing charging profile goes to the core as null, because Convert returns null
            // for null.
            var status = _core.RemoteStartTransaction(new BE.RemoteStartTransactionParams(
                request.connectorId, new IdTag(request.idTag), Convert(request.chargingProfile)));
            return new RemoteStartTransactionResponse { status = Map<RemoteStartStopStatus>(status) };
        }

        public RemoteStopTransactionResponse RemoteStopTransaction(RemoteStopTransactionRequest request)
        {
            var status = _core.RemoteStopTransaction(new BE.RemoteStopTransactionParams(request.transactionId));
            return new RemoteStopTransactionResponse { status = Map<RemoteStartStopStatus>(status) };
        }

        public ReserveNowResponse ReserveNow(ReserveNowRequest request)
        {
            // The int connector id is sent as text; for example, 1 becomes "1".
            var status = _core.ReserveNow(new BE.ReserveNowParams(
                request.connectorId.ToString(), request.expiryDate, new IdTag(request.idTag),
                IdTag.Maybe(request.parentIdTag), request.reservationId));
            // An expiry the charge point cannot honour is refused.
            return new ReserveNowResponse
            {
                status = status == BE.ReservationStatus.Invalid ? ReservationStatus.Rejected : Map<ReservationStatus>(status)
            };
        }

        public ResetResponse Reset(ResetRequest request)
        {
            // Both directions map by member name: Hard or Soft goes in, and the core's status
            // comes back.
            var status = _core.Reset(new BE.ResetParams(Map<BE.ResetType>(request.type)));
            return new ResetResponse { status = Map<ResetStatus>(status) };
        }

        public SendLocalListResponse SendLocalList(SendLocalListRequest request)
        {
            // An absent list is an empty one: a full update then clears the local list.
            var list = (request.localAuthorizationList ?? new AuthorizationData[0])
                .Select(a => new BE.AuthorizationData { IdTag = a.idTag, IdTagInfo = Convert(a.idTagInfo) })
                .ToList();
            // The list version is passed through as it is, so comparing it with the stored version
            // is left to the core.
            var status = _core.SendLocalList(new BE.SendLocalListParams(request.listVersion, list, Map<BE.UpdateType>(request.updateType)));
            return new SendLocalListResponse { status = Map<UpdateStatus>(status) };
        }

        public SetChargingProfileResponse SetChargingProfile(SetChargingProfileRequest request)
        {
            // The connector id becomes text; for example, 0 becomes "0".
            var status = _core.SetChargingProfile(new BE.SetChargingProfileParams(
                request.connectorId.ToString(), Convert(request.csChargingProfiles)));
            // OCPP 1.6 has no InvalidSchedule answer; the profile is refused.
            return new SetChargingProfileResponse
            {
                status = status == BE.ChargingProfileStatus.InvalidSchedule ? ChargingProfileStatus.Rejected : Map<ChargingProfileStatus>(status)
            };
        }

        public TriggerMessageResponse TriggerMessage(TriggerMessageRequest request)
        {
            // A missing connector id stays null instead of becoming text.
            var status = _core.TriggerMessage(new BE.TriggerMessageParams(
                Map<BE.MessageTrigger>(request.requestedMessage), request.connectorId?.ToString()));
            return new TriggerMessageResponse { status = Map<TriggerMessageStatus>(status) };
        }

        public UnlockConnectorResponse UnlockConnector(UnlockConnectorRequest request)
        {
            // The connector id is passed as text, the same as in ReserveNow and
            // SetChargingProfile.
            var status = _core.UnlockConnector(new BE.UnlockConnectorParams(request.connectorId.ToString()));
            return new UnlockConnectorResponse { status = Map<UnlockStatus>(status) };
        }

        public UpdateFirmwareResponse UpdateFirmware(UpdateFirmwareRequest request)
        {
            // A missing retryInterval stays null rather than becoming a zero TimeSpan; 30 becomes
            // thirty seconds.
            _core.UpdateFirmware(new BE.UpdateFirmwareParams(
                request.retrieveDate, request.location, request.retries,
                request.retryInterval.HasValue ? TimeSpan.FromSeconds(request.retryInterval.Value) : (TimeSpan?)null));
            // The response has no fields, so it is the same whatever the core did, unless the core
            // throws.
            return new UpdateFirmwareResponse();
        }

        /// <summary>
        /// Maps an enum value to the member of the same name in the other layer's enum; a value the
        /// other layer lacks throws ArgumentException.
        /// </summary>
        private static T Map<T>(Enum value) where T : struct, Enum
        {
            // The match is by name, not by number. For example, ReservationStatus.Faulted becomes
            // "Faulted" and is parsed in the target enum whatever its position there.
            return Enum.Parse<T>(value.ToString());
        }

        private static BE.IdTagInfo Convert(IdTagInfo idTagInfo)
        {
            if (idTagInfo == null)
                return null;

            // ExpiryDate is set only when expiryDateSpecified is true; otherwise it is null rather
            // than the default DateTime.
            return new BE.IdTagInfo
            {
                Status = Map<BE.AuthorizationStatus>(idTagInfo.status),
                ExpiryDate = idTagInfo.expiryDateSpecified ? idTagInfo.expiryDate : (DateTime?)null,
                ParentIdTag = idTagInfo.parentIdTag
            };
        }

        private static CommonBE.ChargingProfile Convert(ChargingProfile profile)
        {
            if (profile == null)
                return null;

            // A missing schedule gives a profile with a null ChargingSchedule. A missing period
            // array gives an empty list, and each startPeriod in seconds becomes a TimeSpan.
            var schedule = profile.chargingSchedule;
            return new CommonBE.ChargingProfile
            {
                ChargingProfileId = profile.chargingProfileId,
                TransactionId = profile.transactionIdJson,
                StackLevel = profile.stackLevel,
                Purpose = Map<CommonBE.ChargingProfilePurpose>(profile.chargingProfilePurpose),
                Kind = Map<CommonBE.ChargingProfileKind>(profile.chargingProfileKind),
                Recurrency = profile.recurrencyKindSpecified ? Map<CommonBE.RecurrencyKind>(profile.recurrencyKind) : null,
                ValidFrom = profile.validFromJson,
                ValidTo = profile.validToJson,
                ChargingSchedule = schedule == null ? null : new CommonBE.ChargingSchedule
                {
                    Duration = schedule.durationSpecified ? TimeSpan.FromSeconds(schedule.duration) : null,
                    StartSchedule = schedule.startScheduleJson,
                    ChargingRateUnit = Map<CommonBE.ChargingRateUnitType>(schedule.chargingRateUnit),
                    ChargingSchedulePeriod = (schedule.chargingSchedulePeriod ?? new ChargingSchedulePeriod[0])
                        .Select(p => new CommonBE.ChargingSchedulePeriod
                        {
                            StartPeriod = TimeSpan.FromSeconds(p.startPeriod),
                            Limit = p.limit,
                            NumPhases = p.numberPhasesJson
                        }).ToList(),
                    MinChargingRate = schedule.minChargingRateJson
                }
            };
        }

        /// <summary>
        /// This is the outward counterpart of the profile Convert, used only for
        /// GetCompositeSchedule.
        /// </summary>
        private static ChargingSchedule Convert(CommonBE.ChargingSchedule schedule)
        {
            if (schedule == null)
                return null;

            // The int casts drop fractions of a second; for example, a duration of 90.7 seconds is
            // sent as 90. A null period list stays null here, while the inward conversion turns a
            // missing list into an empty one.
            return new ChargingSchedule
            {
                durationJson = schedule.Duration.HasValue ? (int)schedule.Duration.Value.TotalSeconds : (int?)null,
                startScheduleJson = schedule.StartSchedule,
                chargingRateUnit = Map<ChargingRateUnitType>(schedule.ChargingRateUnit),
                chargingSchedulePeriod = schedule.ChargingSchedulePeriod?.Select(p => new ChargingSchedulePeriod
                {
                    startPeriod = (int)p.StartPeriod.TotalSeconds,
                    limit = p.Limit,
                    numberPhasesJson = p.NumPhases
                }).ToArray(),
                minChargingRateJson = schedule.MinChargingRate
            };
        }
    }
}
