/*
 * Measurement units; KW and Celcius are aliases of kW and Celsius.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum UnitOfMeasure
    {
        Celsius, Wh, kWh, kW, A, V,
        Percent, kvarh, W,
        KW = kW,
        Celcius = Celsius
    }
}
