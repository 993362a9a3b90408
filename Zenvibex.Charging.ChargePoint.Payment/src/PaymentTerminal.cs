/*
 * Drives card payments on a terminal through an adapter: it preauthorizes an amount, captures all
 * or part of it as a purchase, or cancels it, and saves each step to a payment-details repository.
 * Every public operation takes one shared lock and retries the adapter call. It reconnects once on
 * a possible connection error and passes failures to one of two handlers. Those handlers update
 * the stored record, raise AlertEvent and, for purchases, SettlementComplete. Preauthorize blocks
 * on a reset event until the adapter's EMV callback hands over the result. Start builds a timer
 * whose passes resend stored failed purchases and cancellations; Stop halts it and makes retries
 * that are running give up.
 */
using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;

using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System.Timers;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    /// <summary>
    /// Methods here nest freely. Public entry points lock _transactionMethodLock and then call
    /// private methods and handlers that lock it again. This works because a C# lock is reentrant
    /// for the thread that already holds it.
    /// </summary>
    public class PaymentTerminal : IPaymentTerminal
    {
        /// <summary>
        /// Class that will communicate with terminal adapter lib.
        /// </summary>
        private IPaymentTerminalAdapter _paymentTerminalAdapter;

        /// <summary>
        /// Instance of repository class that enables payment details CRUD operations.
        /// </summary>
        private IPaymentDetailsRepository _paymentDetailsRepository;

        /// <summary>
        /// Static, so every instance of the class writes through the same logger.
        /// </summary>
        private static ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Id passed to the adapter for the next preauthorization and compared against the id
        /// carried by the EMV callback. Preauthorize increments it in a finally block, so every
        /// call uses up one id whether it succeeds or fails: the first call uses 1 and the second
        /// uses 2, even if the first timed out.
        /// </summary>
        private uint _preauthorizationId = 1;
        /// <summary>
        /// Hand-off slot between the EMV callback and Preauthorize. Preauthorize clears it before
        /// calling the adapter, HandleEmvPreauthorizationEvent fills it, and Preauthorize reads it
        /// once its wait returns.
        /// </summary>
        private PaymentDetails _paymentDetails;
        /// <summary>
        /// Serializes all terminal and repository work in this class, including retry passes run
        /// from the timer thread, so only one transaction talks to the adapter at a time.
        /// </summary>
        private readonly object _transactionMethodLock = new object();
        /// <summary>
        /// Starts unsignalled. HandleEmvPreauthorizationEvent sets it and Preauthorize resets it
        /// before each adapter call. Because it is manual-reset, it stays signalled until that next
        /// Reset.
        /// </summary>
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Supplies the retry budget written into failed records and the interval of the retry
        /// timer.
        /// </summary>
        private PaymentTerminalSettings _paymentTerminalConfig;

        /// <summary>
        /// Set to true if terminal triggered TerminalNotConnected PaymentTerminalException.
        /// This flag is used to prevent endless stream of TerminalNotConnected alert events.
        /// Set to false, when terminal triggered any public method successfully.
        /// </summary>
        private volatile bool _terminalNotConnectedExceptionOccured;

        /// <summary>
        /// Set to true if payment terminal triggered DatabaseError PaymentTerminalException.
        /// This flag is used to prevent endless stream of DatabaseError alert events.
        /// </summary>
        private volatile bool _databaseErrorOccured;

        /// <summary>
        /// Created anew by each Start call, with Retry as its Elapsed handler. Stop dereferences
        /// it, so Start must have run before Stop is called.
        /// </summary>
        private System.Timers.Timer _retryFailedTransactionsTimer;

        /// <summary>
        /// Set to true when executing Stop method, and back to false by Start.
        /// </summary>
        private volatile bool _isStopping = false;

        /// <summary>
        /// This event should be triggered on each error that can have an impact on 
        /// duration or result of preauthorization or purchase transactions.
        /// </summary>
        public event IPaymentTerminal.AlertEventHandler AlertEvent;

        /// <summary>
        /// Event that provides result of ExecutePurchase and RetryExecutePurchase
        /// </summary>
        public event IPaymentTerminal.SettlementCompleteHandler SettlementComplete;

        /// <param name="paymentTerminalAdapter">A class that implements IPaymentTerminalAdapter interface</param>
        public PaymentTerminal(IPaymentTerminalAdapter paymentTerminalAdapter, IPaymentDetailsRepository paymentDetailsRepository,
            PaymentTerminalSettings paymentTerminalConfig)
        {
            // The adapter must be non-null here because it is dereferenced two lines below to
            // subscribe to its event.
            _paymentTerminalAdapter = paymentTerminalAdapter;
            _paymentDetailsRepository = paymentDetailsRepository;
            // This subscription feeds Preauthorize; without it every preauthorization waits the
            // full 60 s and fails. The handler may run on an adapter thread and takes no lock.
            // That matters because Preauthorize holds _transactionMethodLock while it waits, so a
            // handler that locked would block until the wait timed out.
            _paymentTerminalAdapter.EmvPreauthorizationEvent += HandleEmvPreauthorizationEvent;

            _paymentTerminalConfig = paymentTerminalConfig;
        }

        /// <summary>
        /// Starts asynchronous processes of retrying failed transactions.
        /// For terminal without network connection starting and stopping
        /// of this service should be managed by host application.
        /// </summary>
        public void Start()
        {
            _log.Info("Start() executed.");
            // Clearing the flag first lets RetryFailedTransactions and the retry methods do their
            // work again after an earlier Stop.
            _isStopping = false;

            // Builds a fresh timer. The first pass runs one full interval after Start, not
            // immediately.
            SetRetryFailedTransactionsTimer();
        }

        /// <summary>
        /// Stops asynchronous processes of retrying failed transactions.
        /// For terminal without network connection starting and stopping
        /// of this service should be managed by host application.
        /// </summary>
        public void Stop()
        {
            _log.Info("Stop() executed.");
            // Disabling the timer prevents new passes. A pass already running is not interrupted,
            // but it sees _isStopping at its next check and returns.
            _retryFailedTransactionsTimer.Enabled = false;
            _isStopping = true;
        }

        /// <summary>
        /// Tears down and reopens the adapter connection under the transaction lock. Returns false
        /// on any PaymentTerminalException from either step; exceptions of other types are not
        /// caught and reach the caller. Callers use it once per transaction, after a
        /// CouldBeConnectionError, and allow exactly one more adapter attempt when it returns true.
        /// </summary>
        private bool Reconnect()
        {
            lock (_transactionMethodLock)
            {
                _log.Verbose($"Reconnecting...");
                try
                {
                    _paymentTerminalAdapter.DisconnectTerminal();
                    _paymentTerminalAdapter.ConnectTerminal();
                    _log.Verbose($"Reconnecting successful.");
                    return true;
                }
                catch (PaymentTerminalException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Logs the alert at error level and invokes AlertEvent. The id written to the log is
        /// paymentDetailsId when given, else preauthorizationId, else none. With no subscriber the
        /// method returns without logging, so alerts appear in the log only while someone listens
        /// to the event.
        /// </summary>
        private void OnAlertEvent(PaymentTerminalException paymentException, DateTime dateTime, uint? paymentDetailsId, uint? preauthorizationId)
        {
            if (AlertEvent != null)
            {
                if (paymentDetailsId != null)
                {
                    _log.Error($"AlertEvent sent for paymentDetailsId {paymentDetailsId}. {paymentException.ToString()} Timestamp: {dateTime:yyyy-MM-dd HH:mm:ss.fff}");
                }
                else if (preauthorizationId != null)
                {
                    _log.Error($"AlertEvent sent for preauthorizationId {preauthorizationId}. {paymentException.ToString()} Timestamp: {dateTime:yyyy-MM-dd HH:mm:ss.fff}");
                }
                else
                {
                    _log.Error($"AlertEvent sent. {paymentException.ToString()} Timestamp: {dateTime:yyyy-MM-dd HH:mm:ss.fff}");
                }

                AlertEvent.Invoke(paymentException, dateTime);
            }
        }

        /// <summary>
        /// Raises an alert only when the flag actually changes value. A run of TerminalNotConnected
        /// failures therefore produces one alert. The first success afterwards passes false with a
        /// TerminalConnected code and produces one recovery alert. Only one id is forwarded, and
        /// paymentDetailsId takes precedence over preauthorizationId.
        /// </summary>
        private void ChangeTerminalNotConnectedExceptionOccured(bool value, PaymentTerminalException paymentException, uint? paymentDetailsId, uint? preauthorizationId)
        {
            // Trace: false to true alerts, true to true is silent, true to false alerts with the
            // TerminalConnected exception the caller built, and false to false is silent.
            if (value != _terminalNotConnectedExceptionOccured)
            {
                _terminalNotConnectedExceptionOccured = value;

                if (paymentDetailsId != null)
                {
                    OnAlertEvent(paymentException, DateTime.UtcNow, paymentDetailsId, default);
                }
                else
                {
                    OnAlertEvent(paymentException, DateTime.UtcNow, default, preauthorizationId);
                }
            }
        }

        /// <summary>
        /// Same edge-triggered pattern as above, for database errors. Both callers in this class
        /// pass true and nothing assigns false, so only the first DatabaseError in the instance's
        /// life raises an alert. Later ones are only logged by the handlers.
        /// </summary>
        private void ChangeDatabaseErrorOccured(bool value, PaymentTerminalException paymentException, uint? paymentDetailsId, uint? preauthorizationId)
        {
            if (value != _databaseErrorOccured)
            {
                _databaseErrorOccured = value;

                OnAlertEvent(paymentException, DateTime.UtcNow, paymentDetailsId, preauthorizationId);
            }
        }

        /// <summary>
        /// This method changes paymentDetails in database and triggers alert events.
        /// </summary>
        private void HandlePaymentTerminalException(PaymentTerminalException paymentException, PaymentDetails paymentDetails, uint? preauthorizationId)
        {
            // Handler for failures of first-time transactions (Preauthorize,
            // CancelPreauthorization and the ExecutePurchase overloads). paymentDetails is the
            // stored record when one exists and null otherwise; preauthorizationId is used only in
            // alerts. It re-enters the lock its callers already hold.
            lock (_transactionMethodLock)
            {
                _log.Error("HandlePaymentTerminalException started with code " + paymentException.Code.ToString()
                    + ", message: " + paymentException.Message
                    + ", " + $"innerException: {paymentException.InnerException?.ToString()}, paymentDetails: {paymentDetails}, " +
                    $"preauthorizationId: {preauthorizationId}");

                // Each case decides whether the record stays eligible for retry.
                // TerminalNotConnected and PaymentError refill RetriesLeft from settings.
                // TransactionNotRepeated zeroes it and calls RemoveRawData. DatabaseError and
                // unlisted codes leave the record untouched.
                switch (paymentException.Code)
                {
                    // The record is updated before the alert. The alert fires only on the
                    // transition into the not-connected state, so this case stays quiet during a
                    // continuing outage.
                    case PaymentExceptionCode.TerminalNotConnected:
                        if (paymentDetails != null)
                        {
                            paymentDetails.LastErrorType = paymentException.Code;
                            paymentDetails.LastErrorDetails = paymentException.Message;
                            // The budget is refilled rather than decremented. For example, with
                            // NumberOfRetriesForFailedTransactions set to 3, the
                            // retried-transactions handler later allows three PaymentError
                            // failures before it gives the record up.
                            paymentDetails.RetriesLeft = _paymentTerminalConfig.NumberOfRetriesForFailedTransactions;

                            // A failed update is re-handled as DatabaseError and the method
                            // returns, so no not-connected alert is raised for this failure. The
                            // recursion is only one level deep because the DatabaseError case
                            // writes nothing to the repository.
                            if (!_paymentDetailsRepository.Update(paymentDetails))
                            {
                                var dbException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: {paymentDetails.ToString()}", paymentException);
                                HandlePaymentTerminalException(dbException, paymentDetails, null);
                                return;
                            }
                        }

                        ChangeTerminalNotConnectedExceptionOccured(true, paymentException, paymentDetails?.Id, preauthorizationId);

                        break;

                    // Without a stored record, as in every Preauthorize failure, the error can
                    // only be reported, so the case alerts and stops. With a record, the record is
                    // marked for retry and this case raises no alert.
                    case PaymentExceptionCode.PaymentError:
                        if (paymentDetails?.Id == null)
                        {
                            OnAlertEvent(paymentException, DateTime.UtcNow, default, preauthorizationId);
                            break;
                        }

                        paymentDetails.LastErrorType = paymentException.Code;
                        paymentDetails.LastErrorDetails = paymentException.Message;
                        paymentDetails.RetriesLeft = _paymentTerminalConfig.NumberOfRetriesForFailedTransactions;

                        if (!_paymentDetailsRepository.Update(paymentDetails))
                        {
                            var dbException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: {paymentDetails.ToString()}", paymentException);
                            HandlePaymentTerminalException(dbException, paymentDetails, null);
                            return;
                        }

                        break;

                    // The alert goes out before any database work, so it is raised even if the
                    // update below fails.
                    case PaymentExceptionCode.TransactionNotRepeated:

                        OnAlertEvent(paymentException, DateTime.UtcNow, paymentDetails?.Id, preauthorizationId);

                        if (paymentDetails != null)
                        {
                            paymentDetails.LastErrorType = paymentException.Code;
                            paymentDetails.LastErrorDetails = paymentException.Message;
                            // This outcome is final, so the record is closed out: RemoveRawData is
                            // applied and RetriesLeft set to 0, and retry passes have no retries
                            // left to spend on it.
                            paymentDetails.RemoveRawData();
                            paymentDetails.RetriesLeft = 0;

                            if (!_paymentDetailsRepository.Update(paymentDetails))
                            {
                                var dbException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: {paymentDetails.ToString()}", paymentException);
                                HandlePaymentTerminalException(dbException, paymentDetails, null);
                                return;
                            }

                            // Only purchases are reported to SettlementComplete. Records that a
                            // wrong-type check routes here keep their stored type. So calling
                            // CancelPreauthorization, or calling ExecutePurchase a second time, on
                            // a record already typed PURCHASE closes it and reports a failed
                            // settlement.
                            if (paymentDetails.TransactionType == TransactionType.PURCHASE)
                            {
                                PurchaseFailed(paymentDetails);
                            }
                        }

                        break;

                    // Only the flag transition alerts. The record is not touched, since the
                    // repository is what failed.
                    case PaymentExceptionCode.DatabaseError:
                        ChangeDatabaseErrorOccured(true, paymentException, paymentDetails?.Id, preauthorizationId);

                        break;
                    // Any code without a case of its own is wrapped as TransactionNotRepeated for
                    // the alert only, with the original as inner exception. The stored record is
                    // left as it was.
                    default:
                        var eEx = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated, $"PaymentExceptionCode {paymentException.Code} is not handled!",
                            paymentException);
                        OnAlertEvent(eEx, DateTime.UtcNow, paymentDetails?.Id, preauthorizationId);

                        break;
                }
            }
        }

        /// <summary>
        /// Method for authorization (reserving) specific amount and then storing that amount in database
        /// and returning that amount.
        /// Preauthorization id starts with 1 and is increasing with each next preauthorization attempt.
        /// </summary>
        /// <param name="amount">Amount.</param>
        public PaymentDetails Preauthorize(PaymentAmount amount, Currency currency)
        {
            // Holds the transaction lock for the whole call, including the wait of up to 60 s for
            // the callback, so cancellations, purchases and retry passes queue behind it. Failures
            // are not thrown. They come back as a new, unstored PaymentDetails with
            // PreauthorizationStatus Failed, after the handler has dealt with the alert.
            lock (_transactionMethodLock)
            {
                try
                {
                    _log.Verbose($"Preauthorization started with amount {amount.IntAmountWithVAT} {currency} (preauthorizationId={_preauthorizationId}).");

                    // Attempt scheme shared with the cancel and purchase methods. Failures of
                    // attempts 1 and 2 are retried silently whatever their code, and only the
                    // third failure is examined. A CouldBeConnectionError then triggers one
                    // Reconnect and, if that works, a fourth attempt; any other code fails the
                    // call. The adapter is therefore called at most four times.
                    const int attempts = 3;
                    bool retry = false;

                    PaymentTerminalException newPaymentException;

                    // The terminal triggers the HandleEmvPreauthorizationEvent method, where we
                    // write to the local _paymentDetails, possibly before
                    // PaymentTerminalAdapter.Preauthorize returns.
                    // As it is difficult to test if this HandleEmvPreauthorizationEvent is connected correctly,
                    // we inserted checks in this method.
                    _paymentDetails = null;
                    // Reset must come before the adapter call and WaitOne, or a Set left over from
                    // a previous preauthorization would let WaitOne return at once with stale or
                    // null details.
                    _manualResetEvent.Reset();

                    // The non-short-circuit | only combines the two conditions. Once retry is
                    // true, the loop keeps going past i = 3, which is how the fourth attempt
                    // happens. It cannot spin further, because after a failed fourth attempt every
                    // branch in the catch returns.
                    for (uint i = 0; (i < attempts) | retry;)
                    {
                        try
                        {
                            i++;
                            // Every attempt reuses the same _preauthorizationId, so a callback for
                            // any of them passes the id check in the handler.
                            _paymentTerminalAdapter.Preauthorize(_preauthorizationId, amount.IntAmountWithVAT, currency);
                            break;
                        }
                        catch (PaymentTerminalException paymentException)
                        {
                            // Trace: attempt 1 throws with i = 1 and continues; attempt 2 throws
                            // with i = 2 and continues; attempt 3 throws with i = 3, and its code
                            // is inspected below.
                            if (i < attempts)
                            {
                                continue;
                            }

                            else if (paymentException.Code == PaymentExceptionCode.CouldBeConnectionError)
                            {
                                // retry is true only on the attempt after a successful reconnect.
                                // A second CouldBeConnectionError is therefore downgraded to
                                // PaymentError instead of reconnecting again.
                                if (retry)
                                {
                                    _log.Verbose($"CouldBeConnectionError encountered second time. Treat like PaymentError. (preauthorizationId={_preauthorizationId})");

                                    newPaymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                                        $"CouldBeConnectionError encountered second time. Treat like PaymentError. (preauthorizationId={_preauthorizationId})",
                                        paymentException);
                                    // No record exists yet during a preauthorization, so the
                                    // handler can only raise the alert.
                                    HandlePaymentTerminalException(newPaymentException, null, _preauthorizationId);

                                    return new PaymentDetails
                                    {
                                        PreauthorizationStatus = PreauthorizationStatus.Failed,
                                        LastErrorType = PaymentExceptionCode.PaymentError,
                                        LastErrorDetails = "Could be connection error."
                                    };
                                }

                                _log.Verbose($"CouldBeConnectionError encountered first time. Try to reconnect terminal. (preauthorizationId={_preauthorizationId})");

                                // A successful reconnect allows exactly one more attempt. The
                                // continue re-enters the loop with i = 4, which is kept running by
                                // retry.
                                if (Reconnect())
                                {
                                    retry = true;
                                    continue;
                                }

                                newPaymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalNotConnected,
                                    $"Reconnect did not succeed the first time for preauthorizationId={_preauthorizationId}.",
                                    paymentException);
                                // Reported as TerminalNotConnected, which alerts only on the first
                                // such failure in a row and clears on the next successful
                                // transaction.
                                HandlePaymentTerminalException(newPaymentException, null, _preauthorizationId);

                                return new PaymentDetails
                                {
                                    PreauthorizationStatus = PreauthorizationStatus.Failed,
                                    LastErrorType = PaymentExceptionCode.TerminalNotConnected,
                                    LastErrorDetails = "Reconnect did not succeed."
                                };
                            }
                            else
                            {
                                // Any other code after the third attempt is passed to the handler
                                // unchanged and echoed in the returned details.
                                HandlePaymentTerminalException(paymentException, null, _preauthorizationId);

                                return new PaymentDetails
                                {
                                    PreauthorizationStatus = PreauthorizationStatus.Failed,
                                    LastErrorType = paymentException.Code,
                                    LastErrorDetails = paymentException.Message
                                };
                            }
                        }
                    }

                    //Reserving 1 minute to wait for event to happen.
                    const int msReservedForEventTimeout = 60000;

                    // Blocks while still holding the lock; only the lock-free callback can release
                    // it early. WaitOne returns false only when 60000 ms pass without a Set.
                    if (_manualResetEvent.WaitOne(msReservedForEventTimeout) == false)
                    {
                        /*The event did not happen. Possible reasons:
                         * 
                         * - an error occurred in HandleEmvPreauthorizationEvent
                         * 
                         * OR
                         * 
                         * - the connection to the terminal was lost.
                         * 
                         */
                        newPaymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                            $"After {msReservedForEventTimeout} ms preauthorization emv callback event was not encountered for preauthorizationId {_preauthorizationId}. " +
                            "This could be because error occurred in HandleEmvPreauthorizationEvent method OR ethernet cable was disconnected.");
                        // Handled as PaymentError with no record, so the handler only raises an
                        // alert.
                        HandlePaymentTerminalException(newPaymentException, null, _preauthorizationId);

                        return new PaymentDetails
                        {
                            PreauthorizationStatus = PreauthorizationStatus.Failed,
                            LastErrorType = newPaymentException.Code,
                            LastErrorDetails = "Connection problem or error in code."
                        };
                    }
                    else
                    {
                        // A signalled wait that left the slot empty is reported as
                        // TransactionNotRepeated. With no stored record, the handler raises its
                        // alert and nothing is written.
                        if (_paymentDetails == null)
                        {
                            newPaymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                            "_paymentDetails are null (HandleEmvPreauthorizationEvent did not rewrite it).");
                            HandlePaymentTerminalException(newPaymentException, null, _preauthorizationId);

                            return new PaymentDetails
                            {
                                PreauthorizationStatus = PreauthorizationStatus.Failed,
                                LastErrorType = newPaymentException.Code,
                                LastErrorDetails = "Missing payment details."
                            };
                        }
                        else
                        {
                            _log.Verbose($"Preauthorization with amount {amount.AmountWithVAT} {currency} was executed with " +
                                $"status {_paymentDetails.PreauthorizationStatus} (preauthorizationId={_preauthorizationId}).");

                            // Amount and currency come from the caller, not from the callback, so
                            // the stored record holds the requested amount object, including its
                            // VAT-inclusive value.
                            _paymentDetails.Preauthorization = amount;
                            _paymentDetails.Currency = currency;

                            // Canceled and CardNotPresented results are returned without being
                            // stored. They get no database Id and cannot later be captured or
                            // cancelled by id. Every other status is written, including DataError,
                            // which the callback hands over as well.
                            if (_paymentDetails.PreauthorizationStatus != PreauthorizationStatus.Canceled &&
                                _paymentDetails.PreauthorizationStatus != PreauthorizationStatus.CardNotPresented)
                            {
                                try
                                {
                                    // Create returns the stored record. It replaces the local one
                                    // so that the caller receives the database Id.
                                    _paymentDetails = _paymentDetailsRepository.Create(_paymentDetails);
                                    _log.Verbose($"Preauthorization with amount {amount.AmountWithVAT} {currency} " +
                                        $"was successfully written to database with paymentDetailsId {_paymentDetails.Id} (preauthorizationId={_preauthorizationId}).");
                                }
                                catch (Exception ex)
                                {
                                    newPaymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                                    $"Failed to write to database paymentDetails: {_paymentDetails.ToString()}", ex);

                                    // A DatabaseError alert is raised only if none was raised
                                    // before. The caller then gets the callback's details, which
                                    // were never stored and carry no database Id.
                                    HandlePaymentTerminalException(newPaymentException, null, _preauthorizationId);

                                    return _paymentDetails;
                                }
                            }

                            // Reached for every signalled result that has details, whether stored
                            // or not. It clears the not-connected flag and raises the recovery
                            // alert only if an earlier failure had set it.
                            newPaymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalConnected,
                                "Preauthorize was successful. Terminal is again connected.");
                            ChangeTerminalNotConnectedExceptionOccured(false, newPaymentException, null, _preauthorizationId);

                            return _paymentDetails;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including the early returns for failures, so the next
                    // call never reuses an id whose callback might still arrive. Such a late
                    // callback is then dropped by the id check in HandleEmvPreauthorizationEvent.
                    _preauthorizationId++;
                }
            }
        }

        /// <summary>
        /// Payment terminal emv callback events should be handled here.
        /// </summary>
        private void HandleEmvPreauthorizationEvent(PaymentDetails paymentDetails)
        {
            // Runs on the adapter's thread while Preauthorize waits, and takes no lock. Null
            // details raise an alert and leave Preauthorize waiting until its timeout.
            // CardNotPresented and DataError raise an alert and still complete the hand-off,
            // skipping the id check. Any other status is handed off only when its
            // PreauthorizationId equals the current _preauthorizationId.
            PaymentTerminalException eEx;

            if (paymentDetails == null)
            {
                eEx = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated, "Event has been triggered without PaymentDetails");
                OnAlertEvent(eEx, DateTime.UtcNow, null, _preauthorizationId);
                return;
            }
            else
            {
                _log.Verbose("HandleEmvPreauthorizationEvent raised with " + paymentDetails.ToString());

                if (paymentDetails.PreauthorizationStatus == PreauthorizationStatus.CardNotPresented)
                {
                    eEx = new PaymentTerminalException(PaymentExceptionCode.DeclinedByCardholder,
                        $"Card was not presented to the terminal (preauthorization was not made for preauthorizationId {_preauthorizationId}).");
                    OnAlertEvent(eEx, DateTime.UtcNow, null, _preauthorizationId);
                }
                else if (paymentDetails.PreauthorizationStatus == PreauthorizationStatus.DataError)
                {
                    eEx = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                        "DataError occured: We wanted to get essential parameter and failed. Possibly preauthorizationId was not present (or corrupt) in EMVevent callback.");
                    OnAlertEvent(eEx, DateTime.UtcNow, null, _preauthorizationId);
                }
                else if (_preauthorizationId != paymentDetails.PreauthorizationId)
                {
                    // In this case do not set values to _paymentDetails
                    _log.Verbose("Event was triggered for preauthorizationId {0}, but waiting for preauthorizationId {1} ",
                        paymentDetails.PreauthorizationId, _preauthorizationId);
                    // Example: while Preauthorize waits for id 5, a callback for id 4 with any
                    // status other than the two above is logged and dropped, and the wait for id 5
                    // continues.
                    return;
                }
            }

            // The value is assigned before Set because Preauthorize reads _paymentDetails as soon
            // as WaitOne returns. Reversing these two lines could let it read the slot before it
            // is filled.
            _paymentDetails = paymentDetails;
            _manualResetEvent.Set();

        }

        /// <summary>
        /// Cancels a stored preauthorization found by database id. A missing record becomes a
        /// DatabaseError with no record attached, which alerts only if no database error has been
        /// alerted before.
        /// </summary>
        public void CancelPreauthorization(uint paymentDetailsId)
        {
            lock (_transactionMethodLock)
            {
                _log.Verbose($"CancelPreauthorization started with paymentDetailsId {paymentDetailsId}");

                var paymentDetails = _paymentDetailsRepository.Get(paymentDetailsId);

                if (paymentDetails == null)
                {
                    var paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Could not find paymentDetails with id {paymentDetailsId}");

                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                CancelPreauthorization(paymentDetails);
            }

        }

        /// <summary>
        /// Same as the id overload, but looks the record up by transaction reference. A given
        /// centerTransactionId overwrites the stored one in memory. It reaches the database with
        /// the private method's first Update, and is not saved if that method returns early for an
        /// already cancelled record.
        /// </summary>
        public void CancelPreauthorization(string transactionReference, long? centerTransactionId = null)
        {
            lock (_transactionMethodLock)
            {
                _log.Verbose("CancelPreauthorization started with transactionRef " + transactionReference);

                var paymentDetails = _paymentDetailsRepository.Get(transactionReference);

                if (paymentDetails == null)
                {
                    var paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                        "Could not find paymentDetails with transactionRef " + transactionReference);

                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                if (centerTransactionId != null)
                {
                    paymentDetails.CenterTransactionId = centerTransactionId;
                }

                CancelPreauthorization(paymentDetails);
            }
        }

        /// <summary>
        /// Method for cancelling (returning) previously preauthorized amount and change value of paymentDetails in database.
        /// </summary>
        /// <param name="paymentDetails">Payment details from database that has transactionType with value TransactionType.PREAUTHORIZATION.</param>
        private void CancelPreauthorization(PaymentDetails paymentDetails)
        {
            // Expects a record loaded from the repository. A record already typed
            // CANCELPREAUTHORIZATION is left alone with no alert, so a repeated cancel request
            // does nothing.
            lock (_transactionMethodLock)
            {
                PaymentTerminalException paymentException;

                if (paymentDetails.TransactionType == TransactionType.CANCELPREAUTHORIZATION)
                {
                    return;
                }
                else if (paymentDetails.TransactionType != TransactionType.PREAUTHORIZATION)
                {
                    // Any other type, such as PURCHASE, is refused through TransactionNotRepeated.
                    // The handler then closes the record for retry and, for PURCHASE, reports a
                    // failed settlement.
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                        $"Cannot execute CancelPreauthorization on transactionType: {paymentDetails.TransactionType} for paymentDetailsId {paymentDetails.Id}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                // The record is switched to CANCELPREAUTHORIZATION and saved before the terminal
                // is asked. If the terminal call then fails, the handler refills RetriesLeft on a
                // record whose type already sends it to RetryCancelPreauthorization in a retry
                // pass. If this save fails, the terminal is never called.
                paymentDetails.TransactionExecutedDateTime = DateTime.UtcNow;
                paymentDetails.TransactionType = TransactionType.CANCELPREAUTHORIZATION;

                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: " +
                        $"{paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                // Same three-attempt, single-reconnect scheme as Preauthorize, so there are at
                // most four adapter calls.
                const int attempts = 3;
                bool retry = false;

                for (int i = 0; (i < attempts) | retry;)
                {
                    try
                    {
                        i++;
                        _paymentTerminalAdapter.CancelPreauthorization(paymentDetails);
                        break;
                    }
                    catch (PaymentTerminalException paymentException2)
                    {
                        if (i < attempts)
                        {
                            continue;
                        }

                        else if (paymentException2.Code == PaymentExceptionCode.CouldBeConnectionError)
                        {
                            // A second CouldBeConnectionError after a reconnect is treated as
                            // PaymentError, which leaves the record marked for retry.
                            if (retry)
                            {
                                _log.Verbose($"CouldBeConnectionError encountered second time. Treat like PaymentError. PaymentDetailsId: {paymentDetails.Id}");

                                paymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                                    $"CouldBeConnectionError encountered second time." +
                                    $"Treat like PaymentError. (paymentDetailsId ={paymentDetails.Id})",
                                    paymentException2);
                                HandlePaymentTerminalException(paymentException, paymentDetails, null);
                                return;
                            }

                            _log.Verbose($"CouldBeConnectionError encountered first time. Try to reconnect terminal. PaymentDetailsId: {paymentDetails.Id}");

                            if (Reconnect())
                            {
                                retry = true;
                                continue;
                            }

                            paymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalNotConnected,
                                $"Reconnect did not succeed the first time for PaymentDetailsId {paymentDetails.Id}.",
                                paymentException2);
                            HandlePaymentTerminalException(paymentException, paymentDetails, null);
                            return;
                        }
                        else
                        {
                            // Other codes reach the handler unchanged, together with the record.
                            // PaymentError and TerminalNotConnected leave it marked for retry;
                            // TransactionNotRepeated closes it.
                            HandlePaymentTerminalException(paymentException2, paymentDetails, null);
                            return;
                        }
                    }
                }

                _log.Verbose($"CancelPreathorization with paymentDetailsId {paymentDetails.Id} was successful.");

                // Once the terminal has confirmed, RemoveRawData is applied and the record saved;
                // RetriesLeft is not changed on this path.
                paymentDetails.RemoveRawData();

                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: " +
                        $"{paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                // Clears the not-connected flag and raises one recovery alert if a previous
                // failure had set it.
                paymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalConnected,
                    $"CancelPreauthorization with id {paymentDetails.Id} was successful. Terminal is again connected.");
                ChangeTerminalNotConnectedExceptionOccured(false, paymentException, paymentDetails.Id, null);
            }

        }

        /// <summary>
        /// Method for retrying failed CancelPreauthorization transaction. Used by RetryFailedTransactions method.
        /// </summary>
        /// <param name="failedTransaction">Payment details from database that have transactionType with value 
        /// TransactionType.CANCELPREAUTHORIZATION.</param>
        private void RetryCancelPreauthorization(PaymentDetails failedTransaction)
        {
            // Resends a cancel for a record that an earlier attempt left marked for retry. There
            // are no silent repeats here: one adapter call, plus one more only after a
            // CouldBeConnectionError and a successful Reconnect. Errors go to the
            // retried-transactions handler, which spends RetriesLeft instead of refilling it.
            lock (_transactionMethodLock)
            {
                _log.Verbose($"RetryCancelPreauthorization started with paymentDetailsId {failedTransaction.Id}");

                bool retry = false;

                // In a do-while, continue jumps to the while (retry) test. After a successful
                // reconnect retry is true, so the call is made exactly once more; otherwise break
                // or return leaves the loop.
                do
                {
                    try
                    {
                        _paymentTerminalAdapter.CancelPreauthorization(failedTransaction);
                        break;
                    }
                    catch (PaymentTerminalException paymentException)
                    {
                        // Once Stop has been called, an error returns at once, without
                        // reconnecting or recording anything. The record keeps its retry state for
                        // a pass after the next Start.
                        if (_isStopping)
                        {
                            return;
                        }

                        if (paymentException.Code == PaymentExceptionCode.CouldBeConnectionError)
                        {
                            if (retry)
                            {
                                _log.Verbose($"CouldBeConnectionError encountered second time. Treat like PaymentError. PaymentDetailsId: {failedTransaction.Id}");

                                var newPaymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                                    $"CouldBeConnectionError encountered second time." +
                                    $"Treat like PaymentError. (paymentDetailsId ={failedTransaction.Id})",
                                    paymentException);
                                HandlePaymentTerminalExceptionForRetriedTransactions(newPaymentException, failedTransaction);
                                return;
                            }

                            _log.Verbose($"CouldBeConnectionError encountered first time. Try to reconnect terminal. PaymentDetailsId: {failedTransaction.Id}");

                            if (Reconnect())
                            {
                                retry = true;
                                continue;
                            }

                            var paymentException2 = new PaymentTerminalException(PaymentExceptionCode.TerminalNotConnected,
                                $"Reconnect did not succeed the first time for PaymentDetailsId {failedTransaction.Id}.",
                                paymentException);
                            HandlePaymentTerminalExceptionForRetriedTransactions(paymentException2, failedTransaction);
                            return;
                        }
                        else
                        {
                            HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, failedTransaction);
                            return;
                        }
                    }
                } while (retry);

                // If Stop came during the terminal call, the method returns here, before the
                // record is written.
                if (_isStopping)
                {
                    return;
                }

                _log.Verbose($"RetryCancelPreathorization with paymentDetailsId {failedTransaction.Id} was successful.");

                // RetriesLeft is set to 0 and LastRetryTime stamped, so the stored record shows no
                // retries remaining.
                failedTransaction.RemoveRawData();
                failedTransaction.LastRetryTime = DateTime.UtcNow;
                failedTransaction.RetriesLeft = 0;

                // A failed save goes to the retried handler as DatabaseError. The database then
                // still holds the record's old retry state.
                if (!_paymentDetailsRepository.Update(failedTransaction))
                {
                    var paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                        $"Failed to update database: {failedTransaction.ToString()}");
                    HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, failedTransaction);
                    return;
                }

                // Recovery alert, raised only if the terminal had been flagged as not connected.
                var newPaymentException2 = new PaymentTerminalException(PaymentExceptionCode.TerminalConnected,
                    $"RetryCancelPreauthorization with id {failedTransaction.Id} was successful. Terminal is again connected.");
                ChangeTerminalNotConnectedExceptionOccured(false, newPaymentException2, failedTransaction.Id, null);
            }
        }

        /// <summary>
        /// Method for executing transaction (of specific amount) and storing that amount to the database.
        /// </summary>
        /// <param name="id">Id of payment details in payment details table.</param>
        public void ExecutePurchase(uint id)
        {
            // Captures the full preauthorized amount of the record with this id. The record must
            // still be PREAUTHORIZATION. A missing record is reported as DatabaseError and any
            // other type as TransactionNotRepeated, so a second call for an already purchased
            // record closes it and reports a failed settlement.
            lock (_transactionMethodLock)
            {
                _log.Verbose($"ExecutePurchase started with paymentDetailsId {id}");

                var paymentDetails = _paymentDetailsRepository.Get(id);
                PaymentTerminalException paymentException;

                if (paymentDetails == null)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Could not find paymentDetails with id {id}");

                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }
                else if (paymentDetails.TransactionType != TransactionType.PREAUTHORIZATION)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                        $"Cannot execute ExecutePurchase on transactionType: {paymentDetails.TransactionType} for paymentDetailsId {paymentDetails.Id}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);

                    return;
                }

                // Type, time and Purchase amount are saved before the terminal call. A terminal
                // failure then leaves a PURCHASE record, which the handler marks for retry and
                // which RetryFailedTransactions later sends to RetryExecutePurchase.
                paymentDetails.TransactionExecutedDateTime = DateTime.UtcNow;
                paymentDetails.TransactionType = TransactionType.PURCHASE;
                paymentDetails.Purchase = paymentDetails.Preauthorization;

                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: " +
                        $"{paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                ExecutePurchase(paymentDetails);
            }
        }

        /// <summary>
        /// Method for executing transaction and storing the specific amount to the database.
        /// </summary>
        /// <param name="paymentDetails">Payment details from database that has transactionType with value TransactionType.PREAUTHORIZATION.</param>
        private void ExecutePurchase(PaymentDetails paymentDetails)
        {
            // Sends an already saved PURCHASE record to the terminal with the same attempt scheme
            // as Preauthorize, so there are at most four adapter calls. Failures go to
            // HandlePaymentTerminalException together with the record.
            lock (_transactionMethodLock)
            {
                PaymentTerminalException paymentException;

                const int attempts = 3;
                bool retry = false;

                for (int i = 0; (i < attempts) | retry;)
                {
                    try
                    {
                        i++;
                        _paymentTerminalAdapter.ExecutePurchase(paymentDetails);
                        break;
                    }
                    catch (PaymentTerminalException paymentException2)
                    {
                        if (i < attempts)
                        {
                            continue;
                        }

                        else if (paymentException2.Code == PaymentExceptionCode.CouldBeConnectionError)
                        {
                            // retry is set only after a successful reconnect, so this branch
                            // downgrades a repeated CouldBeConnectionError to PaymentError.
                            if (retry)
                            {
                                _log.Verbose($"CouldBeConnectionError encountered second time. Treat like PaymentError. PaymentDetailsId: {paymentDetails.Id}");

                                paymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                                    $"CouldBeConnectionError encountered second time." +
                                    $"Treat like PaymentError. (paymentDetailsId ={paymentDetails.Id})",
                                    paymentException2);
                                HandlePaymentTerminalException(paymentException, paymentDetails, null);
                                return;
                            }

                            _log.Verbose($"CouldBeConnectionError encountered first time. Try to reconnect terminal. PaymentDetailsId: {paymentDetails.Id}");

                            if (Reconnect())
                            {
                                retry = true;
                                continue;
                            }

                            paymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalNotConnected,
                                $"Reconnect did not succeed the first time for PaymentDetailsId {paymentDetails.Id}.",
                                paymentException2);
                            HandlePaymentTerminalException(paymentException, paymentDetails, null);
                            return;
                        }
                        else
                        {
                            HandlePaymentTerminalException(paymentException2, paymentDetails, null);
                            return;
                        }
                    }
                }

                _log.Verbose("Execute purchase with paymentDetailsId {0} and amount {1} {2} was successful.",
                    paymentDetails.Id, paymentDetails.Purchase, paymentDetails.Currency);

                // SettlementComplete is raised before RemoveRawData and the final save, so
                // listeners hear of success even when that save then fails with a DatabaseError.
                PurchaseSuccessful(paymentDetails);

                paymentDetails.RemoveRawData();

                // A failed save here leaves the stored record without the RemoveRawData change;
                // the terminal charge itself has already gone through.
                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: " +
                        $"{paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                // Recovery alert, raised only if the not-connected flag was set.
                paymentException = new PaymentTerminalException(PaymentExceptionCode.TerminalConnected,
                    $"ExecutePurchase with id {paymentDetails.Id} was successful. Terminal is again connected.");
                ChangeTerminalNotConnectedExceptionOccured(false, paymentException, paymentDetails.Id, null);
            }
        }


        /// <summary>
        /// Method for executing transaction and storing that amount to the database.
        /// Transaction can be executed with simple amount not from the specific payment details.
        /// </summary>
        /// <param name="transactionReference">Transaction reference of payment details from database.</param>
        /// <param name="centerTransactionId">CenterTransactionId of payment details from database.</param>
        /// <param name="amount">Required amount. If this parameter is null, full preauthorized amount is executed.</param>
        public void ExecutePurchase(string transactionReference, long centerTransactionId, PaymentAmount amount = null)
        {
            // Captures by transaction reference and records centerTransactionId on the record. A
            // null amount captures the full preauthorization, zero becomes a cancellation, and
            // anything above the preauthorized amount is capped to it.
            lock (_transactionMethodLock)
            {
                if (amount == null)
                {
                    _log.Verbose("ExecutePurchase started with transactionRef " + transactionReference + " for full preauthorization amount");
                }
                else
                {
                    _log.Verbose($"ExecutePurchase started with transactionRef {transactionReference} and amount {amount.IntAmountWithVAT}.");
                }

                var paymentDetails = _paymentDetailsRepository.Get(transactionReference);
                PaymentTerminalException paymentException;

                if (paymentDetails == null)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                        "Could not find paymentDetails with transactionRef " + transactionReference);
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }
                else if (paymentDetails.TransactionType != TransactionType.PREAUTHORIZATION)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                        $"Cannot execute ExecutePurchase on transactionType: {paymentDetails.TransactionType} for transactionRef {transactionReference}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);

                    return;
                }

                // Set before the zero-amount branch so that the cancellation also carries this id
                // when it is saved.
                paymentDetails.CenterTransactionId = centerTransactionId;

                // Zero is compared on IntAmountWithVAT. CancelPreauthorization then receives a
                // record already checked to be PREAUTHORIZATION, and cancels it.
                if (amount != null && amount.IntAmountWithVAT == 0)
                {
                    CancelPreauthorization(paymentDetails);
                    return;
                }

                paymentDetails.TransactionExecutedDateTime = DateTime.UtcNow;
                paymentDetails.TransactionType = TransactionType.PURCHASE;

                // Worked example with a preauthorization of 5000: an amount of 7000 makes Purchase
                // the preauthorization object (5000); 3000 makes Purchase the given 3000; null
                // gives 5000. An amount equal to the preauthorization keeps the caller's object.
                if (amount == null || amount.IntAmountWithVAT > paymentDetails.Preauthorization.IntAmountWithVAT)
                {
                    paymentDetails.Purchase = paymentDetails.Preauthorization;
                }
                else
                {
                    paymentDetails.Purchase = amount;
                }

                // Saved before the terminal call so that a failed capture stays on record as a
                // PURCHASE for the retry pass.
                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                        $"Failed to update database with paymentDetails: {paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                ExecutePurchase(paymentDetails);
            }
        }

        /// <summary>
        /// Method for executing transaction and storing the specific amount to the database.
        /// </summary>
        /// <param name="id">Id of payment details in payment details table.</param>
        /// <param name="amount">Amount of money charged from preauthorization transaction.</param>
        public void ExecutePurchase(uint id, PaymentAmount amount)
        {
            // Like the reference overload, but by id and with a required amount. amount must not
            // be null because it is read at once for logging.
            lock (_transactionMethodLock)
            {
                _log.Verbose($"ExecutePurchase started with paymentDetailsId {id} and amount {amount.IntAmountWithVAT}.");

                // Zero is checked before the record is loaded, so a zero capture goes straight to
                // CancelPreauthorization(id), which does its own lookup and type checks.
                if (amount.IntAmountWithVAT == 0)
                {
                    CancelPreauthorization(id);
                    return;
                }

                var paymentDetails = _paymentDetailsRepository.Get(id);
                PaymentTerminalException paymentException;

                if (paymentDetails == null)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Could not find paymentDetails with id {id}");

                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }
                else if (paymentDetails.TransactionType != TransactionType.PREAUTHORIZATION)
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                        $"Cannot execute ExecutePurchase on transactionType: {paymentDetails.TransactionType} for paymentDetailsId {paymentDetails.Id}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);

                    return;
                }

                paymentDetails.TransactionExecutedDateTime = DateTime.UtcNow;
                paymentDetails.TransactionType = TransactionType.PURCHASE;

                // Capped as in the reference overload: an amount above the preauthorization's
                // IntAmountWithVAT is replaced by the preauthorization itself.
                if (amount.IntAmountWithVAT > paymentDetails.Preauthorization.IntAmountWithVAT)
                {
                    paymentDetails.Purchase = paymentDetails.Preauthorization;
                }
                else
                {
                    paymentDetails.Purchase = amount;
                }

                if (!_paymentDetailsRepository.Update(paymentDetails))
                {
                    paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError, $"Failed to update database with paymentDetails: " +
                        $"{paymentDetails.ToString()}");
                    HandlePaymentTerminalException(paymentException, paymentDetails, null);
                    return;
                }

                ExecutePurchase(paymentDetails);
            }
        }

        /// <summary>
        /// Reports a completed capture to SettlementComplete with success true and an empty reason.
        /// TransactionReference fills both reference arguments. Without subscribers nothing
        /// happens.
        /// </summary>
        private void PurchaseSuccessful(PaymentDetails paymentDetails)
        {
            SettlementComplete?.Invoke(
                DateTime.UtcNow,
                paymentDetails.CenterTransactionId,
                paymentDetails.TransactionReference,
                paymentDetails.TransactionReference,
                true,
                "",
                paymentDetails.Purchase,
                paymentDetails.Currency
                );
        }

        /// <summary>
        /// Builds the reason from LastErrorType, adding ": " and LastErrorDetails when present. For
        /// example, PaymentError with details "x" gives "PaymentError: x", and with null details it
        /// is just "PaymentError". The amount reported is Purchase, which the capture methods set
        /// before the terminal call.
        /// </summary>
        private void PurchaseFailed(PaymentDetails paymentDetails)
        {
            string reason = paymentDetails.LastErrorType.ToString();

            if (paymentDetails.LastErrorDetails != null)
            {
                reason += ": " + paymentDetails.LastErrorDetails;
            }

            SettlementComplete?.Invoke(
                DateTime.UtcNow,
                paymentDetails.CenterTransactionId,
                paymentDetails.TransactionReference,
                paymentDetails.TransactionReference,
                false,
                reason,
                paymentDetails.Purchase,
                paymentDetails.Currency
                );
        }

        /// <summary>
        /// Method for retrying failed ExecutePurchase transaction. Used by RetryFailedTransactions method.
        /// </summary>
        /// <param name="failedTransaction">Payment details from database that have transactionType with value 
        /// TransactionType.PURCHASE.</param>
        private void RetryExecutePurchase(PaymentDetails failedTransaction)
        {
            // Same scheme as RetryCancelPreauthorization, for PURCHASE records: one call, plus one
            // more after a successful reconnect. On success it saves the record before notifying
            // SettlementComplete, the opposite order from the first-time purchase, so a failed
            // save here sends no success notice.
            lock (_transactionMethodLock)
            {
                _log.Verbose($"RetryExecutePurchase started with paymentDetailsId {failedTransaction.Id}");

                bool retry = false;

                do
                {
                    try
                    {
                        _paymentTerminalAdapter.ExecutePurchase(failedTransaction);
                        break;
                    }
                    catch (PaymentTerminalException paymentException)
                    {
                        // After Stop, an error returns without reconnecting or touching the
                        // record.
                        if (_isStopping)
                        {
                            return;
                        }

                        if (paymentException.Code == PaymentExceptionCode.CouldBeConnectionError)
                        {
                            if (retry)
                            {
                                _log.Verbose($"CouldBeConnectionError encountered second time. Treat like PaymentError. PaymentDetailsId: {failedTransaction.Id}");

                                var newPaymentException = new PaymentTerminalException(PaymentExceptionCode.PaymentError,
                                    $"CouldBeConnectionError encountered second time." +
                                    $"Treat like PaymentError. (paymentDetailsId ={failedTransaction.Id})",
                                    paymentException);
                                HandlePaymentTerminalExceptionForRetriedTransactions(newPaymentException, failedTransaction);
                                return;
                            }

                            _log.Verbose($"CouldBeConnectionError encountered first time. Try to reconnect terminal. PaymentDetailsId: {failedTransaction.Id}");

                            if (Reconnect())
                            {
                                retry = true;
                                continue;
                            }

                            var paymentException2 = new PaymentTerminalException(PaymentExceptionCode.TerminalNotConnected,
                                $"Reconnect did not succeed the first time for PaymentDetailsId {failedTransaction.Id}.",
                                paymentException);
                            HandlePaymentTerminalExceptionForRetriedTransactions(paymentException2, failedTransaction);
                            return;
                        }
                        else
                        {
                            HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, failedTransaction);
                            return;
                        }
                    }
                } while (retry);

                // If Stop came during the terminal call, nothing is saved and no settlement is
                // reported.
                if (_isStopping)
                {
                    return;
                }

                _log.Verbose("RetryExecutePurchase with paymentDetailsId {0} was successful.",
                    failedTransaction.Id);

                failedTransaction.RemoveRawData();
                failedTransaction.LastRetryTime = DateTime.UtcNow;
                // RetriesLeft is set to 0 and LastRetryTime stamped, so the saved record shows no
                // retries remaining.
                failedTransaction.RetriesLeft = 0;

                if (!_paymentDetailsRepository.Update(failedTransaction))
                {
                    var paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                        $"Failed to update database with paymentDetails: {failedTransaction.ToString()}");
                    HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, failedTransaction);
                    return;
                }

                //Payment was successful, notify whoever started transaction.
                PurchaseSuccessful(failedTransaction);

                var newPaymentException2 = new PaymentTerminalException(PaymentExceptionCode.TerminalConnected,
                    $"RetryExecutePurchase with id {failedTransaction.Id} was successful. Terminal is again connected.");
                ChangeTerminalNotConnectedExceptionOccured(false, newPaymentException2, failedTransaction.Id, null);
            }
        }

        /// <summary>
        /// This method changes paymentDetails in database and triggers alert events.
        /// </summary>
        private void HandlePaymentTerminalExceptionForRetriedTransactions(PaymentTerminalException paymentException, PaymentDetails failedTransaction)
        {
            // Counterpart of HandlePaymentTerminalException for retry passes. Instead of refilling
            // the retry budget it spends it: TerminalNotConnected only stamps the attempt,
            // PaymentError uses one retry, and TransactionNotRepeated closes the record.
            // failedTransaction is null when the failure belongs to no record, as with the failed
            // list query.
            lock (_transactionMethodLock)
            {
                _log.Error("HandlePaymentTerminalExceptionForRetriedTransactions started with code " + paymentException.Code.ToString()
                    + ", message: " + paymentException.Message
                    + ", " + $"innerException: {paymentException.InnerException?.ToString()}, paymentDetailsId: {failedTransaction?.Id}"
                    );

                PaymentTerminalException newPaymentException;

                switch (paymentException.Code)
                {
                    // A lost connection does not count against RetriesLeft, so an outage of any
                    // length costs no retries. LastErrorDetails keeps its previous text.
                    case PaymentExceptionCode.TerminalNotConnected:
                        if (failedTransaction == null)
                        {
                            _log.Error("TerminalNotConnected occured without failedTransaction record.");

                            newPaymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                                "TerminalNotConnected occured without failedTransaction record.");
                            OnAlertEvent(newPaymentException, DateTime.UtcNow, null, null);
                            return;
                        }

                        failedTransaction.LastRetryTime = DateTime.UtcNow;
                        failedTransaction.LastErrorType = paymentException.Code;

                        if (!_paymentDetailsRepository.Update(failedTransaction))
                        {
                            newPaymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                                $"Failed to update database with paymentDetails: {failedTransaction.ToString()}");
                            HandlePaymentTerminalExceptionForRetriedTransactions(newPaymentException, failedTransaction);
                            return;
                        }

                        // Setting the flag here also makes RetryFailedTransactions abandon the
                        // rest of its pass.
                        ChangeTerminalNotConnectedExceptionOccured(true, paymentException, failedTransaction.Id, null);
                        break;

                    case PaymentExceptionCode.PaymentError:
                        // A null record has nothing to count down, so the error is only logged
                        // above.
                        if (failedTransaction != null)
                        {
                            // Worked example with a budget of 3: failed retries take RetriesLeft
                            // to 2, then 1, then 0, and the third failure closes the record.
                            failedTransaction.RetriesLeft--;

                            // At zero RemoveRawData is applied before the save, since the record
                            // will not be sent again.
                            if (failedTransaction.RetriesLeft == 0)
                            {
                                failedTransaction.RemoveRawData();
                            }

                            failedTransaction.LastRetryTime = DateTime.UtcNow;
                            failedTransaction.LastErrorType = paymentException.Code;
                            failedTransaction.LastErrorDetails = paymentException.Message;

                            if (!_paymentDetailsRepository.Update(failedTransaction))
                            {
                                newPaymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                                    $"Failed to update database with paymentDetails: {failedTransaction.ToString()}", paymentException);
                                HandlePaymentTerminalExceptionForRetriedTransactions(newPaymentException, failedTransaction);
                                return;
                            }

                            // Only the failure that uses the last retry raises an alert and, for a
                            // purchase, reports the failed settlement. Earlier failures are
                            // recorded without an alert.
                            if (failedTransaction.RetriesLeft == 0)
                            {
                                newPaymentException = new PaymentTerminalException(paymentException.Code,
                                    $"Transaction with id {failedTransaction.Id} will not be repeated!",
                                    paymentException);
                                OnAlertEvent(newPaymentException, DateTime.UtcNow, failedTransaction.Id, null);

                                if (failedTransaction.TransactionType == TransactionType.PURCHASE)
                                {
                                    PurchaseFailed(failedTransaction);
                                }
                            }
                        }

                        break;

                    // Unlike the first-time handler, a null record here produces no alert at all;
                    // the alert and the closing of the record both need a record.
                    case PaymentExceptionCode.TransactionNotRepeated:
                        if (failedTransaction != null)
                        {
                            newPaymentException = new PaymentTerminalException(paymentException.Code,
                                $"Transaction with id {failedTransaction.Id} will not be repeated!",
                                paymentException);
                            OnAlertEvent(newPaymentException, DateTime.UtcNow, failedTransaction.Id, null);

                            failedTransaction.LastRetryTime = DateTime.UtcNow;
                            failedTransaction.LastErrorType = paymentException.Code;
                            failedTransaction.LastErrorDetails = paymentException.Message;
                            failedTransaction.RemoveRawData();
                            failedTransaction.RetriesLeft = 0;

                            if (!_paymentDetailsRepository.Update(failedTransaction))
                            {
                                newPaymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                                    $"Failed to update database with paymentDetails: {failedTransaction.ToString()}", paymentException);
                                HandlePaymentTerminalExceptionForRetriedTransactions(newPaymentException, failedTransaction);
                                return;
                            }

                            if (failedTransaction.TransactionType == TransactionType.PURCHASE)
                            {
                                PurchaseFailed(failedTransaction);
                            }
                        }

                        break;

                    case PaymentExceptionCode.DatabaseError:
                        // Edge-triggered, as for first-time failures; the record is not touched.
                        ChangeDatabaseErrorOccured(true, paymentException, failedTransaction?.Id, null);
                        break;

                    default:
                        // Unlisted codes are wrapped as TransactionNotRepeated for the alert only,
                        // and the record keeps its retry state.
                        newPaymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated, $"PaymentExceptionCode {paymentException.Code} is not handled!",
                            paymentException);
                        OnAlertEvent(newPaymentException, DateTime.UtcNow, failedTransaction?.Id, null);

                        break;
                }
            }
        }

        /// <summary>
        /// One retry pass, run by the timer and also callable directly. It takes no lock itself,
        /// because each retry method locks per record, so first-time transactions can run between
        /// records. Records are processed in the order the repository returns them.
        /// </summary>
        public void RetryFailedTransactions()
        {
            if (_isStopping)
            {
                return;
            }

            PaymentTerminalException paymentException;
            // A null result is treated as a database failure, while an empty list ends the pass
            // without logging.
            var failedTransactions = _paymentDetailsRepository.GetFailedTransactionsForRetry();

            if (failedTransactions == null)
            {
                paymentException = new PaymentTerminalException(PaymentExceptionCode.DatabaseError,
                    "Could not get failed transactions for retry from database.");
                HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, null);
                return;
            }

            if (failedTransactions.Count > 0)
            {
                _log.Info($"RetryFailedTransactions has {failedTransactions.Count} failed transactions to retry.");

                for (int i = 0; i < failedTransactions.Count; i++)
                {
                    var item = failedTransactions[i];

                    if (item.TransactionType == TransactionType.CANCELPREAUTHORIZATION)
                    {
                        RetryCancelPreauthorization(item);

                        // If the not-connected flag is still set after this record, whether from
                        // this retry or from an earlier failure it did not clear, the remaining
                        // records wait for the next pass.
                        if (_terminalNotConnectedExceptionOccured)
                        {
                            return;
                        }
                    }
                    else if (item.TransactionType == TransactionType.PURCHASE)
                    {
                        RetryExecutePurchase(item);

                        if (_terminalNotConnectedExceptionOccured)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // An unsupported type closes that record through TransactionNotRepeated
                        // and ends the pass. Records after it in the list are reached only on a
                        // later pass.
                        paymentException = new PaymentTerminalException(PaymentExceptionCode.TransactionNotRepeated,
                            $"Transaction type {item.TransactionType} is not supported for retrying.");
                        HandlePaymentTerminalExceptionForRetriedTransactions(paymentException, item);
                        return;
                    }
                }
            }
        }

        private void Retry(Object source, ElapsedEventArgs e)
        {
            // The timer is stopped for the whole pass so that a slow pass, which can block on the
            // transaction lock and on terminal calls, is not entered again by the next Elapsed.
            // Start() restarts the full interval from the end of this pass, also when the pass
            // throws.
            _retryFailedTransactionsTimer.Stop();
            try
            {
                RetryFailedTransactions();
            }
            finally
            {
                _retryFailedTransactionsTimer.Start();
            }
        }

        /// <summary>
        /// Builds a new timer from RetryFailedTransactionsInterval converted to milliseconds, so an
        /// interval of 5 minutes gives 300000. A zero or negative interval makes the Timer
        /// constructor throw, and Start fails with it.
        /// </summary>
        private void SetRetryFailedTransactionsTimer()
        {
            _retryFailedTransactionsTimer = new System.Timers.Timer(_paymentTerminalConfig.RetryFailedTransactionsInterval.TotalMilliseconds);
            _retryFailedTransactionsTimer.Elapsed += Retry;
            // AutoReset keeps it firing repeatedly. Retry stops it during each pass and starts it
            // again afterwards.
            _retryFailedTransactionsTimer.AutoReset = true;
            // Setting Enabled starts the timer, and the first Elapsed comes one interval later.
            _retryFailedTransactionsTimer.Enabled = true;
        }
    }
}
