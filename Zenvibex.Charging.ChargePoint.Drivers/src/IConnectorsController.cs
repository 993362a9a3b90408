/*
 * Declares the driver that owns every connector: it hands them out by id, yields internal events
 * through PollEvent, reads versions, updates firmware, resets, controls its watchdog and resets or
 * tests per connector id. It is disposable, so its owner releases it.
 */
using System;
using System.Collections.ObjectModel;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IConnectorsController : IDriver, IDisposable
    {
        ReadOnlyCollection<IConnector> Connectors { get; }

        IConnector GetConnector(int connectorId);

        InternalEvent PollEvent();

        string GetFirmwareVersion();

        string GetHardwareVersion();

        bool UpdateFirmware();

        bool Reset();

        bool ResetFault(int connectorId);

        bool WatchdogStart();

        bool WatchdogStop();

        bool TestBender(int connectorId);
    }
}
