/*
 * Bundles price, consumption, production and load arrays as plain public fields, with no
 * constructor or checks.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    internal class Prediction
    {
        public double[] Prices;
        public Phase3[] Consumptions;
        public Phase3[] Productions;
        public Load[] Loads;
    }
}
