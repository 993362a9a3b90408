/*
 * Pairs a connector id with an availability type; both fields are readonly and set once by the
 * constructor.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class ChangeAvailabilityParams
	{
		public readonly int ConnectorId;
		public readonly AvailabilityType Type;

		public ChangeAvailabilityParams(int connectorId, AvailabilityType type)
		{
			ConnectorId = connectorId;
			Type = type;
		}
	}
}
