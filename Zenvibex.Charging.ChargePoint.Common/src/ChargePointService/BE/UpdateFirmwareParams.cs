/*
 * Firmware update parameters: when to retrieve, from which location, and a retry count and
 * interval. Retries and RetryInterval are nullable, so either may be left unset; all values are
 * fixed by the constructor.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class UpdateFirmwareParams
	{
		private DateTime _retrieveDate;
		private string _location;
		private int? _retries;
		private TimeSpan? _retryInterval;

		public UpdateFirmwareParams(DateTime retrieveDate, string location, int? retries, TimeSpan? retryInterval)
		{
			_retrieveDate = retrieveDate;
			_location = location;
			_retries = retries;
			_retryInterval = retryInterval;
		}

		public DateTime RetrieveDate { get { return _retrieveDate; } }
		public string Location { get { return _location; } }
		public int? Retries { get { return _retries; } }
		public TimeSpan? RetryInterval { get { return _retryInterval; } }
	}
}
