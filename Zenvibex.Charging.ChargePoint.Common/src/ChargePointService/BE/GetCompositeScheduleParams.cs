/*
 * Parameters for a composite schedule request: the connector, the length of time the schedule
 * should cover and the rate unit to express it in. Each value is fixed in the constructor and
 * exposed through a read-only property.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class GetCompositeScheduleParams
	{
		private int _connectorId;
		private TimeSpan _duration;
		private ChargingRateUnitType _chargingRateUnit;

		public GetCompositeScheduleParams(int connectorId, TimeSpan duration, ChargingRateUnitType chargingRateUnit)
		{
			_connectorId = connectorId;
			_duration = duration;
			_chargingRateUnit = chargingRateUnit;
		}

		public int ConnectorId { get { return _connectorId; } }
		public TimeSpan Duration { get { return _duration; } }
		public ChargingRateUnitType ChargingRateUnit { get { return _chargingRateUnit; } }

	}
}
