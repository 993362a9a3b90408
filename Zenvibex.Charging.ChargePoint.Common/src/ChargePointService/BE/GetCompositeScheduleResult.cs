/*
 * Mutable result of a composite schedule request: status, connector, schedule start time and the
 * charging schedule itself.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class GetCompositeScheduleResult
	{
		public GetCompositeScheduleStatus Status { get; set; }
		public int ConnectorId { get; set; }
		public DateTime ScheduleStart { get; set; }
		public ChargingSchedule ChargingSchedule { get; set; }
	}
}
