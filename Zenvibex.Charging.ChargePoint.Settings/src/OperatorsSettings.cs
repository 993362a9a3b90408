/*
 * A plain List of Operator entries with no added members.
 */
using Zenvibex.Charging.Common.BE;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class OperatorsSettings : List<Operator>
	{
	}
}
