/*
 * Lazily builds the single process-wide IPaymentTerminal from settings, using double-checked
 * locking so concurrent first calls create only one instance. When the credit card settings mark
 * this charge point as payment master, a PaymentTerminal is built from a terminal adapter, the
 * payment details repository and the terminal settings. Otherwise a NullPaymentTerminal is used.
 * Tests can inject an instance, or clear it so the next GetInstance call rebuilds it from current
 * settings.
 */
namespace Zenvibex.Charging.ChargePoint.Payment
{
    public static class PaymentTerminalProvider
    {
        private static readonly object _lockThis = new object();
        /// <summary>
        /// Read only while the instance is first built, so changing it has no effect until Reset is
        /// called.
        /// </summary>
        public static bool UseFakeAdapter { get; set; } = false;
        private static IPaymentTerminal _instance;
        public static IPaymentTerminal GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        var paymentConfig = Settings.ChargePointSettingsProvider.Settings.Payment.CreditCard;
                        if (paymentConfig.IsPaymentMaster)
                        {
                            var paymentTerminalSettings = paymentConfig.Terminal;
                            var paymentDetailsRepository = DAL.Repositories.PaymentDetailsRepositoryFactory.Create();

                            IPaymentTerminalAdapter paymentTerminalAdapter;
                            if (!UseFakeAdapter)
                                paymentTerminalAdapter = new ZalmetixAdapter(paymentTerminalSettings);
                            else
                                paymentTerminalAdapter = new FakePaymentTerminalAdapter();

                            _instance = new PaymentTerminal(paymentTerminalAdapter, paymentDetailsRepository, paymentTerminalSettings);
                        }
                        else
                            _instance = new NullPaymentTerminal();
                    }
                }
            }
            return _instance;
        }

        public static void SetForTest(IPaymentTerminal instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
