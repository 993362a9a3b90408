/*
 * Groups card payment and pricing settings. Card payment holds the terminal connection, the
 * pre-authorization amounts and the retry policy, and IsPaymentMaster combines three flags into
 * one on-state.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class PaymentSettings
	{
		public CreditCardPaymentSettings CreditCard { get; set; } = new CreditCardPaymentSettings();

        public PricingSettings Pricing { get; set; } = new PricingSettings();
	}

    public class CreditCardPaymentSettings
    {
        [RestartRequired]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// True only when card payment is enabled and the terminal is both installed and enabled.
        /// It has no setter, so it is recalculated on every read, and a null Terminal would throw
        /// here.
        /// </summary>
        public bool IsPaymentMaster => IsEnabled && Terminal.IsInstalled && Terminal.IsEnabled;

        public PaymentTerminalSettings Terminal { get; set; } = new PaymentTerminalSettings();

        public Currency Currency { get; set; } = Currency.Eur;

        public decimal PreauthorizationAmountACCharging { get; set; } = 1.05m;

        public decimal PreauthorizationAmountDCCharging { get; set; } = 1.08m;

        public decimal PreauthorizationVAT { get; set; } = 9.5m;

        [RestartRequired]
        [TimeSpanRange(30, 3600)]
        public TimeSpan PreauthorizationWithoutTransactionTimeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Defaults to the literal "N/A" rather than empty or null.
        /// </summary>
        public string InvoiceEndpoint { get; set; } = "N/A";

        /// <summary>
        /// Kept as a string, so the leading zero of "02" is preserved.
        /// </summary>
        [RestartRequired]
        public string MasterChargerCode { get; set; } = "02";
    }
    public class PaymentTerminalSettings
    {
        [Readonly]
        public bool IsInstalled { get; set; }

        [RestartRequired]
        public bool IsEnabled { get; set; }

        [RestartRequired]
        [IPRangeOrEmpty]
        public string Ip { get; set; } = "192.168.16.105";

        [RestartRequired]
        public int Port { get; set; } = 3183;

		[RestartRequired]
        [TimeSpanRange(5, 120)]
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);

        [RestartRequired]
        [IntRange(0, 999)]
        public int NumberOfRetriesForFailedTransactions { get; set; } = 3;

        [RestartRequired]
        [TimeSpanRange(60, 3600)]
        public TimeSpan RetryFailedTransactionsInterval { get; set; } = TimeSpan.FromMinutes(5);
    }
}
