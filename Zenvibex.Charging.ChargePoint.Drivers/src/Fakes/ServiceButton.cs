/*
 * Requests arriving through the server add press events to a concurrent queue, and the driver
 * takes them out one at a time by polling, so the handler and the poller can run on different
 * threads.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated service button: a "ServiceButton" request with "pressed": true presses it once.
    /// </summary>
    internal class ServiceButton : IServiceButton
    {
        private readonly ConcurrentQueue<InternalEvent> _events = new ConcurrentQueue<InternalEvent>();

        public ServiceButton(Server server)
        {
            server.Register("ServiceButton", Handle);
        }

        public void Dispose()
        {
        }

        public InternalEvent PollEvent() => _events.TryDequeue(out var e) ? e : null;

        private JObject Handle(JObject request)
        {
            // A missing or false "pressed" value queues nothing, and the reply is an empty object.
            if (request["pressed"]?.Value<bool>() == true)
            {
                _events.Enqueue(new ServiceButtonPressedInternalEvent());
            }
            return new JObject();
        }
    }
}
