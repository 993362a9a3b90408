/*
 * Keeps central-system calls that still have to be sent in the unsent-message repository, and
 * rebuilds them on demand. Enqueue stores each call as JSON, together with copies of its type,
 * ids, retry count, timestamp and status-notification flags. Peek reverses this: it deserializes
 * the content by the stored Type, then restores the stored bookkeeping fields. PopIfEqual removes
 * the head only while it still has the given call's CallId. A caller that peeked, sent and then
 * pops therefore never removes a different call. The trim and delete methods pass straight through
 * to the repository, and WakeUp only raises OnWakeUp.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Persistent queue of calls waiting to be resent, oldest first. Each call is stored as a
    /// SerializedCentralSystemCall whose content is the call in JSON, and is revived by its Type.
    /// </summary>
    internal class ResendingQueue : IResendingQueue
    {
        private readonly IUnsentMessageRepository _repository;

        public event EventHandler OnWakeUp;

        public ResendingQueue(IUnsentMessageRepository repository)
        {
            _repository = repository;
        }

        public ICall Peek()
        {
            SerializedCentralSystemCall stored = _repository.Peek();
            if (stored == null)
                return null;

            // ToCallType throws for a Type it does not map, so a stored row of such a type makes
            // Peek throw rather than return null.
            var call = (ICall)JsonHelper.Deserialize(stored.SerializedContent, ToCallType(stored.Type));
            // The fields below are not part of the JSON content.
            call.CallId = stored.CallId;
            call.NumRetries = stored.NumRetries;
            call.Timestamp = stored.Timestamp;
            call.ChargingSessionId = stored.ChargingSessionId;
            return call;
        }

        public void Enqueue(ICall call)
        {
            // Only a StatusNotificationCall yields a request here; for every other call both flags
            // below are false.
            var statusNotification = (call as StatusNotificationCall)?.Request;
            // The value Save returns replaces the call's CallId. The CallId stored in the row is
            // the one the call had before, so callers must use the call object afterwards for
            // PopIfEqual and UpdateNumRetries.
            call.CallId = _repository.Save(new SerializedCentralSystemCall
            {
                Type = call.Type,
                CallId = call.CallId,
                ConnectorId = call.ConnectorId,
                ChargingSessionId = call.ChargingSessionId,
                IsEventNotification = statusNotification?.VendorErrorCode != null,
                HasErrorCode = statusNotification != null && statusNotification.ErrorCode != ChargePointErrorCode.NoError,
                Timestamp = call.Timestamp,
                NumRetries = call.NumRetries,
                SerializedContent = JsonHelper.Serialize(call)
            });
        }

        public void Enqueue(IEnumerable<ICall> calls)
        {
            foreach (var call in calls)
                Enqueue(call);
        }

        public bool PopIfEqual(ICall call)
        {
            SerializedCentralSystemCall head = _repository.Peek();
            // An empty queue gives a null head, and PopIfEqual then returns false without touching
            // the repository.
            if (head == null || head.CallId != call.CallId)
                return false;
            return _repository.Remove(call.CallId);
        }

        public void UpdateNumRetries(ICall call)
        {
            _repository.UpdateNumRetries(call.CallId, call.NumRetries);
        }

        public void DeleteSessionMessages(long chargingSessionId)
        {
            _repository.RemoveSession(chargingSessionId);
        }

        public void TrimStatusNotifications(int count)
        {
            _repository.TrimStatusNotifications(count);
        }

        public void DeleteStatusNotifications()
        {
            _repository.Trim(CentralSystemCallType.StatusNotification, 0);
        }

        public void DeleteFirmwareStatusNotifications()
        {
            _repository.Trim(CentralSystemCallType.FirmwareStatusNotification, 0);
        }

        public void WakeUp()
        {
            // With no subscriber attached this does nothing.
            OnWakeUp?.Invoke(this, EventArgs.Empty);
        }

        private static Type ToCallType(CentralSystemCallType type)
        {
            switch (type)
            {
                case CentralSystemCallType.Authorize: return typeof(AuthorizeCall);
                case CentralSystemCallType.BootNotification: return typeof(BootNotificationCall);
                case CentralSystemCallType.DataTransfer: return typeof(DataTransferCall);
                case CentralSystemCallType.DiagnosticsStatusNotification: return typeof(DiagnosticsStatusNotificationCall);
                case CentralSystemCallType.FirmwareStatusNotification: return typeof(FirmwareStatusNotificationCall);
                case CentralSystemCallType.MeterValues: return typeof(MeterValuesCall);
                case CentralSystemCallType.StartTransaction: return typeof(StartTransactionCall);
                case CentralSystemCallType.StatusNotification: return typeof(StatusNotificationCall);
                case CentralSystemCallType.StopTransaction: return typeof(StopTransactionCall);
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
