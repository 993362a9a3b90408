/*
 * Holds optional filters for clearing charging profiles: id, connector, purpose and stack level
 * are each nullable, so null means that value was not supplied. The connector id is kept as a
 * string, not an int, and every value is fixed by the constructor and exposed through get-only
 * properties.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class ClearChargingProfileParams
	{
		private int? _id = null;
		private string _connectorId = null;
		private ChargingProfilePurpose? _chargingProfilePurpose = null;
		private int? _stackLevel = null;

		public ClearChargingProfileParams(int? id, string connectorId, ChargingProfilePurpose? chargingProfilePurpose, int? stackLevel)
		{
			_id = id;
			_connectorId = connectorId;
			_chargingProfilePurpose = chargingProfilePurpose;
			_stackLevel = stackLevel;
		}


		public int? Id
		{
			get { return _id; }
		}

		public string ConnectorId
		{
			get { return _connectorId; }
		}

		public ChargingProfilePurpose? ChargingProfilePurpose
		{
			get { return _chargingProfilePurpose; }
		}

		public int? StackLevel
		{
			get { return _stackLevel; }
		}
	}
}
