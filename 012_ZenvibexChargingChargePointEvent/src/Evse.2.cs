using System;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal partial class Evse
    {
        public void CompleteRemoteStartTask(RemoteStartTransactionTask remoteStartTransactionTask) { throw new NotImplementedException(); }
        private void StopSessionAndCharging(ChargingSessionStopReason reason, ChargePointSettings settings) { throw new NotImplementedException(); }
        private void SendChargingModeChanged(ChargePointSettings settings) { throw new NotImplementedException(); }
    }
}
