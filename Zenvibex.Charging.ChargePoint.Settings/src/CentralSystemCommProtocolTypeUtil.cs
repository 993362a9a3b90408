/*
 * Maps a central system protocol value to the endpoint text used for it. A protocol outside the
 * switch is logged as an error and mapped to "unknown".
 */
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public static class CentralSystemCommProtocolTypeUtil
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		public static string GetEndpoint(this CentralSystemCommProtocolType protocol)
		{
			switch (protocol)
			{
				case CentralSystemCommProtocolType.Undefined:
					return "Undefined";

				case CentralSystemCommProtocolType.OCPP1_6S:
					return "OCPP1.6";

				// OCPP1_6J maps to the same text as Undefined.
				case CentralSystemCommProtocolType.OCPP1_6J:
					return "Undefined";

				// Reached for any enum value not listed above; note the lowercase result, unlike
				// "Undefined".
				default:
					_log.Error("Unsupported central system communication protocol: " + protocol.ToString());
					return "unknown";

			}
		}
	}
}
