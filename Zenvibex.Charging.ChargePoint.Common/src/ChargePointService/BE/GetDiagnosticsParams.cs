/*
 * Parameters for a diagnostics request: location, a start and stop time, a retry count and a retry
 * interval, all taken by the constructor.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class GetDiagnosticsParams
	{
		private string _location;
		private DateTime _startTime;
		private DateTime _stopTime;
		private int _retries;
		private TimeSpan _retryInterval;

		public GetDiagnosticsParams(string location, DateTime startTime, DateTime stopTime, int retries, TimeSpan retryInterval)
		{
			_location = location;
			_startTime = startTime;
			_stopTime = stopTime;
			_retries = retries;
			_retryInterval = retryInterval;
		}

		/// <summary>
		/// These three properties can be changed after construction, while Retries and
		/// RetryInterval stay as the constructor set them.
		/// </summary>
		public string Location { get { return _location; } set { _location = value; } }
		public DateTime StartTime { get { return _startTime; } set { _startTime = value; } }
		public DateTime StopTime { get { return _stopTime; } set { _stopTime = value; } }
		public int Retries { get { return _retries; } }
		public TimeSpan RetryInterval { get { return _retryInterval; } }
	}
}
