/*
 * Pairs a connector id, kept as a string, with a charging profile; both are set once through the
 * constructor and exposed read-only.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SetChargingProfileParams
	{
		private string _connectorId;
		private ChargingProfile _chargingProfile;

		public SetChargingProfileParams(string connectorId, ChargingProfile chargingProfile)
		{
			_connectorId = connectorId;
			_chargingProfile = chargingProfile;
		}

		public string ConnectorId { get { return _connectorId; } }
		public ChargingProfile ChargingProfile { get { return _chargingProfile; } }
	}
}
