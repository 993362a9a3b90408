/*
 * Smooths a per-phase value exponentially: each Update moves Value 60% of the way toward the new
 * reading.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public struct SmoothPhase3
    {
        private const float Factor = 0.6f;

        public Phase3 Value;

        public void Update(Phase3 newValue)
        {
            // Example: Value 10 with reading 20 gives 16; a second reading of 20 gives 19.6.
            Value += Factor * (newValue - Value);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
