/*
 * An ICommHandler that does nothing. Its status properties report no boot state, disabled
 * communication and no last message time, and every start, stop, send and heartbeat call returns
 * without effect.
 */
using System;
using Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public class NullCommHandler : ICommHandler
    {
        public BootStateEnum BootState
        {
            get { return BootStateEnum.None; }
        }

        public CentralSystemCommunicationStatus CommunicationStatus
        {
            get { return CentralSystemCommunicationStatus.Disabled; }
        }

        public DateTime? LastMessageTime
        {
            get { return null; }
        }

        public bool IsHeartbeatEnabled
        {
            get { return false; }
            // Set does nothing, so heartbeat always stays disabled.
            set { }
        }

        /// <summary>
        /// The injected core is discarded, so this call can be made at any time or left out.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
        }

        /// <summary>
        /// Never raised here, so subscribers get no callbacks.
        /// </summary>
        public event Action<ICall> OnResponse;

        public void TriggerHeartbeat()
        {
        }

        /// <summary>
        /// Returns at once and produces no response, so a caller waiting on OnResponse waits
        /// forever.
        /// </summary>
        public void SendSync(ICall call)
        {
        }

        public void SendAsync(ICall call)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void SendBootNotification()
        {
        }
        public void DeleteFirmwareStatusNotifications()
        {
        }
    }
}
