/*
 * Parameters for a remote start: connector, identifier tag and charging profile. Only ConnectorId
 * has a setter; the tag and profile stay as the constructor set them.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class RemoteStartTransactionParams
	{
		private int _connectorId;
		private IdTag _idTag;
		private ChargingProfile _chargingProfile;

		public RemoteStartTransactionParams(int connectorId, IdTag idTag, ChargingProfile chargingProfile)
		{
			_connectorId = connectorId;
			_idTag = idTag;
			_chargingProfile = chargingProfile;
		}

		public int ConnectorId { get { return _connectorId; } set { _connectorId = value; } }
		public IdTag IdTag { get { return _idTag; } }
		public ChargingProfile ChargingProfile { get { return _chargingProfile; } }
	}
}
