/*
 * Holds the registration status, current time and interval returned for a boot notification.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class BootNotificationResponse
	{
		public RegistrationStatus Status;
		public DateTime CurrentTime;
		public TimeSpan Interval;
	}
}
