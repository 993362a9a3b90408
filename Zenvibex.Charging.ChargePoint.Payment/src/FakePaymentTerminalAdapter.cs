/*
 * Simulates a payment terminal: connecting and disconnecting only log, while preauthorization,
 * cancellation and purchase throw a PaymentTerminalException carrying CodeToFail whenever
 * ShouldSucceed is false. On success, Preauthorize returns at once and delivers its result later
 * through EmvPreauthorizationEvent, which is raised from a separate thread. Successful
 * cancellation and purchase do nothing. No state is kept between calls beyond the two settable
 * properties.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    internal class FakePaymentTerminalAdapter : IPaymentTerminalAdapter
    {
        /// <summary>
        /// When false, every call except connect and disconnect throws a PaymentTerminalException
        /// carrying CodeToFail. False by default, so the adapter answers unpaid unless it is set.
        /// </summary>
        public bool ShouldSucceed { get; set; } = false;
        /// <summary>
        /// The code carried by every thrown exception; Unknown, the default, is accepted by each
        /// failing method without logging an error.
        /// </summary>
        public PaymentExceptionCode CodeToFail { get; set; } = PaymentExceptionCode.Unknown;

        /// <summary>
        /// Gives transaction references a suffix from 0 to 999999, so preauthorization 7 could
        /// become "transaction-7-482913".
        /// </summary>
        private Random _random = new Random();
        private static ILogger _log = LoggerFactory.CreateLogger();

        public event EmvPreauthorizationEventHandler EmvPreauthorizationEvent;

        private void OnEmvPreauthorizationEvent(PaymentDetails paymentDetails)
        {
            this.EmvPreauthorizationEvent?.Invoke(paymentDetails);
        }

        public void Preauthorize(uint preauthorizationId, uint amount, Currency currency)
        {
            if (!ShouldSucceed)
            {
                // A code that does not belong to this method is only logged, and the exception is
                // still thrown with it.
                if (!(CodeToFail is PaymentExceptionCode.Preauthorize or PaymentExceptionCode.Unknown))
                {
                    _log.Error($"Code {CodeToFail} is not valid for method Preauthorize!");
                }

                throw new PaymentTerminalException(CodeToFail, "Fake exception");
            }

            var pd =
                new PaymentDetails(preauthorizationId, new byte[] {1, 1, 1, 1}) {
                    PreauthorizationStatus = PreauthorizationStatus.Authorized,
                    TransactionReference = "transaction-" + preauthorizationId + "-" + _random.Next(0, 1000000),
                    CardIssuer = "VISA",
                    MaskedCardNumber = "FakePaymentTerminal"
            };

            // Waits 5000 ms on a new thread, so the caller is not blocked and handlers run off its
            // thread; if no handler is attached when it fires, the details are lost.
            new Thread(() => {
                Thread.Sleep(5000);
                OnEmvPreauthorizationEvent(pd);
            }).Start();
        }

        public void CancelPreauthorization(PaymentDetails paymentDetails)
        {
            if (!ShouldSucceed)
            {
                if (!(CodeToFail is PaymentExceptionCode.CancelPreauthorization or PaymentExceptionCode.Preauthorize or PaymentExceptionCode.Unknown))
                {
                    _log.Error($"Code {CodeToFail} is not valid for method CancelPreauthorization!");
                }

                throw new PaymentTerminalException(CodeToFail, "Fake exception");
            }
        }

        public void ConnectTerminal()
        {
            _log.Debug("Connecting to terminal");
        }

        public void DisconnectTerminal()
        {
            _log.Debug("Disconnecting from terminal");
        }

        public void ExecutePurchase(PaymentDetails paymentDetails)
        {
            if (!ShouldSucceed)
            {
                // Accepts the same codes as CancelPreauthorization; any other code is logged
                // before being thrown.
                if (!(CodeToFail is PaymentExceptionCode.CancelPreauthorization or PaymentExceptionCode.Preauthorize or PaymentExceptionCode.Unknown))
                {
                    _log.Error($"Code {CodeToFail} is not valid for method ExecutePurchase!");
                }

                throw new PaymentTerminalException(CodeToFail, "Fake exception");
            }
        }
    }
}
