/*
 * Holds login-related texts, namely an SMS number, an app download URL, a support page and the
 * supported apps, each defaulting to an empty string.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class LoginSettings
	{
		public string SmsNumber { get; set; } = "";

		public string AppDownloadUrl { get; set; } = "";

		public string SupportPage { get; set; } = "";

		public string SupportedApps { get; set; } = "";
	}
}
