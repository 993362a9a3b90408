/*
 * Authorization status of a tag, with an optional expiry date and parent tag.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class IdTagInfo
	{
		public AuthorizationStatus Status { get; set; }
		public DateTime? ExpiryDate { get; set; }
		public string ParentIdTag { get; set; }
	}
}
