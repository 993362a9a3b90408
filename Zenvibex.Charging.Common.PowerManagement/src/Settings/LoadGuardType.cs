/*
 * Supported load guard meter kinds, with explicit values 0 to 3.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
public enum LoadGuardType
{
    Zenvibex = 0,
    Algodue_UEM80_4D = 1,
    Algodue_UPM209 = 2,
    Other = 3,
}
}
