/*
 * Kinds of green energy production, numbered from 1, so a default zero matches no member.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
public enum GreenEnergyProductionType
{
    Photovoltaics = 1,
    Wind = 2,
    Hydro = 3,
}
}
