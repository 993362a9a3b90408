/*
 * Configures auxiliary hardware: a current value applied when charging power is decreased, and the
 * digital inputs for parking-occupied detection and power reduction. Each input is chosen by a
 * number from 1 to 4, and every member is marked RestartRequired except the nested DigitalIOs
 * object.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class AuxiliarySettings
	{
		public DigitalInputsOutputs DigitalIOs { get; set; } = new DigitalInputsOutputs();

		/// <summary>
		/// Defaults to 32 and carries no range attribute, unlike the input numbers.
		/// </summary>
		[RestartRequired]
		public int DecreaseMaxCurrent { get; set; } = 32;
	}

	public class DigitalInputsOutputs
	{
		[RestartRequired]
		public bool ParkingOccupiedEnabled { get; set; }

		[RestartRequired]
		[IntRange(1, 4)]
		public int Parking1Occupied { get; set; } = 1;

		[RestartRequired]
		[IntRange(1, 4)]
		public int Parking2Occupied { get; set; } = 1;

		[RestartRequired]
		public bool ParkingOccupiedNormallyOff { get; set; } = true;

		[RestartRequired]
		public bool DecreaseChargingPowerEnabled { get; set; } = false;

		[RestartRequired]
		public bool DecreaseChargingPowerNormallyOff { get; set; } = true;

		[RestartRequired]
		[IntRange(1, 4)]
		public int DecreaseChargingPowerInput { get; set; } = 1;	
	}
}
