/*
 * Declares the communication handler: boot and communication state, last message time and
 * heartbeat control. It sends ICall messages synchronously or asynchronously, with an OnResponse
 * event, and also covers start, stop, boot notification and clearing of firmware status
 * notifications.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem {
    public interface ICommHandler {
        BootStateEnum BootState { get; }
        CentralSystemCommunicationStatus CommunicationStatus { get; }
        event Action<ICall> OnResponse;
        DateTime? LastMessageTime { get; }
        bool IsHeartbeatEnabled { get; set; }

        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);

        void TriggerHeartbeat();
        void SendSync(ICall call);
        void SendAsync(ICall call);
        void Start();
        void Stop();

        void SendBootNotification();
        void DeleteFirmwareStatusNotifications();
    }
}
