/*
 * Wraps the reset type for a reset request.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class ResetParams
	{
		private ResetType _type;

		public ResetParams(ResetType type)
		{
			_type = type;
		}

		public ResetType Type { get { return _type; } }
	}
}
