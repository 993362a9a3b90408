/*
 * Hands out one shared IPaymentService, built lazily on the first request. It builds a full
 * PaymentService when the settings mark this charge point as credit-card payment master, and a
 * NullPaymentService otherwise. SetForTest and Reset replace or clear the instance under the same
 * lock.
 */
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Payment;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class PaymentServiceProvider
    {
        private static readonly object _lockThis = new object();
        private static IPaymentService _instance;
        
        public static IPaymentService GetService()
        {
            // Double-checked: the unlocked test skips the lock once an instance exists, and the
            // second test inside the lock stops two threads from both building one.
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        if (ChargePointSettingsProvider.Settings.Payment.CreditCard.IsPaymentMaster)
                        {
                            _instance = new PaymentService(PaymentTerminalProvider.GetInstance(),
                                InternalEventQueueAccessProvider.Get(), PaymentDetailsRepositoryFactory.Create(),
                                DiagnosticEventQueueProvider.GetQueue(), GuiEventQueueProvider.Get(),
                                new PreauthorizationTracker());
                        }
                        else
                        {
                            _instance = new NullPaymentService();
                        }
                    }
                }
            }

            return _instance;
        }

        public static void SetForTest(IPaymentService instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        /// <summary>
        /// After Reset, the next GetService reads the settings again and builds a new instance.
        /// </summary>
        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
