/*
 * Turns a long press of a GPIO-connected service button into a ServiceButtonPressedInternalEvent.
 * Pin edges arrive in OnGpioChanged: a falling edge arms a one-shot 5-second timer and a rising
 * edge cancels it. The event is therefore queued only when the line stays low for the full 5
 * seconds. The timer callback adds to the queue and PollEvent drains it one event at a time, both
 * under the same lock.
 */
using System.Collections.Generic;
using System.Device.Gpio;
using System.Device.Gpio.Drivers;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class ServiceButton : IServiceButton
    {
        private readonly object _eventsLock = new object();
        private readonly List<InternalEvent> _events = new();
        private readonly Timer _timer;
        private readonly GpioController _controller;

        public ServiceButton()
        {
            var (chip, line) = ChargePointModelProvider.Model == ChargePointModel.Inch
                ? (Chip: 0, Line: 17)
                : (Chip: 1, Line: 18);

            // Created without a due time, so it stays idle until the first falling edge.
            _timer = new Timer(OnButtonTimeout);
            _controller = new GpioController(new LibGpiodDriver(chip));
            _controller.OpenPin(line, PinMode.Input);
            _controller.RegisterCallbackForPinValueChangedEvent(line, PinEventTypes.Falling | PinEventTypes.Rising, OnGpioChanged);
        }

        public void Dispose()
        {
            _controller.Dispose();
            _timer.Dispose();
        }

        public InternalEvent PollEvent()
        {
            lock (_eventsLock)
            {
                if (_events.Count == 0)
                    return null;

                var e = _events.First();
                _events.RemoveAt(0);
                return e;
            }
        }

        private void OnGpioChanged(object sender, PinValueChangedEventArgs eventArgs)
        {
            switch (eventArgs.ChangeType)
            {
                case PinEventTypes.Rising:
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    break;
                case PinEventTypes.Falling:
                    // Another falling edge before the timeout re-arms the timer and restarts the
                    // full 5000 ms.
                    _timer.Change(5000, Timeout.Infinite);
                    break;
            }
        }

        private void OnButtonTimeout(object sender)
        {
            lock (_eventsLock)
            {
                _events.Add(new ServiceButtonPressedInternalEvent());
            }
        }
    }
}
