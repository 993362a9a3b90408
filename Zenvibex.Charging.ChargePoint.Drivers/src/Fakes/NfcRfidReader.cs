/*
 * Simulates an RFID reader fed over JSON-RPC. Handle, registered under "NfcRfidReader", queues a
 * card-swipe event for each request with an idTag. PollEvent hands the events out one at a time in
 * arrival order and returns null when none wait. The concurrent queue lets Handle and PollEvent
 * run on different threads without a lock.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common.BE;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated RFID reader: an "NfcRfidReader" request with "idTag" swipes that card.
    /// </summary>
    internal class NfcRfidReader : INfcRfidReader
    {
        private readonly ConcurrentQueue<InternalEvent> _events = new ConcurrentQueue<InternalEvent>();

        public NfcRfidReader(Server server)
        {
            server.Register("NfcRfidReader", Handle);
        }

        public bool HardReset() => true;

        public InternalEvent PollEvent() => _events.TryDequeue(out var e) ? e : null;

        private JObject Handle(JObject request)
        {
            var response = new JObject();

            try
            {
                var idTag = request["idTag"]?.Value<string>();
                // A missing or empty idTag queues nothing and returns an error.
                if (string.IsNullOrEmpty(idTag))
                {
                    response["error"] = "idTag missing";
                    return response;
                }

                _events.Enqueue(new RfidCardSwipedInternalEvent(new IdTag(idTag)));
            }
            catch (Exception exception)
            {
                response["error"] = exception.ToString();
            }

            return response;
        }
    }
}
