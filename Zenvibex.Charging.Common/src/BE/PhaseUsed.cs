/*
 * Phase bit flags L1 1, L2 2, L3 4; the pairs are sums, e.g. L13 = 1 + 4 = 5, and L123 is 7.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum PhaseUsed
    {
        Unknown = 0,
        L1 = 1,
        L2 = 2,
        L3 = 4,
        L12 = 3,
        L13 = 5,
        L23 = 6,
        L123 = L1 | L2 | L3,

        // Other names for the members above.
        None = Unknown,
        LINE1 = L1,
        LINE2 = L2,
        LINE3 = L3
    }
}
