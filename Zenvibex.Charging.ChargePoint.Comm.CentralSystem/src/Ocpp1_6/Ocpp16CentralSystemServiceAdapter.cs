/*
 * Translates the charge point's internal central-system calls into OCPP 1.6 messages, sends each
 * one through a single injected client, and maps the client's reply back into internal response
 * types. Each public method builds one protocol request, makes one client call and, if a reply
 * came back, copies its fields through the private Convert overloads. Those overloads map enums by
 * name and throw ArgumentException for any value they do not list. The websocket lifecycle calls
 * reach the client only when it also implements IWebsocketsClient. Two settings are read from
 * ChargePointSettingsProvider on each call: the info-field length rule for status notifications
 * and the authorization type for start-transaction replies.
 */
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using System;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem.Ocpp1_6
{
    /// <summary>
    /// Adapts the charge point's internal request and response types to the OCPP 1.6 message types
    /// and back. Every public call returns null when the client returns null, so callers must treat
    /// null as "no reply".
    /// </summary>
    class Ocpp16CentralSystemServiceAdapter : ICentralSystemServiceAdapter
    {
        /// <summary>
        /// This is the only state the adapter holds. It is set once in the constructor, and every
        /// public member forwards to it, either directly or after checking whether it also
        /// implements IWebsocketsClient.
        /// </summary>
        private readonly IOcpp16CentralSystemService _client;

        /// <summary>
        /// The client is stored as given and is not required to implement the websocket interface.
        /// The websocket members test for that interface later with a type check, so clients
        /// without websocket support can still be passed in.
        /// </summary>
        public Ocpp16CentralSystemServiceAdapter(IOcpp16CentralSystemService centralSystemServiceClient)
        {
            _client = centralSystemServiceClient;
        }

        /// <summary>
        /// The three websocket members all use the same type test on the same client. For a given
        /// client they therefore either all forward or all do nothing.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            // Websocket handling is optional for the client. If the client is not an
            // IWebsocketsClient, the core is not injected and this call does nothing.
            if (_client is IWebsocketsClient client)
            {
                client.InjectChargePointServiceCore(chargePointServiceCore);
            }
        }

        public void StartWebsocketsCommunication()
        {
            // This does nothing for clients without websocket support, so callers cannot rely on a
            // connection being opened.
            if (_client is IWebsocketsClient client)
            {
                client.StartWebsocketsCommunication();
            }
        }

        public void StopWebsocketsCommunication()
        {
            // Stopping also does nothing for clients without websocket support.
            if (_client is IWebsocketsClient client)
            {
                client.StopWebsocketsCommunication();
            }
        }

        /// <summary>
        /// This only passes through which server the underlying client is currently talking to.
        /// </summary>
        public bool CallsPrimaryServer => _client.CallsPrimaryServer;

        /// <summary>
        /// Expects request.IdTag to be set, because ToString is called on it directly, with no
        /// null-conditional operator as TransactionStopped uses.
        /// </summary>
        public AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            // The id tag is sent as its string form, because the protocol message carries a plain
            // string.
            var response = _client.Authorize(new Comm.Ocpp1_6.Messages.AuthorizeRequest
            {
                idTag = request.IdTag.ToString()
            });

            // The reply's idTagInfo goes through the IdTagInfo converter, so an absent idTagInfo
            // becomes a null IdTagInfo rather than an error.
            return response is null ? null : new AuthorizeResponse
            {
                IdTagInfo = Convert(response.idTagInfo)
            };
        }

        /// <summary>
        /// The identity fields are copied one to one. Nothing is checked or shortened here, unlike
        /// the info field in StatusNotification.
        /// </summary>
        public BootNotificationResponse BootNotification(BootNotificationRequest request)
        {
            var response = _client.BootNotification(new Comm.Ocpp1_6.Messages.BootNotificationRequest
            {
                chargeBoxSerialNumber = request.ChargeBoxSerialNumber,
                chargePointModel = request.ChargePointModel,
                chargePointSerialNumber = request.ChargePointSerialNumber,
                chargePointVendor = request.ChargePointVendor,
                firmwareVersion = request.FirmwareVersion,
                iccid = request.Iccid,
                imsi = request.Imsi,
                meterSerialNumber = request.MeterSerialNumber,
                meterType = request.MeterType
            });

            // The protocol interval is a count of seconds and becomes a TimeSpan, so for example
            // 300 gives five minutes. The current time is copied as the backend sent it.
            return response is null ? null : new BootNotificationResponse
            {
                CurrentTime = response.currentTime,
                Interval = TimeSpan.FromSeconds(response.interval),
                Status = Convert(response.status)
            };
        }

        /// <summary>
        /// Data, message id and vendor id pass through unchanged. Only the status of the reply
        /// needs a mapping.
        /// </summary>
        public DataTransferResponse DataTransfer(DataTransferRequest request)
        {
            var response = _client.DataTransfer(new Comm.Ocpp1_6.Messages.DataTransferRequest
            {
                data = request.Data,
                messageId = request.MessageId,
                vendorId = request.VendorId
            });

            // The reply's data string is returned unchanged, including when it is null.
            return response is null ? null : new DataTransferResponse
            {
                Data = response.data,
                Status = Convert(response.status)
            };
        }

        public DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request)
        {
            // The internal diagnostics status is mapped before the client is called, so an
            // unlisted value throws and nothing is sent.
            var response = _client.DiagnosticsStatusNotification(new Comm.Ocpp1_6.Messages.DiagnosticsStatusNotificationRequest
            {
                status = Convert(request.Status)
            });

            // The protocol reply has no fields. A non-null response only signals that the backend
            // acknowledged the message.
            return response is null ? null : new DiagnosticsStatusNotificationResponse();
        }

        public FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request)
        {
            // This has the same shape as DiagnosticsStatusNotification. The status is mapped
            // before the call, and the reply has no fields, so only whether it is non-null
            // matters.
            var response = _client.FirmwareStatusNotification(new Comm.Ocpp1_6.Messages.FirmwareStatusNotificationRequest
            {
                status = Convert(request.Status)
            });

            return response is null ? null : new FirmwareStatusNotificationResponse();
        }

        public HeartbeatResponse Heartbeat(HeartbeatRequest request)
        {
            // None of the internal request's content is sent, because the heartbeat message is
            // always empty. Only the backend's current time is read back.
            var response = _client.Heartbeat(new Comm.Ocpp1_6.Messages.HeartbeatRequest());

            // The backend's current time is passed on as delivered. No TruncateToMS step is
            // applied on the way in, unlike the outgoing timestamps.
            return response is null ? null :
                new HeartbeatResponse
                {
                    CurrentTime = response.currentTime
                };
        }

        public MeterValuesResponse MeterValues(MeterValuesRequest request)
        {
            // Every meter reading is converted before the call. A sample with an unmappable
            // context, location, measurand, phase or unit therefore throws before anything is
            // sent. The backend transaction id goes into the transactionIdJson field.
            var response = _client.MeterValues(new Comm.Ocpp1_6.Messages.MeterValuesRequest
            {
                connectorId = request.ConnectorId,
                meterValue = Convert(request.MeterValue),
                transactionIdJson = request.BackendTransactionId
            });

            // Like the other notifications, this reply has nothing to copy.
            return response is null ? null : new MeterValuesResponse();
        }

        public StatusNotificationResponse StatusNotification(StatusNotificationRequest request)
        {
            const int maxInfoFieldLength = 50; // per OCPP1.6
            // This is read from settings on every call, so a settings change applies to the next
            // status notification.
            var obeyOcppInfoFieldLength = ChargePointSettingsProvider.Settings.CentralSystem.Client.ObeyOcppInfoFieldLength;

            // When the setting is on and Info is longer than 50 characters, only its first 50 are
            // sent, so a 65-character text loses its last 15. A null Info makes the lifted
            // comparison false, so null is sent as it is. With the setting off, Info is sent at
            // any length.
            var response = _client.StatusNotification(new Comm.Ocpp1_6.Messages.StatusNotificationRequest
            {
                connectorId = request.ConnectorId,
                errorCode = Convert(request.ErrorCode),
                info = obeyOcppInfoFieldLength && request.Info?.Length > maxInfoFieldLength
                    ? request.Info.Substring(0, maxInfoFieldLength)
                    : request.Info,
                status = Convert(request.Status),
                timestamp = request.Timestamp.TruncateToMS(),
                vendorErrorCode = request.VendorErrorCode,
                vendorId = request.VendorId
            });

            return response is null ? null
                : new StatusNotificationResponse();
        }

        public TransactionStartedResponse TransactionStarted(TransactionStartedRequest request)
        {
            // ToString is called on IdTag without a null check, so the request is expected to
            // carry an id tag. The meter start and reservation id are copied as they are.
            var response = _client.StartTransaction(new Comm.Ocpp1_6.Messages.StartTransactionRequest
            {
                connectorId = request.ConnectorId,
                idTag = request.IdTag.ToString(),
                meterStart = request.MeterStart,
                reservationId = request.ReservationId,
                // Truncates the timestamp to avoid a backend problem:
                // When storing Remote Stop, the transaction no longer resides in memory
                // and the StopTransaction will be denied failing to synch with backend
                timestamp = request.Timestamp.TruncateToMS()
            });

            // Because && binds tighter than ||, the substitute response is chosen in two cases.
            // The first is when authorization is LocalAndRemote, the backend answered Invalid and
            // the session was authenticated locally. The second is whenever authorization is
            // Disabled, whatever the backend answered. For example, SessionId 42 then yields
            // BackendTransactionId -42 with status Accepted. In every other case the backend's
            // transactionId and its converted idTagInfo are returned.
            if (response is null)
            {
                // A null reply returns here, before either setting is read, so neither kind of
                // response is built.
                return null;
            }

            // HACK: Generates a fake non-primary backend transaction id and mock id tag info response:
            // In case of local authorization was granted before TransactionStarted was created:
            // make sure there is an id tag info provided and unique negative backend transaction id
            // in case backend throttling denial of StartTransaction, making sure the service
            // has the connector tracked and uses the correct backend transaction id for
            // communication with the backend so remote commands will call the right connector
            return ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.LocalAndRemote
                    && response.idTagInfo.status == Comm.Ocpp1_6.Messages.AuthorizationStatus.Invalid
                    && request.AuthenticatedLocally
                || ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.Disabled
                ? new TransactionStartedResponse
                {
                    // NOTE: Assuming non-primary backend transaction ids are negative and in descending order,
                    // while primary transaction ids are positive and in ascending order,
                    // this will not interfere in any way in reconciliation processes with backend
                    BackendTransactionId = -(int)request.SessionId,
                    IdTagInfo = new IdTagInfo { Status = AuthorizationStatus.Accepted }
                }
                : new TransactionStartedResponse
                {
                    BackendTransactionId = response.transactionId,
                    IdTagInfo = Convert(response.idTagInfo)
                };
        }

        public TransactionStoppedResponse TransactionStopped(TransactionStoppedRequest request)
        {
            // Unlike TransactionStarted, the id tag may be null here, because the null-conditional
            // operator sends a null idTag instead of throwing. transactionId carries
            // request.BackendTransactionId with no check on its sign, so a negative id from the
            // substitute path in TransactionStarted is sent unchanged if the caller passes it.
            var response = _client.StopTransaction(new Comm.Ocpp1_6.Messages.StopTransactionRequest
            {
                idTag = request.IdTag?.ToString(),
                meterStop = request.MeterStop,
                reason = Convert(request.Reason),
                // Truncates the timestamp to avoid a backend problem:
                // When storing Remote Stop, the transaction no longer resides in memory
                // and the StopTransaction will be denied failing to synch with backend
                timestamp = request.Timestamp.TruncateToMS(),
                transactionData = Convert(request.TransactionData),
                transactionId = request.BackendTransactionId
            });

            // The stop reply's idTagInfo is converted the same way as in Authorize, and no
            // transaction id is read back.
            return response is null ? null
                : new TransactionStoppedResponse
                {
                    IdTagInfo = Convert(response.idTagInfo)
                };
        }

        /// <summary>
        /// Converts the protocol's id tag info. A null input gives null, so callers can pass a
        /// reply's optional field straight through.
        /// </summary>
        private static IdTagInfo Convert(Comm.Ocpp1_6.Messages.IdTagInfo idTagInfo)
        {
            if (idTagInfo is null)
            {
                return null;
            }

            // ExpiryDate is taken only when expiryDateSpecified is set. Otherwise the expiryDate
            // field holds its default value rather than one from the backend, so null is used
            // instead. The parent id tag is handed to IdTag.Maybe as it arrived.
            return new IdTagInfo
            {
                ExpiryDate = idTagInfo.expiryDateSpecified ? idTagInfo.expiryDate : (DateTime?)null,
                ParentIdTag = IdTag.Maybe(idTagInfo.parentIdTag),
                Status = Convert(idTagInfo.status)
            };
        }

        /// <summary>
        /// This converts each meter reading and each of its samples. The output keeps the same
        /// order and count as the input.
        /// </summary>
        private Comm.Ocpp1_6.Messages.MeterValue[] Convert(MeterValue[] meterValue)
        {
            // A null array gives null. TransactionStopped reuses this converter for its
            // transaction data, so a stop without transaction data sends null.
            if (meterValue is null)
            {
                return null;
            }

            // For each optional sample attribute, the value and its Specified flag are set
            // together. An absent attribute sends the enum default with its flag false, and a
            // present one is converted. For example, a sample with only Measurand set gets
            // measurandSpecified true and the other four flags false. The numeric value is sent as
            // its ToString text, and each reading's timestamp goes through TruncateToMS like the
            // other outgoing timestamps.
            return meterValue
                .Select(mv => new Comm.Ocpp1_6.Messages.MeterValue
                {
                    sampledValue = mv.SampledValue.Select(sv => new Comm.Ocpp1_6.Messages.SampledValue
                    {
                        context = sv.Context.HasValue ? Convert(sv.Context.Value) : default,
                        contextSpecified = sv.Context.HasValue,

                        location = sv.Location.HasValue ? Convert(sv.Location.Value) : default,
                        locationSpecified = sv.Location.HasValue,

                        measurand = sv.Measurand.HasValue ? Convert(sv.Measurand.Value) : default,
                        measurandSpecified = sv.Measurand.HasValue,

                        phase = sv.Phase.HasValue ? Convert(sv.Phase.Value) : default,
                        phaseSpecified = sv.Phase.HasValue,

                        unit = sv.Unit.HasValue ? Convert(sv.Unit.Value) : default,
                        unitSpecified = sv.Unit.HasValue,

                        value = sv.Value.ToString()
                    }).ToArray(),
                    timestamp = mv.Timestamp.TruncateToMS(),
                }).ToArray();
        }

        /// <summary>
        /// Maps the backend's authorization status by member name. The result becomes
        /// IdTagInfo.Status for the Authorize, StartTransaction and StopTransaction replies.
        /// </summary>
        private static AuthorizationStatus Convert(Comm.Ocpp1_6.Messages.AuthorizationStatus authorizationStatus)
        {
            switch (authorizationStatus)
            {
                case Comm.Ocpp1_6.Messages.AuthorizationStatus.Accepted:
                    return AuthorizationStatus.Accepted;

                case Comm.Ocpp1_6.Messages.AuthorizationStatus.Blocked:
                    return AuthorizationStatus.Blocked;

                case Comm.Ocpp1_6.Messages.AuthorizationStatus.ConcurrentTx:
                    return AuthorizationStatus.ConcurrentTx;

                case Comm.Ocpp1_6.Messages.AuthorizationStatus.Invalid:
                    return AuthorizationStatus.Invalid;

                case Comm.Ocpp1_6.Messages.AuthorizationStatus.Expired:
                    return AuthorizationStatus.Expired;

                default:
                    // Any status outside the listed values throws instead of being mapped to a
                    // fallback, so the whole response conversion fails.
                    throw new ArgumentException("Invalid enum value for AuthorizationStatus");
            }
        }

        /// <summary>
        /// Used only for the BootNotification reply. Each of the three listed protocol values has
        /// an internal value of the same name.
        /// </summary>
        private static RegistrationStatus Convert(Comm.Ocpp1_6.Messages.RegistrationStatus registrationStatus)
        {
            switch (registrationStatus)
            {
                case Comm.Ocpp1_6.Messages.RegistrationStatus.Accepted:
                    return RegistrationStatus.Accepted;

                case Comm.Ocpp1_6.Messages.RegistrationStatus.Pending:
                    return RegistrationStatus.Pending;

                case Comm.Ocpp1_6.Messages.RegistrationStatus.Rejected:
                    return RegistrationStatus.Rejected;

                default:
                    // An unknown registration status throws, so BootNotification fails instead of
                    // returning a response.
                    throw new ArgumentException("Invalid enum value for RegistrationStatus");
            }
        }

        /// <summary>
        /// Maps the DataTransfer reply status by name. An unlisted value throws after the backend
        /// has already answered, so DataTransfer throws instead of returning the reply's data.
        /// </summary>
        private static DataTransferStatus Convert(Comm.Ocpp1_6.Messages.DataTransferStatus dataTransferStatus)
        {
            switch (dataTransferStatus)
            {
                case Comm.Ocpp1_6.Messages.DataTransferStatus.Accepted:
                    return DataTransferStatus.Accepted;

                case Comm.Ocpp1_6.Messages.DataTransferStatus.Rejected:
                    return DataTransferStatus.Rejected;

                case Comm.Ocpp1_6.Messages.DataTransferStatus.UnknownMessageId:
                    return DataTransferStatus.UnknownMessageId;

                case Comm.Ocpp1_6.Messages.DataTransferStatus.UnknownVendorId:
                    return DataTransferStatus.UnknownVendorId;

                default:
                    throw new ArgumentException("Invalid enum value for DataTransferStatus");
            }
        }

        /// <summary>
        /// Runs on the outgoing side, before the client is called, so an unlisted internal value
        /// throws and the notification is never sent.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.DiagnosticsStatus Convert(DiagnosticsStatus diagnosticsStatus)
        {
            switch (diagnosticsStatus)
            {
                case DiagnosticsStatus.Idle:
                    return Comm.Ocpp1_6.Messages.DiagnosticsStatus.Idle;

                case DiagnosticsStatus.Uploaded:
                    return Comm.Ocpp1_6.Messages.DiagnosticsStatus.Uploaded;

                case DiagnosticsStatus.UploadFailed:
                    return Comm.Ocpp1_6.Messages.DiagnosticsStatus.UploadFailed;

                case DiagnosticsStatus.Uploading:
                    return Comm.Ocpp1_6.Messages.DiagnosticsStatus.Uploading;

                default:
                    throw new ArgumentException("Invalid enum value for DiagnosticsStatus");
            }
        }

        /// <summary>
        /// Maps the seven listed firmware states by name on the outgoing side. Like the diagnostics
        /// mapping, any other value throws before the client is called.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.FirmwareStatus Convert(FirmwareStatus firmwareStatus)
        {
            switch (firmwareStatus)
            {
                case FirmwareStatus.Downloaded:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.Downloaded;

                case FirmwareStatus.DownloadFailed:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.DownloadFailed;

                case FirmwareStatus.Downloading:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.Downloading;

                case FirmwareStatus.Idle:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.Idle;

                case FirmwareStatus.InstallationFailed:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.InstallationFailed;

                case FirmwareStatus.Installed:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.Installed;

                case FirmwareStatus.Installing:
                    return Comm.Ocpp1_6.Messages.FirmwareStatus.Installing;

                default:
                    throw new ArgumentException("Invalid enum value for FirmwareStatus");
            }
        }

        /// <summary>
        /// Only the reading contexts the charge point uses are mapped. Any other context throws when a sample specifies
        /// it.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.ReadingContext Convert(Zenvibex.Charging.ChargePoint.Settings.ReadingContext readingContext)
        {
            // Runs only for samples whose Context has a value, because the meter value converter
            // checks HasValue first.
            switch (readingContext)
            {
                case Zenvibex.Charging.ChargePoint.Settings.ReadingContext.TransactionBegin:
                    return Comm.Ocpp1_6.Messages.ReadingContext.TransactionBegin;

                case Zenvibex.Charging.ChargePoint.Settings.ReadingContext.SamplePeriodic:
                    return Comm.Ocpp1_6.Messages.ReadingContext.SamplePeriodic;

                // This is the one reading context whose protocol name differs: the clock-aligned
                // internal value is sent as SampleClock.
                case Zenvibex.Charging.ChargePoint.Settings.ReadingContext.ClockAlignedDataInterval:
                    return Comm.Ocpp1_6.Messages.ReadingContext.SampleClock;

                default:
                    throw new ArgumentException("Invalid enum value for ReadingContext");
            }
        }

        /// <summary>
        /// Maps the seven listed sample locations by name. It runs only when a sample's Location
        /// has a value, since the caller checks HasValue first.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.Location Convert(Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE.Location location)
        {
            switch (location)
            {
                case Common.CentralSystemService.BE.Location.Body:
                    return Comm.Ocpp1_6.Messages.Location.Body;

                case Common.CentralSystemService.BE.Location.Cable:
                    return Comm.Ocpp1_6.Messages.Location.Cable;

                case Common.CentralSystemService.BE.Location.EV:
                    return Comm.Ocpp1_6.Messages.Location.EV;

                case Common.CentralSystemService.BE.Location.Inlet:
                    return Comm.Ocpp1_6.Messages.Location.Inlet;

                case Common.CentralSystemService.BE.Location.Outlet:
                    return Comm.Ocpp1_6.Messages.Location.Outlet;

                case Common.CentralSystemService.BE.Location.Plug:
                    return Comm.Ocpp1_6.Messages.Location.Plug;

                case Common.CentralSystemService.BE.Location.Upstream:
                    return Comm.Ocpp1_6.Messages.Location.Upstream;

                default:
                    throw new ArgumentException("Invalid enum value for Location");
            }
        }

        /// <summary>
        /// Several internal measurands share one protocol value, so the mapping cannot be reversed.
        /// For example, Power_Active_L2 and Power_Active_Total both arrive as PowerActiveImport,
        /// while Current_Offered and the energy register keep distinct protocol values.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.Measurand Convert(MeasurandType measurand)
        {
            switch (measurand)
            {
                // All per-phase current variants collapse to the single protocol
                // measurand. Any phase distinction must come from the sample's Phase field.
                case MeasurandType.Current_L1:
                case MeasurandType.Current_L2:
                case MeasurandType.Current_L3:
                    return Comm.Ocpp1_6.Messages.Measurand.CurrentImport;

                case MeasurandType.Energy_Active_Import_Register:
                    return Comm.Ocpp1_6.Messages.Measurand.EnergyActiveImportRegister;

                case MeasurandType.Frequency:
                    return Comm.Ocpp1_6.Messages.Measurand.Frequency;

                case MeasurandType.Current_Offered:
                    return Comm.Ocpp1_6.Messages.Measurand.CurrentOffered;

                // All active-power variants, including per-phase ones, are sent as the
                // same protocol measurand.
                case MeasurandType.Power_Active_Total:
                case MeasurandType.Power_Active_L1:
                case MeasurandType.Power_Active_L2:
                case MeasurandType.Power_Active_L3:
                    return Comm.Ocpp1_6.Messages.Measurand.PowerActiveImport;

                case MeasurandType.Power_Factor:
                    return Comm.Ocpp1_6.Messages.Measurand.PowerFactor;

                case MeasurandType.Temperature:
                    return Comm.Ocpp1_6.Messages.Measurand.Temperature;

                // The per-phase voltages map to one protocol measurand. The phase is conveyed only
                // through the Phase field.
                case MeasurandType.Voltage_L1:
                case MeasurandType.Voltage_L2:
                case MeasurandType.Voltage_L3:
                    return Comm.Ocpp1_6.Messages.Measurand.Voltage;

                default:
                    // A measurand with no protocol counterpart throws, so the whole MeterValues
                    // call fails.
                    throw new ArgumentException("Invalid enum value for MeasurandType");
            }
        }

        /// <summary>
        /// Maps the four listed phases by name. It runs only for samples whose Phase is set, so a
        /// per-phase measurand sent without a phase reaches the backend with phaseSpecified false.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.Phase Convert(Common.CentralSystemService.BE.Phase phase)
        {
            switch (phase)
            {
                case Common.CentralSystemService.BE.Phase.L1:
                    return Comm.Ocpp1_6.Messages.Phase.L1;

                case Common.CentralSystemService.BE.Phase.L2:
                    return Comm.Ocpp1_6.Messages.Phase.L2;

                case Common.CentralSystemService.BE.Phase.L3:
                    return Comm.Ocpp1_6.Messages.Phase.L3;

                case Common.CentralSystemService.BE.Phase.N:
                    return Comm.Ocpp1_6.Messages.Phase.N;

                default:
                    throw new ArgumentException("Invalid enum value for Phase");
            }
        }

        /// <summary>
        /// Units keep their names between the two enums, including lower-case forms such as kWh and
        /// kvarh. A unit outside the nine listed throws while the meter values are being built.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.UnitOfMeasure Convert(Common.CentralSystemService.BE.UnitOfMeasure unitOfMeasure)
        {
            switch (unitOfMeasure)
            {
                case Common.CentralSystemService.BE.UnitOfMeasure.Percent:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.Percent;

                case Common.CentralSystemService.BE.UnitOfMeasure.Wh:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.Wh;

                case Common.CentralSystemService.BE.UnitOfMeasure.kWh:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.kWh;

                case Common.CentralSystemService.BE.UnitOfMeasure.kvarh:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.kvarh;

                case Common.CentralSystemService.BE.UnitOfMeasure.W:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.W;

                // The internal KW value maps to the protocol's KW member name as it is.
                case Common.CentralSystemService.BE.UnitOfMeasure.KW:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.KW;

                case Common.CentralSystemService.BE.UnitOfMeasure.A:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.A;

                case Common.CentralSystemService.BE.UnitOfMeasure.V:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.V;

                case Common.CentralSystemService.BE.UnitOfMeasure.Celsius:
                    return Comm.Ocpp1_6.Messages.UnitOfMeasure.Celsius;

                default:
                    throw new ArgumentException("Invalid enum value for UnitOfMeasure");
            }
        }

        /// <summary>
        /// Maps the sixteen listed error codes by name. NoError is mapped like any fault, so every
        /// status notification passes through this switch.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.ChargePointErrorCode Convert(Common.CentralSystemService.BE.ChargePointErrorCode chargePointErrorCode)
        {
            switch (chargePointErrorCode)
            {
                case Common.CentralSystemService.BE.ChargePointErrorCode.ConnectorLockFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.ConnectorLockFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.EVCommunicationError:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.EVCommunicationError;

                case Common.CentralSystemService.BE.ChargePointErrorCode.GroundFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.GroundFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.HighTemperature:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.HighTemperature;

                case Common.CentralSystemService.BE.ChargePointErrorCode.InternalError:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.InternalError;

                case Common.CentralSystemService.BE.ChargePointErrorCode.LocalListConflict:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.LocalListConflict;

                case Common.CentralSystemService.BE.ChargePointErrorCode.NoError:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.NoError;

                case Common.CentralSystemService.BE.ChargePointErrorCode.OtherError:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.OtherError;

                case Common.CentralSystemService.BE.ChargePointErrorCode.OverCurrentFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.OverCurrentFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.OverVoltage:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.OverVoltage;

                case Common.CentralSystemService.BE.ChargePointErrorCode.PowerMeterFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.PowerMeterFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.PowerSwitchFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.PowerSwitchFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.ReaderFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.ReaderFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.ResetFailure:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.ResetFailure;

                case Common.CentralSystemService.BE.ChargePointErrorCode.UnderVoltage:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.UnderVoltage;

                case Common.CentralSystemService.BE.ChargePointErrorCode.WeakSignal:
                    return Comm.Ocpp1_6.Messages.ChargePointErrorCode.WeakSignal;

                default:
                    // An error code outside this list throws, so the status notification is not
                    // sent.
                    throw new ArgumentException("Invalid enum value for ChargePointErrorCode");
            }
        }

        /// <summary>
        /// Maps the nine listed connector states by name for StatusNotification. The vendor error
        /// code and vendor id sent beside it are copied without any mapping.
        /// </summary>
        private Comm.Ocpp1_6.Messages.ChargePointStatus Convert(ChargePointStatus chargePointStatus)
        {
            switch (chargePointStatus)
            {
                case ChargePointStatus.Available:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Available;

                case ChargePointStatus.Faulted:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Faulted;

                case ChargePointStatus.Finishing:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Finishing;

                case ChargePointStatus.Preparing:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Preparing;

                case ChargePointStatus.Reserved:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Reserved;

                case ChargePointStatus.SuspendedEVSE:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.SuspendedEVSE;

                case ChargePointStatus.SuspendedEV:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.SuspendedEV;

                case ChargePointStatus.Unavailable:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Unavailable;

                case ChargePointStatus.Charging:
                    return Comm.Ocpp1_6.Messages.ChargePointStatus.Charging;

                default:
                    // A status outside the listed values throws, so the status notification is not
                    // sent.
                    throw new ArgumentException("Invalid enum value for ChargePointStatus");
            }
        }

        /// <summary>
        /// Maps the eleven listed stop reasons by name for TransactionStopped. The mapping runs
        /// while the request object is built, before the client is called.
        /// </summary>
        private static Comm.Ocpp1_6.Messages.Reason Convert(Common.CentralSystemService.BE.Reason reason)
        {
            switch (reason)
            {
                case Common.CentralSystemService.BE.Reason.DeAuthorized:
                    return Comm.Ocpp1_6.Messages.Reason.DeAuthorized;

                case Common.CentralSystemService.BE.Reason.EmergencyStop:
                    return Comm.Ocpp1_6.Messages.Reason.EmergencyStop;

                case Common.CentralSystemService.BE.Reason.EVDisconnected:
                    return Comm.Ocpp1_6.Messages.Reason.EVDisconnected;

                case Common.CentralSystemService.BE.Reason.HardReset:
                    return Comm.Ocpp1_6.Messages.Reason.HardReset;

                case Common.CentralSystemService.BE.Reason.Local:
                    return Comm.Ocpp1_6.Messages.Reason.Local;

                case Common.CentralSystemService.BE.Reason.Other:
                    return Comm.Ocpp1_6.Messages.Reason.Other;

                case Common.CentralSystemService.BE.Reason.PowerLoss:
                    return Comm.Ocpp1_6.Messages.Reason.PowerLoss;

                case Common.CentralSystemService.BE.Reason.Reboot:
                    return Comm.Ocpp1_6.Messages.Reason.Reboot;

                case Common.CentralSystemService.BE.Reason.Remote:
                    return Comm.Ocpp1_6.Messages.Reason.Remote;

                case Common.CentralSystemService.BE.Reason.SoftReset:
                    return Comm.Ocpp1_6.Messages.Reason.SoftReset;

                case Common.CentralSystemService.BE.Reason.UnlockCommand:
                    return Comm.Ocpp1_6.Messages.Reason.UnlockCommand;

                default:
                    // A stop reason outside the listed values throws before StopTransaction is
                    // sent.
                    throw new ArgumentException("Invalid enum value for Reason");
            }
        }
    }
}
