/*
 * Runs credit-card payment on a charge point acting as payment master. It resolves a satellite
 * connector with the central system and preauthorizes an amount on the payment terminal. It tracks
 * each authorized hold until charging starts, then releases the hold or executes the purchase once
 * billing data arrives. Progress and errors go to the GUI as trigger events on a shared blocking
 * queue, and terminal alerts become diagnostic events. A PreauthorizationTracker keeps the open
 * holds and their start-charging timers; when a timer runs out, the handler set up in the
 * constructor cancels that hold and informs the GUI. Settlement results from the terminal are
 * forwarded to the central system as a DataTransfer message.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Payment;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using PaymentAmount = Zenvibex.Charging.ChargePoint.Common.BE.PaymentAmount;
using PaymentDetails = Zenvibex.Charging.ChargePoint.Common.BE.PaymentDetails;
using PreauthorizationStatus = Zenvibex.Charging.ChargePoint.Common.BE.PreauthorizationStatus;
using PaymentExceptionCode = Zenvibex.Charging.ChargePoint.Common.BE.PaymentExceptionCode;


namespace Zenvibex.Charging.ChargePoint.Services
{
    internal partial class PaymentService : IPaymentService
    {
        /// <summary>
        /// Payment terminal driver: every preauthorization, cancel and purchase goes through it,
        /// and its alert and settlement events are handled in this class.
        /// </summary>
        private readonly IPaymentTerminal _paymentTerminal;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly IPaymentDetailsRepository _paymentDetailsRepository;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private readonly PreauthorizationTracker _preauthorizationTracker;
        /// <summary>
        /// Queue read outside this class that feeds the GUI; InformGui is the only writer here.
        /// </summary>
        private readonly BlockingCollection<GuiTriggerEvent> _guiEventQueue;
        private static ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Prefix on id tags built from card payments; ToTransactionReference strips it to recover
        /// the terminal's transaction reference.
        /// </summary>
        private const string IdTagPrefix = "INCH_NFCPAY_";

        public PaymentService(IPaymentTerminal paymentTerminal, IInternalEventQueueAccess internalEventQueue,
            IPaymentDetailsRepository paymentDetailsRepository, IDiagnosticEventQueue diagnosticEventQueue,
            BlockingCollection<GuiTriggerEvent> guiEventQueue, PreauthorizationTracker preauthorizationTracker)
        {
            _paymentTerminal = paymentTerminal;
            _paymentTerminal.AlertEvent += PaymentTerminalOnAlertEvent;
            _paymentTerminal.SettlementComplete += PaymentTerminalOnSettlementComplete;
            _internalEventQueue = internalEventQueue;
            _paymentDetailsRepository = paymentDetailsRepository;
            _diagnosticEventQueue = diagnosticEventQueue;
            _guiEventQueue = guiEventQueue;
            _preauthorizationTracker = preauthorizationTracker;
            // Runs on the tracker's timer thread when a tracked hold waited longer than its
            // start-charging timeout. The tracker has already removed the session at that point,
            // so only the hold at the terminal is left to cancel.
            _preauthorizationTracker.StartChargingTimedOut += (sender, preauthSession) =>
            {
                _paymentTerminal.CancelPreauthorization(preauthSession.TransactionReference);
                // What the GUI is told depends on how far the session got: still waiting for the
                // user to start charging, or waiting for a satellite charger to report that
                // charging started. Idle sends nothing.
                switch (preauthSession.State)
                {
                    case PreauthorizationTracker.PreauthSessionState.WaitingForStartCharging:
                        InformGui(GuiTrigger.PaymentCreditCardStartChargingTimedOut);
                        break;
                    case PreauthorizationTracker.PreauthSessionState.WaitingForChargingStartedOnSatelliteCharger:
                        InformGui(GuiTrigger.PaymentError, new PaymentErrorData(PaymentError.PaymentTimedOut, preauthSession.ChargerCode,
                            preauthSession.ConnectorCode));
                        break;
                    case PreauthorizationTracker.PreauthSessionState.Idle:
                        break;
                    default:
                        _log.Error($"Unhandled PreauthSessionState: {preauthSession.State}");
                        break;
                }
            };
        }

        /// <summary>
        /// BlockingCollection.Add throws once CompleteAdding has been called, so this check drops
        /// triggers during shutdown instead of throwing.
        /// </summary>
        private void InformGui(GuiTrigger guiTrigger, GuiTriggerData data = null)
        {
            if (!_guiEventQueue.IsAddingCompleted)
            {
                _guiEventQueue.Add(new GuiTriggerEvent(guiTrigger, data));
            }
        }

        public void StartResendService()
        {
            _paymentTerminal.Start();
        }

        /// <summary>
        /// Stopping the tracker also disposes every pending start-charging timer, so no timeouts
        /// are raised after shutdown.
        /// </summary>
        public void StopResendService()
        {
            _paymentTerminal.Stop();
            _preauthorizationTracker.Stop();
        }

        /// <summary>
        /// Asks the central system, synchronously, whether a satellite connector can be paid
        /// through this master and whether it is AC. The outcome is returned in resp.Error, and
        /// IsAcCharger is set only when the result is Ok.
        /// </summary>
        public PaymentConnectorCheckResponse ResolveConnector(PaymentConnectorCheckRequest req)
        {
            InformGui(GuiTrigger.PaymentConnectorCheckRequested, new PaymentConnectorData(req.ChargerCode, req.ConnectorCode));

            // Combined code sent to the center, e.g. charger C1 and connector 2 give C1-2.
            string connectorCode = $"{req.ChargerCode}-{req.ConnectorCode}";

            PaymentConnectorCheckResponse resp = new PaymentConnectorCheckResponse();

            var call = new DataTransferCall()
            {
                Request = new DataTransferRequest()
                {
                    VendorId = "Zenvibex",
                    MessageId = "CreditCardResolveConnector",
                    Data = JsonHelper.Serialize(new CreditCardResolveConnectorRequest()
                    {
                        satelliteConnectorCode = connectorCode
                    })
                }
            };

            // Blocks until a response arrives or the send gives up; a missing response is treated
            // as a timeout below.
            CommHandlerProvider.Instance.SendSync(call);

            if (call.Response == null)
            {
                _log.Warn("DataTransfer CreditCardResolveConnector did not complete within allotted time (Response is null).");
                resp.Error = PaymentError.MessageTimedOut;
                return resp;
            }

            if (call.Response.Status == DataTransferStatus.Rejected)
            {
                _log.Info("DataTransfer CreditCardResolveConnector was rejected. See server logs for more info.");
                resp.Error = PaymentError.MessageRejected;
                return resp;
            }

            var response = JsonHelper.Deserialize<CreditCardResolveConnectorResponse>(call.Response.Data);

            // Each result from the center maps to one PaymentError; any result not listed is
            // logged and reported as MessageRejected.
            switch (response.result)
            {
                case ConnectorResolveResult.Ok:
                    // Preauthorize later uses IsAcCharger to pick the AC or the DC
                    // preauthorization amount.
                    resp.IsAcCharger = (response.chargingType == ConnectorChargingType.AC);
                    resp.Error = PaymentError.NoError;
                    break;
                case ConnectorResolveResult.MustBeInitiatedFromPaymentMaster:
                    _log.Error("Payment master and center don't agree on payment master's role: Center responded with MustBeInitiatedFromPaymentMaster to message DataTransfer CreditCardResolveConnector.");
                    resp.Error = PaymentError.MasterMismatch;
                    break;
                case ConnectorResolveResult.CodeNotFound:
                    resp.Error = PaymentError.SatelliteNotFound;
                    break;
                case ConnectorResolveResult.OfflineOrUnresponsive:
                    resp.Error = PaymentError.SatelliteOffline;
                    break;
                case ConnectorResolveResult.NotConfiguredAsSatellite:
                    resp.Error = PaymentError.SatelliteNotConfigured;
                    break;
                case ConnectorResolveResult.UserOfSatelliteHasNoPaymentMethod:
                    resp.Error = PaymentError.DecliendByCenter;
                    break;
                default:
                    _log.Error($"Unexpected result from DataTransfer CreditCardResolveConnector: {response.result}");
                    resp.Error = PaymentError.MessageRejected;
                    break;
            }

            return resp;
        }

        /// <summary>
        /// Reserves the configured amount on the card through the terminal and registers a
        /// successful hold with the tracker. It then shows success or the mapped error in the GUI
        /// and reports the status to the central system on every path.
        /// </summary>
        public void Preauthorize(PaymentPreauthorizationRequest request)
        {
            Console.WriteLine("Calll Payment_PreauthorizationRunning @" + DateTime.Now);
            InformGui(GuiTrigger.PaymentPreauthorizationRunning);

            CreditCardPaymentSettings c = ChargePointSettingsProvider.Settings.Payment.CreditCard;
            // AC and DC charging reserve different configured amounts, both with the same
            // configured VAT.
            PaymentAmount amount = new PaymentAmount(
                request.IsAcCharger ? c.PreauthorizationAmountACCharging : c.PreauthorizationAmountDCCharging, 
                c.PreauthorizationVAT);
            
            PaymentError paymentError = PaymentError.NoError;
            
            var paymentDetails = _paymentTerminal.Preauthorize(amount, c.Currency);
            // A null result counts as a failed transaction, yet it is still passed to
            // SendCreditCardPreauthorizationStatus at the end.
            if (paymentDetails == null)
            {
                _log.Error("Aborting Preauthorize: paymentDetails was null");
                paymentError = PaymentError.TransactionUnsuccessful;
            }
            else
            {
                if (paymentDetails.PreauthorizationStatus == PreauthorizationStatus.Authorized)
                {
                    // Without a reference the hold cannot be cancelled or turned into a purchase
                    // later, so it is reported as failed and is not tracked.
                    if (string.IsNullOrEmpty(paymentDetails.TransactionReference))
                    {
                        _log.Error("Aborting Preauthorize: no TransactionReference. It won't be possible to bill this.");
                        paymentError = PaymentError.TransactionUnsuccessful;                        
                    }
                    else
                    {
                        // Starts the timer that cancels the hold if charging does not start within
                        // PreauthorizationWithoutTransactionTimeout; the new session also becomes
                        // the current one.
                        _preauthorizationTracker.Add(paymentDetails.TransactionReference, request.ChargerCode, request.ConnectorCode, 
                            c.PreauthorizationWithoutTransactionTimeout);
                    }
                }
                else
                {
                    // Maps the terminal's status for an unauthorized card to the error shown to
                    // the user; an unlisted value is logged through LogMissingArmAndReturn.
                    paymentError = paymentDetails.PreauthorizationStatus switch
                    {
                        PreauthorizationStatus.Authorized => PaymentError.NoError,
                        PreauthorizationStatus.Declined => PaymentError.DecliendByPaymentProvider,
                        PreauthorizationStatus.Duplicate => PaymentError.DuplicateCreditCardScan,
                        PreauthorizationStatus.ConnectionError => PaymentError.PaymentTerminalConnectionError,
                        PreauthorizationStatus.InvalidResponse => PaymentError.InvalidResponseFromPaymentProvider,
                        PreauthorizationStatus.OtherError => PaymentError.TransactionUnsuccessful,
                        PreauthorizationStatus.UnrecognizedStatus => PaymentError.TransactionUnsuccessful,
                        _ => LogMissingArmAndReturn(paymentDetails.PreauthorizationStatus, PaymentError.TransactionUnsuccessful)
                    };
                }
            }

            if (paymentError == PaymentError.NoError)
                InformGui(GuiTrigger.PaymentPreauthorizationSucceeded);
            else
                InformGui(GuiTrigger.PaymentError, new PaymentErrorData(paymentError, request.ChargerCode, request.ConnectorCode));

            SendCreditCardPreauthorizationStatus(paymentDetails, c.MasterChargerCode, request.ChargerCode, request.ConnectorCode);
        }

        /// <summary>
        /// Lets the discard arm of a switch expression log the unmatched value and still yield a
        /// result, e.g. an unlisted status gives TransactionUnsuccessful.
        /// </summary>
        private TResult LogMissingArmAndReturn<TResult, T>(T missingArm, TResult valueToReturn)
        {
            _log.Error($"Missing switch arm: {missingArm}. Returning {valueToReturn}.");
            return valueToReturn;
        }

        /// <summary>
        /// Turns an id tag into the terminal's transaction reference. INCH_NFCPAY_ABC123 becomes
        /// ABC123, since the prefix is exactly 12 characters long; tags without the prefix are
        /// returned unchanged.
        /// </summary>
        private string ToTransactionReference(string idTag)
        {
            string transactionReference;
            if (idTag.StartsWith(IdTagPrefix))
            {
                transactionReference = idTag.Substring(12);
            }
            else
            {
                transactionReference = idTag;
            }

            return transactionReference;
        }

        /// <summary>
        /// Clears only the current-session marker. The session stays tracked and its timer keeps
        /// running, so the hold is still cancelled on timeout.
        /// </summary>
        public void UserClosedPaymentUi()
        {
            _preauthorizationTracker.ForgetCurrentSession();
            InformGui(GuiTrigger.PaymentCreditCardCancelRequest);
        }

        /// <summary>
        /// Drops the session and releases the hold at the terminal. It then tells the GUI either
        /// that the user cancelled or, for other callers, that the payment was rejected, with empty
        /// charger and connector codes.
        /// </summary>
        public void CancelPreauthorization(IdTag idTag, bool comingFromGui = false)
        {
            string transactionReference = ToTransactionReference(idTag.ToString());

            _preauthorizationTracker.Remove(transactionReference);

            _paymentTerminal.CancelPreauthorization(transactionReference);

            if (comingFromGui)
            {
                InformGui(GuiTrigger.PaymentCreditCardCancelRequest);
            }
            else
            {
                InformGui(GuiTrigger.PaymentError, new PaymentErrorData(PaymentError.PaymentRejected,"", ""));
            }
        }

        public void ChargingStartedLocally(IdTag idTag)
        {
            string transactionReference = ToTransactionReference(idTag.ToString());

            // Read before Remove, which deletes the session from the list and would leave no codes
            // to show.
            var preauthSession = _preauthorizationTracker.GetSession(transactionReference);

            // Remove reports whether this was the current session, so the GUI hears about the
            // start only for the session it is showing. The timer is stopped either way.
            if (_preauthorizationTracker.Remove(transactionReference))
            {
                InformGui(GuiTrigger.PaymentCreditCardStartChargingSucceeded, 
                    new PaymentConnectorData(preauthSession?.ChargerCode, preauthSession?.ConnectorCode));
            }
        }

        /// <summary>
        /// Handles the satellite's report for one preauthorization. It stores the center
        /// transaction id when one is given, then either ends tracking because charging started or
        /// releases the hold because it did not.
        /// </summary>
        public void ChargingStartedOnSatelliteCharger(CreditCardChargingStartedOnSatelliteCharger message)
        {
            if (_log.LoggingLevel >= LoggingLevel.Trace)
            {
                _log.Debug("CreditCardChargingStartedOnSatelliteCharger: {0}", JsonHelper.Serialize(message));
            }

            if (message.transactionId != null)
            {
                _paymentDetailsRepository.UpdateCenterTransactionId(message.preauthorizationId, message.transactionId);
            }

            // Both lookups must come before Remove, which clears the current marker and deletes
            // the session.
            bool isCurrentSession  = _preauthorizationTracker.IsCurrentSession(message.preauthorizationId);
            var preauthSession = _preauthorizationTracker.GetSession(message.preauthorizationId);

            if (message.status == CreditCardChargingStartedStatus.ChargingStarted)
            {
                _preauthorizationTracker.Remove(message.preauthorizationId);
                if (isCurrentSession)
                {
                    InformGui(GuiTrigger.PaymentCreditCardStartChargingSucceeded, 
                        new PaymentConnectorData(preauthSession?.ChargerCode, preauthSession?.ConnectorCode));
                }
            }
            else
            {
                // The hold is released for every status other than ChargingStarted; the GUI hears
                // about it only when this was the current session.
                _paymentTerminal.CancelPreauthorization(message.preauthorizationId, message.transactionId);
                
                if (isCurrentSession)
                {
                    // Failed is shown as a payment timeout; any other status that did not start
                    // charging is shown as ChargingNotStarted.
                    var paymentError = message.status == CreditCardChargingStartedStatus.Failed
                        ? PaymentError.PaymentTimedOut
                        : PaymentError.ChargingNotStarted;
                    InformGui(GuiTrigger.PaymentError, new PaymentErrorData(paymentError, preauthSession?.ChargerCode, preauthSession?.ConnectorCode));
                }
            }
        }

        /// <summary>
        /// Settles a hold with the final bill from the center. A waived bill releases the hold
        /// without charging; otherwise the purchase is executed for the billed amounts against the
        /// hold's reference.
        /// </summary>
        public void BillingDataReceived(CreditCardTransactionBillingData billing)
        {
            if (billing.billingStatus == CreditCardTransactionBillingStatus.Waived)
            {
                _paymentTerminal.CancelPreauthorization(billing.preauthorizationId, (long)billing.transactionId);
                return;
            }

            var amount = new PaymentAmount(billing.amountWithoutVAT,
                                           billing.VAT,
                                           billing.amountVAT,
                                           billing.amountWithVAT);
            _paymentTerminal.ExecutePurchase(ToTransactionReference(billing.preauthorizationId), (long) billing.transactionId,
                amount);
        }

        /// <summary>
        /// Turns a terminal alert into a diagnostic event. For codes without a specific event type,
        /// the code is prepended to the message, because the type alone no longer identifies the
        /// code.
        /// </summary>
        private void PaymentTerminalOnAlertEvent(PaymentTerminalException ptException, DateTime timeOfException)
        {
            var type = ptException.Code switch
            {
                PaymentExceptionCode.BusyOrTimeout => EventTypeEnum.ETHPAY_RESPONSE_NEG,
                PaymentExceptionCode.CommFailure => EventTypeEnum.ETHPAY_CONNECTION_FAILURE,
                PaymentExceptionCode.ProtocolFailure => EventTypeEnum.ETHPAY_CONNECTION_OTHERERROR,
                PaymentExceptionCode.PersistentError => EventTypeEnum.ETHPAY_RESPONSE_NEG,
                PaymentExceptionCode.SysError => EventTypeEnum.ETHPAY_CONNECTION_RESET,
                PaymentExceptionCode.Cancelled => EventTypeEnum.OCPP_CONNECTION_FAILURE,
                PaymentExceptionCode.NoError => EventTypeEnum.ETHPAY_CONNECTION_OTHERERROR,
                _ => EventTypeEnum.OtherError
            };
            if (type == EventTypeEnum.OtherError)
                _diagnosticEventQueue.EnqueueOtherEvent(type, ptException.Code + ": " + ptException.Message);
            else
                _diagnosticEventQueue.EnqueueOtherEvent(type, ptException.Message);
        }

        /// <summary>
        /// Forwards each settlement result from the terminal to the central system. SendAsync does
        /// not wait for a response, and the message timestamp is the current UTC time cut to
        /// milliseconds.
        /// </summary>
        private void PaymentTerminalOnSettlementComplete(DateTime timestamp, long? centerTransactionId, string transactionReference, string settlementId,
            bool wasSuccessful, string resultDetails, PaymentAmount purchase, Currency currency)
        {
            var call = new DataTransferCall()
            {
                Request = new DataTransferRequest()
                {
                    VendorId = "Zenvibex",
                    MessageId = "CreditCardSettlementStatus",
                    Data = JsonHelper.Serialize(new CreditCardSettlementStatus()
                    {
                        timestamp = DateTime.UtcNow.TruncateToMS(),
                        transactionId = centerTransactionId,
                        preauthorizationId = transactionReference,
                        settlementId = settlementId,
                        settlementStatus = wasSuccessful
                            ? CreditCardSettlementStatusEnum.Succeeded
                            : CreditCardSettlementStatusEnum.Failed,
                        resultDetails = resultDetails,
                        amountWithoutVAT = purchase.AmountWithoutVAT,
                        VAT = purchase.VAT,
                        amountVAT = purchase.AmountVAT,
                        amountWithVAT = purchase.AmountWithVAT,
                        currencyCode = currency
                    })
                }
            };

            CommHandlerProvider.Instance.SendAsync(call);
        }
    }
}
