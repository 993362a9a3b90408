using System;
using System.Collections.Generic;
using System.Linq;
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
        private readonly object _eventsLock = new object();
        private readonly List<InternalEvent> _events = new List<InternalEvent>();

        public NfcRfidReader(Server server)
        {
            server.Register("NfcRfidReader", Handle);
        }

        public bool HardReset() => true;

        /// <summary>
        /// Returns events oldest first, or null when none are queued.
        /// </summary>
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

        private JObject Handle(JObject request)
        {
            var response = new JObject();

            try
            {
                var idTag = request["idTag"]?.Value<string>();
                if (string.IsNullOrEmpty(idTag))
                {
                    response["error"] = "idTag missing";
                    return response;
                }

                lock (_eventsLock)
                {
                    _events.Add(new RfidCardSwipedInternalEvent(new IdTag(idTag)));
                }
            }
            catch (Exception exception)
            {
                response["error"] = exception.ToString();
            }

            return response;
        }
    }
}
