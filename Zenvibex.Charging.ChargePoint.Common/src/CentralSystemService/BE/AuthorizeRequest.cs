/*
 * Carries the identifier tag sent to the central system for authorization.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class AuthorizeRequest
	{
		public IdTag IdTag;
	}
}
