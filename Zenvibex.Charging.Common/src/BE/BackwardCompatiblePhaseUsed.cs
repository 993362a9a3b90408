/*
 * Sequential phase codes, not bit flags: L123 is 0 and Unknown is 4.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum BackwardCompatiblePhaseUsed
    {
        L123 = 0,
        L1 = 1,
        L2 = 2,
        L3 = 3,
        Unknown = 4,
        L12 = 5,
        L13 = 6,
        L23 = 7
    }
}
