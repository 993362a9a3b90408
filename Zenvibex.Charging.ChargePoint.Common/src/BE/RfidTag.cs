/*
 * Holds an RFID tag value, stored lowercased with invariant culture.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class RfidTag
    {

        public readonly string TagValue;

        public RfidTag(string tagValue)
		{
			// Null input throws NullReferenceException; "AB12" is stored as "ab12".
			this.TagValue = tagValue.ToLowerInvariant();
		}

    }
}
