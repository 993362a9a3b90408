/*
 * Holds the tag information the central system returns for an authorization request.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class AuthorizeResponse
	{
		public IdTagInfo IdTagInfo;
	}
}
