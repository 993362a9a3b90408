/*
 * Declares two exception types, one named for a response timeout and one for an OCPP violation on
 * the WebSocket, each carrying only a message.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    public class WebSocketResponseTimeoutException : ApplicationException
    {
        public WebSocketResponseTimeoutException(string message) : base(message) { }
    }
    public class WebSocketOcppViolationException : ApplicationException
    {
        public WebSocketOcppViolationException(string message) : base(message) { }
    }
}
