/*
 * Polls the connector controller, RFID reader, service button and energy meters on a 100 ms cycle
 * and forwards the events they report into an internal event queue. Listen runs the loop on the
 * calling thread until that queue reports Cancelled, and Stop asks the queue from the last Listen
 * call to stop. Each cycle first gathers events into a reusable list and only then enqueues them.
 * This lets the first cycle drop events cached during start-up while still passing on power-loss
 * stops.
 */
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.Common.BE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal class HardwareEventListener : IHardwareEventListener
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IConnectorsController _connectorsController;
        private readonly INfcRfidReader _rfidReader;
        private readonly IServiceButton _serviceButton;
        private readonly IList<IEnergyMeter> _energyMeters;

        /// <summary>
        /// Set by Listen so that Stop can reach the queue; it stays null until Listen has run, and
        /// Stop then does nothing.
        /// </summary>
        private IInternalEventQueue _internalEventQueue;

        public HardwareEventListener(
            IConnectorsController connectorsController,
            INfcRfidReader rfidReader,
            IServiceButton serviceButton,
            IList<IEnergyMeter> energyMeters)
        {
            _connectorsController = connectorsController;
            _rfidReader = rfidReader;
            _serviceButton = serviceButton;
            _energyMeters = energyMeters;
        }

        /// <summary>
        /// Blocks the caller. The loop only ends once internalEventQueue.Cancelled is true, and the
        /// method then logs and returns.
        /// </summary>
        public void Listen(IInternalEventQueue internalEventQueue)
        {
            List<InternalEvent> eventsToEnqueue = new List<InternalEvent>();
            bool isFirstRun = true;

            _log.Info("Listen: started.");

            _internalEventQueue = internalEventQueue;
            while (!internalEventQueue.Cancelled)
            {
                try
                {
                    //NOTE: Collect all currently available events from the hardware,
                    //then put them from the interim list into the EQ.
                    InternalEvent evt = null;
                    // Each source is drained until PollEvent returns null, so every event buffered
                    // since the last cycle is taken in one pass, in the order connectors, RFID,
                    // service button.
                    while ((evt = _connectorsController.PollEvent()) != null)
                    {
                        eventsToEnqueue.Add(evt);
                    }
                    while ((evt = _rfidReader.PollEvent()) != null)
                    {
                        eventsToEnqueue.Add(evt);
                    }
                    while ((evt = _serviceButton.PollEvent()) != null)
                    {
                        eventsToEnqueue.Add(evt);
                    }
                    // Unlike the sources above, each energy meter is polled only once per cycle,
                    // and a meter returning null adds nothing.
                    eventsToEnqueue.AddRange(_energyMeters.Select(em => em.PollEvent()).Where(e => e != null));

                    // On the first cycle everything collected is dropped except a
                    // ChargePointStoppingInternalEvent whose Reason is PowerLoss. For example, a
                    // cached RFID read plus a power-loss stop results in just the stop being
                    // enqueued.
                    if (isFirstRun)
                    {
                        // Don't put any existing events (that were already cached during initialisation)
                        //  in the EventQueue the first time

                        //Except:
                        //ChargePointStopped because a charge point can loose powerat any time.
                        foreach (InternalEvent e in eventsToEnqueue)
                        {
                            if (e is ChargePointStoppingInternalEvent chargePointStoppingEvent
                                && chargePointStoppingEvent.Reason == ChargePointStopReason.PowerLoss)
                            {
                                internalEventQueue.Enqueue(e);
                            }
                        }

                        _log.Debug("Listen: This is the first read. Discarding existing events (except for charge point stopping event, which includes power loss).");
                        isFirstRun = false;
                    }
                    else if (eventsToEnqueue.Count > 0)
                    {
                        _log.Debug("Listen: Enqueuing {0} hw events", eventsToEnqueue.Count);

                        foreach (InternalEvent e in eventsToEnqueue)
                        {
                            internalEventQueue.Enqueue(e);
                        }
                    }
                    // Clearing stops this cycle's events from being sent again on the next pass.
                    eventsToEnqueue.Clear();
                    // Polls every 100 ms; after an exception it also waits before retrying.
                    Thread.Sleep(100);
                }
                catch(Exception e)
                {
                    // Errors are logged and the loop keeps going after the pause; only Cancelled
                    // ends it.
                    _log.Error(e, "");
                    Thread.Sleep(100);
                }
            }
            _log.Info("Listen: stopped.");
        }

        public void Stop()
        {
            _log.Debug("Stop called");
            _internalEventQueue?.Stop();
        }

    }
}
