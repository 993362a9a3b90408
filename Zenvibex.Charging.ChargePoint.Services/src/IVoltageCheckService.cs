/*
 * Voltage check service with Start only; it ends through IDisposable's Dispose.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IVoltageCheckService : IDisposable
    {
        void Start();
    }
}
