/*
 * Wraps the reservation id to cancel; the constructor argument is read back only through
 * BackendReservationId.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class CancelReservationParams
	{
		private int _backendReservationId;

		public CancelReservationParams(int reservationId)
		{
			_backendReservationId = reservationId;
		}

		public int BackendReservationId { get { return _backendReservationId; } }

	}
}
