/*
 * Declares an EVSE as a disposable event subscriber that exposes its connector logics and one
 * energy meter. Initialize takes persisted state, a session token shell and a shutdown time, and
 * GetInfo returns an EvseInfo.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal interface IEvse : IInternalEventSubscriber, IDisposable
    {
        int EvseId { get; }
        IList<IConnectorLogic> Connectors { get; }
        IEnergyMeter EnergyMeter { get; }
        EvseState State { get; }
        void Initialize(PersistentEvseState persistentState, SessionTokenShell sessionTokenShell, DateTime shutdownTime);
        EvseInfo GetInfo();
        void CompleteRemoteStartTask(RemoteStartTransactionTask remoteStartTransactionTask);
        void CancelReservations();
    }
}
