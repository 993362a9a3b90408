using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal static class GridPhaseExtension
    {
        /// <summary>
        /// Zero-based slot of the phase in a Phase3 (L1 = 0, L2 = 1, L3 = 2), as Permuted takes it.
        /// </summary>
        public static int Index(this GridPhase phase)
        {
            switch (phase)
            {
                case GridPhase.L2: return 1;
                case GridPhase.L3: return 2;
                default: return 0;
            }
        }
    }
}
