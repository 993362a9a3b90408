/*
 * Reservation request holding a connector id as a string, an expiry time, a tag, a parent tag that
 * may be absent and the reservation id, all set once into get-only auto-properties.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class ReserveNowParams
	{
		public ReserveNowParams(string connectorId, DateTime expiryDate, IdTag idTag, IdTag? parentIdTag, int reservationId)
		{
			ConnectorId = connectorId;
			ExpiryDate = expiryDate;
			IdTag = idTag;
			ParentIdTag = parentIdTag;
			ReservationId = reservationId;
		}

		public string ConnectorId
		{
			get;
		}

		public DateTime ExpiryDate
		{
			get;
		}

		public IdTag IdTag
		{
			get;
		}

		public IdTag? ParentIdTag
		{
			get;
		}

		public int ReservationId
		{
			get;
		}

	}
}
