/*
 * Empty response type; the meter values reply carries no data.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class MeterValuesResponse
    {
    }
}
