/*
 * Dispatches each decoded OCPP JSON frame by its message-type code. Calls go to the base request
 * handling and may yield a reply array, results go to response handling, and error frames go to
 * fault handling. Frames without a message ID or with an unknown type code are logged and dropped.
 * Communication faults raised while handling an error frame are translated into OCPP fault
 * categories and rethrown as OcppException.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    internal class OcppWire : Wire
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public OcppWire(
            WebSocket socket,
            IPAddress remoteAddress,
            Dictionary<string, Handler> handlers,
            JsonSerializer serializer,
            WireMessageLogger messageLogger)

            : base(handlers, socket, remoteAddress, "OcppWire.Wire", serializer, messageLogger)
        {
        }

        protected override JArray HandleMessage(JArray message)
        {
            // Element 0 is the type code and element 1 the message ID; a frame shorter than two
            // elements or with a non-numeric code throws here instead of being logged.
            var messageCode = (int)message[0];
            string messageId = message[1].Value<string>();

            // Without an ID nothing can be correlated, so the frame is ignored and null is
            // returned.
            if (string.IsNullOrEmpty(messageId))
            {
                _log.Warn("Missing message ID");
                return null;
            }

            switch (messageCode)
            {
            case CallCode: // request
                // Only this branch can return a non-null array.
                return HandleRequest(message, messageId);
            case ResultCode: // response
                HandleResponse(message, messageId);
                return null;
            case FaultCode: // fault
                try
                {
                    HandleFault(message, messageId);
                }
                catch (CommFaultException ex)
                {
                    // Formation and constraint violations all collapse to Sender_ProtocolError,
                    // while NotImplemented and NotSupported both become Receiver_NotSupported.
                    // GenericError and any unlisted code become Receiver_InternalError; for
                    // example, a TypeConstraintViolation is rethrown as Sender_ProtocolError.
                    var fault = ex.FaultCode switch
                    {
                        CommFaultCode.NotImplemented => OcppFaultEnum.Receiver_NotSupported,
                        CommFaultCode.NotSupported => OcppFaultEnum.Receiver_NotSupported,
                        CommFaultCode.InternalError => OcppFaultEnum.Receiver_InternalError,
                        CommFaultCode.ProtocolError => OcppFaultEnum.Sender_ProtocolError,
                        CommFaultCode.SecurityError => OcppFaultEnum.Sender_SecurityError,
                        CommFaultCode.FormationViolation => OcppFaultEnum.Sender_ProtocolError,
                        CommFaultCode.PropertyConstraintViolation => OcppFaultEnum.Sender_ProtocolError,
                        CommFaultCode.OccurrenceConstraintViolation => OcppFaultEnum.Sender_ProtocolError,
                        CommFaultCode.TypeConstraintViolation => OcppFaultEnum.Sender_ProtocolError,
                        CommFaultCode.GenericError => OcppFaultEnum.Receiver_InternalError,
                        _ => OcppFaultEnum.Receiver_InternalError,
                    };

                    // Keeps the text of the communication fault as the OCPP exception message.
                    throw new OcppException(fault, ex.Message);
                }
                return null;
            default:
                _log.Warn($"Invalid message type `{messageCode}`");
                return null;
            }
        }
    }
}
