/*
 * Configuration settings returned for a request, plus the list of keys that were not recognised.
 */
using Zenvibex.Charging.Common.BE;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class GetConfigurationResult
	{
		public List<ConfigurationSetting> Settings { get; set; }
		public List<string> UnknownKeys { get; set; }
	}
}
