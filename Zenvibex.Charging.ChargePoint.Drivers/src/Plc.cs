/*
 * Implements IPlc without a device: GetDriverVersion reports "N/A", and each pairing and reset
 * method throws NotImplementedException.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class Plc : IPlc
    {
        public string GetDriverVersion()
        {
            return "N/A";
        }

        public bool PairIec15118()
        {
            throw new NotImplementedException();
        }

        public bool PairLan()
        {
            throw new NotImplementedException();
        }

        public bool ResetIec15118()
        {
            throw new NotImplementedException();
        }

        public bool ResetLan()
        {
            throw new NotImplementedException();
        }
    }
}
