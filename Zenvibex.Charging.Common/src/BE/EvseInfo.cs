/*
 * Mutable snapshot of one EVSE's number, state, faults and charging data.
 */
namespace Zenvibex.Charging.Common.BE
{
	public class EvseInfo
	{
		public int EvseId { get; set; }
		public EvseState State { get; set; }
		public ConnectorFault ConnectorFault { get; set; }
		public EvseFaultFlags FaultFlags { get; set; }
		public ChargingData ChargingData { get; set; }
	}
}
