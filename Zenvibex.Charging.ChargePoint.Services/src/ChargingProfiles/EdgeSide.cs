/*
 * Front marks a period's start and Back its end; FindIndex relies on Front < Back.
 */
namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    public enum EdgeSide
    {
        Front,
        Back,
    }
}
