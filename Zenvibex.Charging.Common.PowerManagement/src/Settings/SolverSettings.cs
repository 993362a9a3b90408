/*
 * Selects the solver type, which defaults to CoinOrCbc.
 */
using System;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class SolverSettings
    {
        [RestartRequired]
        public SolverType Type { get; set; } = SolverType.CoinOrCbc;
    }
}
