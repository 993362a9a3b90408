/*
 * Quantities a counter input can supply: voltage, current, power, frequency.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public enum CounterInputSettingType
    {
        Voltage,
        Current,
        ActivePower,
        Frequency
    }
}
