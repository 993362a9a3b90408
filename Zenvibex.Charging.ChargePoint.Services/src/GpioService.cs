/*
 * Polls digital inputs on a timer thread for parking-bay occupancy and a reduce-charging-power
 * signal. The constructor reads the aux I/O settings once and builds one occupancy tracker per
 * parking input: one for the single model, two otherwise. It reports a power-reduction input that
 * is already set and creates the timer. Start arms the timer and Stop ends its thread. Each poll
 * debounces occupancy changes over sixty seconds before queuing a diagnostic event, but forwards
 * power-reduction changes at once to both event queues.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.Time;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public class GpioService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

        private readonly IDiagnosticEventQueue _diagnosticQueue;
        private readonly SingleThreadTimer _timer;
        private Gpios _gpios;
        /// <summary>
        /// Last reported power-reduction state; it starts false, so a reset signal needs no initial
        /// report.
        /// </summary>
        private bool _decreaseMaxCurrent = false;
        private IInternalEventQueueAccess _internaleventQueue;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        class ParkingOccupied
        {
            public int ParkingId;
            public bool Occupied;
            /// <summary>
            /// Time after which an unchanged reading is reported; null when nothing is pending.
            /// </summary>
            public DateTime? NextCheck;
        }

        private List<ParkingOccupied> ParkingsOccupied = new List<ParkingOccupied>();

        public GpioService(IInternalEventQueueAccess internaleventQueue, IDiagnosticEventQueue diagnosticQueue, IThreadCreator threadCreator)
        {
            _diagnosticQueue = diagnosticQueue;
            _internaleventQueue = internaleventQueue;
            var settings = ChargePointSettingsProvider.Settings.Aux.DigitalIOs;
            // With both features off, no GPIOs or timer are created, so Start and Stop do nothing.
            if (!settings.ParkingOccupiedEnabled && !settings.DecreaseChargingPowerEnabled)
            {
                return;
            }

            _gpios = GpiosProvider.GetInstance();

            try
            {
                var parkings = settings.ParkingOccupiedEnabled
                    ? ChargePointModelProvider.Model == ChargePointModel.Single
                        ? new int[] { settings.Parking1Occupied }
                        : new int[] { settings.Parking1Occupied, settings.Parking2Occupied }
                    : new int[] { };

                if (settings.ParkingOccupiedEnabled)
                {
                    foreach (int parkingId in parkings)
                    {
                        // Settings hold 1-based input numbers; an input of 0 becomes -1 and is
                        // skipped when polling.
                        ParkingOccupied pk = new ParkingOccupied() { ParkingId = parkingId - 1, Occupied = false, NextCheck = null };
                        ParkingsOccupied.Add(pk);
                    }
                }
                if (settings.DecreaseChargingPowerEnabled && settings.DecreaseChargingPowerInput > 0)
                {
                    // The initial read reports only a set signal, because a reset one already
                    // matches the default state.
                    _decreaseMaxCurrent = _gpios.GetValue(settings.DecreaseChargingPowerInput - 1, settings.DecreaseChargingPowerNormallyOff);
                    if (_decreaseMaxCurrent)
                    {
                        _diagnosticQueue.EnqueueOtherEvent(Zenvibex.Charging.Common.BE.EventTypeEnum.Maintenance, "DecreaseChargingPowerSignal: " + (_decreaseMaxCurrent == true ? "set" : "reset"));
                        _internaleventQueue.Enqueue(new DecreasePowerInternalEvent(_decreaseMaxCurrent));
                    }
                }

                _timer = new SingleThreadTimer(
                "Gpio",
                threadCreator,
                ReadGpios);

                _timer.SpinUpThread();
            }
            catch (Exception ex)
            {
                // If the failure occurs before the timer is assigned, _timer stays null and Start
                // and Stop do nothing.
                _log.Error(ex);
            }
        }

        public void Start()
        {
            _timer?.Change(Interval);
        }

        public void Stop()
        {
            _timer?.ExitThread();
        }

        private void ReadGpios()
        {
            var settings = ChargePointSettingsProvider.Settings.Aux.DigitalIOs;
            try
            {
                if (settings.ParkingOccupiedEnabled)
                {
                    int cnt = 0;
                    foreach (ParkingOccupied pk in ParkingsOccupied)
                    {
                        // cnt is the 1-based list position and names the lot in the message; it
                        // counts skipped inputs too.
                        cnt++;
                        if (pk.ParkingId >= 0)
                        {
                            bool val = _gpios.GetValue(pk.ParkingId, settings.ParkingOccupiedNormallyOff);
                            if (val != pk.Occupied)
                            {
                                //val has changed => set timer for 1 min to dejitter value
                                pk.Occupied = val;
                                // A lot that changes to occupied at time t is reported at the
                                // first poll at or after t+60 s if still occupied; flipping back
                                // earlier restarts the window with the new value.
                                pk.NextCheck = DateTime.Now.AddSeconds(60);
                            }
                            else
                            {
                                //check if timer has expired
                                if (pk.NextCheck != null && DateTime.Now >= pk.NextCheck && val == pk.Occupied)
                                {
                                    _diagnosticQueue.EnqueueOtherEvent(Zenvibex.Charging.Common.BE.EventTypeEnum.Occupied, "Parking Lot " + cnt + " " + (pk.Occupied ? "occupied" : "free"));
                                    // Clearing NextCheck limits each settled change to one event.
                                    pk.NextCheck = null;
                                }
                            }
                        }
                    }
                }

                if (settings.DecreaseChargingPowerEnabled && settings.DecreaseChargingPowerInput > 0)
                {
                    // This signal is not debounced; any change seen at a poll is reported at once.
                    bool val = _gpios.GetValue(settings.DecreaseChargingPowerInput - 1, settings.DecreaseChargingPowerNormallyOff);
                    if (_decreaseMaxCurrent != val)
                    {
                        _decreaseMaxCurrent = val;
                        _diagnosticQueue.EnqueueOtherEvent(Zenvibex.Charging.Common.BE.EventTypeEnum.Maintenance, "DecreaseChargingPowerSignal: " + (_decreaseMaxCurrent == true ? "set" : "reset"));
                        _internaleventQueue.Enqueue(new DecreasePowerInternalEvent(_decreaseMaxCurrent));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here rather than leaving the timer callback.
                _log.Error(ex, "GPIO read error");
            }
        }

    }

}
