/*
 * Carries the load guard's communication state, the time of its last communication, and the
 * current and active power for each of phases L1 to L3.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class LoadGuardStatusResponse
    {
        public bool hasCommunication;
        public DateTime lastCommunication;

        public float currentL1;
        public float currentL2;
        public float currentL3;

        public float activePowerL1;
        public float activePowerL2;
        public float activePowerL3;
    }
}
