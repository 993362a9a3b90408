/*
 * Pairs an identifier tag string with its tag info, one entry of a local authorization list.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class AuthorizationData
	{
		public string IdTag { get; set; }
		public IdTagInfo IdTagInfo { get; set; }
	}
}
