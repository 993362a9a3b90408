/*
 * Holds the charge point's authorization configuration: the authorization type, OCPP local list
 * and cache switches, several timeouts, login texts and the list of identification methods. The
 * model-taking constructor builds a default identification list of seven entries, while the
 * parameterless constructor leaves that list empty. ChargePointSettingsManager passes the model
 * constructor as the factory when it reads this section.
 * IdentificationTypeSettingsList.EnsureGoodSettings also builds an instance from the model and
 * uses its list as the source for entries that are missing from stored settings.
 */
using System;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class AuthorizationSettings
	{
		public AuthorizationSettings()
		{
		}

		public AuthorizationSettings(string model)
		{
			// A null model gives a null length, and that comparison is false, so RFID is off.
			// Otherwise only the fourth character matters: for a model whose character at index 3
			// is 'E', RFID is marked installed and enabled.
			bool rfidInstalled = model?.Length > 3
				? model[3] == 'C' || model[3] == 'E' || model[3] == 'F' || model[3] == 'G'
				: false;
			Identifications = new IdentificationTypeSettingsList
			{
				 //Default authorization settings
				 new IdentificationTypeSettings
				 {
					  // Display orders run 0 to 6 in list order. Pin is the only entry always
					  // installed and enabled. Nfc and Vehicle15118 are not installed. Sms,
					  // MobileApp and BankCard are installed but leave IsEnabled at its default.
					  Type = IdentificationType.Pin,
					  DisplayOrder = 0,
					  IsInstalled = true,
					  IsEnabled = true
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.Rfid,
					  DisplayOrder = 1,
					  IsInstalled = rfidInstalled,
					  IsEnabled = rfidInstalled
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.Nfc,
					  DisplayOrder = 2,
					  IsInstalled = false
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.Sms,
					  DisplayOrder = 3,
					  IsInstalled = true
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.Vehicle15118,
					  DisplayOrder = 4,
					  IsInstalled = false
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.MobileApp,
					  DisplayOrder = 5,
					  IsInstalled = true
				 },
				 new IdentificationTypeSettings
				 {
					  Type = IdentificationType.BankCard,
					  DisplayOrder = 6,
					  IsInstalled = true
				 }
			};
		}

		[RestartRequired]
		[EnumRange]
		public AuthorizationType Type { get; set; }

		public bool AllowOfflineTxForUnknownId { get; set; }

		/// <summary>
		/// The default of 5000 sits at the top of the allowed range.
		/// </summary>
		[IntRange(10, 5000)]
		public int OcppLocalAuthListMaxLength { get; set; } = 5000;

		/// <summary>
		/// Shares the 10 to 5000 range with OcppLocalAuthListMaxLength but defaults lower, to 1000.
		/// </summary>
		[IntRange(10, 5000)]
		public int SendOcppLocalListMaxLength { get; set; } = 1000;

		public bool OcppAuthorizationCacheEnabled { get; set; }

		public bool OcppLocalAuthListEnabled { get; set; }

		public bool AuthorizeRemoteTxRequests { get; set; }

		[RestartRequired]
		[TimeSpanRange(5, 300)]
		public TimeSpan AuthorizationTimeout { get; set; } = TimeSpan.FromSeconds(30);

		[RestartRequired]
		[TimeSpanRange(10, 1800)]
		public TimeSpan CableConnectedTimeout { get; set; } = TimeSpan.FromMinutes(2);

		[RestartRequired]
		[TimeSpanRange(10, 1800)]
		public TimeSpan CableDisconnectTimeout { get; set; } = TimeSpan.FromMinutes(10);

		[RestartRequired]
		[TimeSpanRange(1, 600)]
		public TimeSpan SessionRestoreCheckTimeout { get; set; } = TimeSpan.FromSeconds(5);

		public string PlugAndChargeIDTag { get; set; } = "00000000";

		public string SupportContact { get; set; } = "";

		public LoginSettings Login { get; set; } = new LoginSettings();

		public IdentificationTypeSettingsList Identifications { get; set; } = new IdentificationTypeSettingsList();

		public bool LocalAuthorizeOffline { get; set; } = false;

		public bool LocalPreAuthorize { get; set; } = false;

		public bool SwapRfidBytes { get; set; } = false;
	}
}
