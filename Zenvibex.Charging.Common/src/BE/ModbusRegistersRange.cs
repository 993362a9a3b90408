/*
 * Minimum and maximum register numbers, both -1 unless given and both marked RestartRequired.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.BE
{
	public class ModbusRegistersRange
	{
		[RestartRequired]
		public int Min { get; set; }
		[RestartRequired]
		public int Max { get; set; }

		public ModbusRegistersRange(int min = -1, int max = -1)
		{
			Min = min;
			Max = max;
		}
	}
}
