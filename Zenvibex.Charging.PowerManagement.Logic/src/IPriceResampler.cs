/*
 * Exposes a Prices array alongside UpdateTariffs, which takes the current time.
 */
using System;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    public interface IPriceResampler
    {
        double[] Prices { get; }

        void UpdateTariffs(DateTime now);
    }
}
