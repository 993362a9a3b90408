/*
 * Sends OCPP 1.6 central system messages as SOAP 1.2 over HTTP POST and maps the replies back to
 * response objects. Each message method passes its request and a slash-prefixed action name to
 * Call. Under one lock shared by all instances, Call has BuildRequest serialize the payload into a
 * WS-Addressing envelope carrying the chargeBoxIdentity header. The reply, including an HTTP 500
 * carrying a SOAP fault, is parsed by ParseResponse only when CallsPrimaryServer is set; otherwise
 * null is returned. SOAP faults become OcppException, and transport failures are logged and
 * rethrown, except when no response arrived at all.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem.Ocpp1_6
{
    class Ocpp16CentralSystemServiceSoapClient : IOcpp16CentralSystemService
    {
        /// <summary>
        /// When false, Call still posts the request but skips ParseResponse, so every message
        /// method returns null whenever it does not throw.
        /// </summary>
        public bool CallsPrimaryServer { get; }
        /// <summary>
        /// Applied as HttpWebRequest.Timeout in whole milliseconds; for example, 30 seconds becomes
        /// 30000.
        /// </summary>
        private readonly TimeSpan _connectionTimeout;
        private readonly IInterfaceInfo _interfaceInfo;
        private readonly CentralSystemClientCommunicationSettings _commSettings;
        /// <summary>
        /// Written into every envelope as the chargeBoxIdentity SOAP header.
        /// </summary>
        private readonly string _chargeBoxIdentity;
        public Ocpp16CentralSystemServiceSoapClient(TimeSpan connectionTimeout, string chargePointIdentity,
                                            CentralSystemClientCommunicationSettings commSettings, IInterfaceInfo interfaceInfo, bool callsPrimaryServer)
        {
            _connectionTimeout = connectionTimeout;
            _chargeBoxIdentity = chargePointIdentity;
            _commSettings = commSettings;
            _interfaceInfo = interfaceInfo;
            CallsPrimaryServer = callsPrimaryServer;
        }

        #region Properties
        /// <summary>
        /// The SOAP 1.2 envelope namespace. ParseResponse looks for Body and Fault only under it,
        /// so a SOAP 1.1 reply fails with the missing Body error.
        /// </summary>
        static readonly XNamespace Soap12Ns = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// The serialized payload is pasted inside the envelope's Body, where an XML declaration
        /// would make the document invalid, so the declaration is omitted.
        /// </summary>
        static readonly XmlWriterSettings XmlWriterSettings = new XmlWriterSettings { OmitXmlDeclaration = true };
        /// <summary>
        /// Registers only the empty prefix for the OCPP namespace, so payload elements in that
        /// namespace are written without a prefix.
        /// </summary>
        private static readonly XmlSerializerNamespaces OcppXmlSerializerNamespaces = new XmlSerializerNamespaces(
            new[] { new XmlQualifiedName("", "urn://Ocpp/Cs/2015/10/") });
        /// <summary>
        /// Static, so sends from every instance, primary and secondary, go out one at a time; the
        /// request object itself is created before the lock is taken.
        /// </summary>
        private static readonly object _webRequestLock = new object();
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        #endregion

        #region SOAP Calls
        /// <summary>
        /// Each wrapper differs only in the action name, which becomes the a:Action header. All of
        /// them share Call's error handling and return null when CallsPrimaryServer is false.
        /// </summary>
        public AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            return Call<AuthorizeRequest, AuthorizeResponse>("/Authorize", request);
        }

        public BootNotificationResponse BootNotification(BootNotificationRequest request)
        {
            return Call<BootNotificationRequest, BootNotificationResponse>("/BootNotification", request);
        }

        public DataTransferResponse DataTransfer(DataTransferRequest request)
        {
            return Call<DataTransferRequest, DataTransferResponse>("/DataTransfer", request);
        }

        public DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request)
        {
            return Call<DiagnosticsStatusNotificationRequest, DiagnosticsStatusNotificationResponse>("/DiagnosticsStatusNotification", request);
        }

        public FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request)
        {
            return Call<FirmwareStatusNotificationRequest, FirmwareStatusNotificationResponse>("/FirmwareStatusNotification", request);
        }

        public HeartbeatResponse Heartbeat(HeartbeatRequest request)
        {
            return Call<HeartbeatRequest, HeartbeatResponse>("/Heartbeat", request);
        }

        public MeterValuesResponse MeterValues(MeterValuesRequest request)
        {
            return Call<MeterValuesRequest, MeterValuesResponse>("/MeterValues", request);
        }

        /// <summary>
        /// Uses the OCPP 1.6 StartTransaction and StopTransaction names, unlike the
        /// TransactionStarted and TransactionStopped methods of ICentralSystemServiceAdapter.
        /// </summary>
        public StartTransactionResponse StartTransaction(StartTransactionRequest request)
        {
            return Call<StartTransactionRequest, StartTransactionResponse>("/StartTransaction", request);
        }

        public StopTransactionResponse StopTransaction(StopTransactionRequest request)
        {
            return Call<StopTransactionRequest, StopTransactionResponse>("/StopTransaction", request);
        }

        public StatusNotificationResponse StatusNotification(StatusNotificationRequest request)
        {
            return Call<StatusNotificationRequest, StatusNotificationResponse>("/StatusNotification", request);
        }
        #endregion

        /// <summary>
        /// Performs one HTTP round trip. Exceptions from serializing, sending or parsing are logged
        /// and rethrown, with one exception: a WebException with no response at all, such as a
        /// timeout, is only logged. The caller then receives null, just as for a non-primary
        /// server.
        /// </summary>
        private TResponse Call<TRequest, TResponse>(string action, TRequest payload)
            where TRequest : class
            where TResponse : class
        {
            var serverUrl = _commSettings.Url;
            TResponse response = null;
            // A fresh request is created per call, because an HttpWebRequest cannot be reused
            // after it has produced a response.
            var request = (HttpWebRequest)WebRequest.Create(serverUrl);
            request.Timeout = (int)_connectionTimeout.TotalMilliseconds;

            // Serializing, sending, reading and parsing all happen inside the lock, so a slow
            // server holds up every other call until this one completes or times out.
            lock (_webRequestLock)
            {
                HttpWebResponse webResponse = null;
                try
                {
                    BuildRequest(request, serverUrl, action, payload);

                    try
                    {
                        // A non-success status makes GetResponse throw. The catch below keeps only
                        // an HTTP 500 response, so its body goes on to ParseResponse. Other
                        // statuses, for example 404, leave webResponse set and reach the outer
                        // WebException handler.
                        webResponse = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException webException)
                    {
                        // Some services return a FaultException with code 500 (InternalServerError)
                        webResponse = webException.Response as HttpWebResponse;
                        //response can still be there
                        if (webResponse == null || webResponse.StatusCode != HttpStatusCode.InternalServerError)
                            throw;
                    }

                    // For secondary servers the body is never read; the response is still disposed
                    // in finally.
                    if (CallsPrimaryServer)
                    {
                        response = ParseResponse<TResponse>(webResponse);
                    }
                }
                catch (OcppException e)
                {
                    // A SOAP fault raised by ParseResponse is logged as a warning and rethrown
                    // without aborting the request.
                    _log.Warn("OCPP fault received for OCPP {0} on {1}: {2}", action, serverUrl, e);
                    throw;
                }
                catch (WebException webException)
                {
                    // Abort releases the connection before any logging or rethrow.
                    request.Abort();

                    // With no HTTP response at all (timeout, refused connection, name resolution
                    // failure), the error is logged but not rethrown, so Call returns null.
                    if (webException.Response == null)
                    {
                        _log.Error("No response received for OCPP {0} on {1}: {2}, status: {3}", action, serverUrl,
                                   webException.Message, webException.Status);
                    }
                    else
                    {
                        // Reached when the exception carries a response but none was assigned to
                        // webResponse, such as a response that is not an HttpWebResponse, so no
                        // status code can be logged.
                        if (webResponse == null)
                        {
                            _log.Error("Invalid response received for OCPP {0} on {1}: {2}, status: {3}", action, serverUrl,
                               webException.Message, webException.Status);
                            throw;
                        }

                        // Here webResponse holds a non-500 HTTP response, for example a 404, so
                        // its status code and description are logged before rethrowing.
                        _log.Error("Error response received for OCPP {0} on {1}: {2}, status: {3}, statusCode: {4}, statusDescription: {5}", action, serverUrl,
                                   webException.Message, webException.Status, webResponse.StatusCode, webResponse.StatusDescription);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    // Catches everything else, such as XML parse errors, the IOException for a
                    // missing Envelope or Body, or an empty Body; the request is aborted, the
                    // error logged and the exception rethrown.
                    request.Abort();
                    _log.Error(e, "Failed to call OCPP {0} on {1}", action, serverUrl);
                    throw;
                }
                finally
                {
                    // Disposed on every path, including the HTTP 500 fault case and secondary
                    // servers whose body is never read.
                    webResponse?.Dispose();
                }
            }

            return response;
        }

        /// <summary>
        /// Serializes the payload, wraps it in the SOAP envelope and writes it as the request body.
        /// Call runs it before GetResponse because it sets the method, content type and content
        /// length.
        /// </summary>
        private void BuildRequest<TRequest>(WebRequest request, string serverUrl, string action, TRequest payload)
        {
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, XmlWriterSettings))
                {
                    // A new XmlSerializer is built for the request type on every call.
                    XmlSerializer serializer = new XmlSerializer(typeof(TRequest));
                    serializer.Serialize(xmlWriter, payload, OcppXmlSerializerNamespaces);
                    // Appears both in the MessageID header and in the request log lines.
                    var messageId = GenerateMessageId();

                    // Placeholders: {0} action, {1} message id, {2} the charger's public address
                    // as From, {3} the server URL as To, {4} the charge box identity, and {5} the
                    // serialized payload taken from the StringWriter's text. Action and To are
                    // marked mustUnderstand.
                    var message = string.Format(
                        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">\n" +
                        "<s:Header>\n" +
                        "<a:Action s:mustUnderstand=\"1\">{0}</a:Action>\n" +
                        "<a:MessageID>{1}</a:MessageID>\n" +
                        "<a:From><a:Address>{2}</a:Address></a:From>\n" +
                        "<a:To s:mustUnderstand=\"1\">{3}</a:To>\n" +
                        "<a:ReplyTo><a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address></a:ReplyTo>\n" +
                        "<h:chargeBoxIdentity xmlns:h=\"urn://Ocpp/Cs/2015/10/\" xmlns=\"urn://Ocpp/Cs/2015/10/\">{4}</h:chargeBoxIdentity>\n" +
                        "</s:Header>" +
                        "<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n" +
                        "{5}\n" +
                        "</s:Body>\n" +
                        "</s:Envelope>"
                    , action, messageId, _interfaceInfo.GetPublicChargerAddress(), serverUrl, _chargeBoxIdentity, textWriter);

                    // The full envelope is logged only at Verbose level or above; otherwise only
                    // the action, URL and message id are logged at Debug.
                    if (_log.LoggingLevel >= LoggingLevel.Verbose)
                    {
                        _log.Verbose("REQUEST {0} @ {1} {2}\n{3}", action, serverUrl, messageId, message);
                    }
                    else
                    {
                        _log.Debug("REQUEST {0} @ {1} {2}", action, serverUrl, messageId);
                    }

                    // ContentLength must equal the UTF-8 byte count, not the string length: a
                    // character such as é is one char but two bytes.
                    var bytes = Encoding.UTF8.GetBytes(message);
                    request.Method = "POST";
                    // This is the SOAP 1.2 media type; the action travels in the a:Action header,
                    // and no SOAPAction HTTP header is set.
                    request.ContentType = "application/soap+xml; charset=utf-8";
                    request.ContentLength = bytes.Length;

                    // Writing here sends the request body; Call fetches the response afterwards
                    // with GetResponse.
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                        requestStream.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a random UUID-shaped id of 32 hex digits, with a dash after digits 7, 11, 15 and
        /// 19 (zero based). That gives groups of 8-4-4-4-12 and, with the urn:uuid: prefix, a
        /// string of 45 characters.
        /// </summary>
        private static string GenerateMessageId()
        {
            const string chars = "0123456789abcdef";
            var random = new Random();
            var result = new StringBuilder();
            result.Append("urn:uuid:");
            // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx
            for (int i = 0; i < 32; i++)
            {
                // random.Next(16) returns 0 to 15, each value picking one lowercase hex digit.
                var r = random.Next(chars.Length);
                result.Append(chars[r]);
                switch (i)
                {
                    // i is zero based, so i = 7 follows the eighth digit and closes the first
                    // group of 8.
                    case 7:
                    case 11:
                    case 15:
                    case 19:
                        result.Append('-');
                        break;
                    default:
                        break;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Reads the whole reply and checks the SOAP envelope structure. It then deserializes the
        /// first Body child as TResponse or, when a Fault is present, throws an OcppException.
        /// </summary>
        private TResponse ParseResponse<TResponse>(WebResponse response)
            where TResponse : class
        {
            TResponse responseObject;
            using (var reader = response.GetResponseStream())
            {
                using (var streamReader = new StreamReader(reader))
                {
                    var xmlString = streamReader.ReadToEnd();
                    _log.Verbose("RESPONSE\n{0}", xmlString);
                    var xDocument = XDocument.Parse(xmlString);
                    // Only the local name is checked, so an Envelope in any namespace passes this
                    // step.
                    if (xDocument.Root.Name.LocalName != "Envelope")
                    {
                        throw new IOException("Missing Envelope element in SOAP response");
                    }
                    var xBody = xDocument.Root.Element(Soap12Ns + "Body");
                    if (xBody == null)
                    {
                        throw new IOException("Missing Body element in SOAP response");
                    }
                    // First throws InvalidOperationException on an empty Body, which Call logs and
                    // rethrows through its general handler.
                    var xElement = xBody.Elements().First();
                    _log.Debug("RESPONSE name: " + xElement.Name.LocalName);
                    // xElement, the first Body child, is deserialized either as the expected
                    // response or as the fault, depending on whether a Fault child exists.
                    if (xBody.Element(Soap12Ns + "Fault") == null)
                    {
                        responseObject = FromXElement<TResponse>(xElement);
                    }
                    else
                    {
                        // Maps fault code and subcode to an OcppFaultEnum. Under
                        // PropertyConstraintViolation, the subcodes SendTimeoutExceededViolation,
                        // PropertyConstraintViolation and TooFarInFutureViolation map to
                        // SendTimeoutExceededViolation, PropertyConstraintViolation1 and
                        // TooFarInFutureViolation. Under FormationViolation,
                        // TransactionIdOutOfRange maps to ValueOutOfBoundsException. Every other
                        // combination, including any other fault code, maps to
                        // TransactionIdNotIntegerException. For example, FormationViolation with
                        // subcode TransactionIdOutOfRange throws ValueOutOfBoundsException with
                        // the fault's reason text.
                        var fault = FromXElement<SerializedFault>(xElement).ToFault();
                        OcppFaultEnum faultEnumValue;
                        switch (fault.Code.Value)
                        {
                            case FaultCodeEnum.PropertyConstraintViolation:
                                faultEnumValue = fault.Code.Subcode.Value == FaultSubcodeEnum.SendTimeoutExceededViolation
                                    ? OcppFaultEnum.SendTimeoutExceededViolation
                                    : fault.Code.Subcode.Value == FaultSubcodeEnum.PropertyConstraintViolation
                                        ? OcppFaultEnum.PropertyConstraintViolation1
                                        : fault.Code.Subcode.Value == FaultSubcodeEnum.TooFarInFutureViolation
                                            ? OcppFaultEnum.TooFarInFutureViolation
                                            : OcppFaultEnum.TransactionIdNotIntegerException;
                                break;
                            case FaultCodeEnum.FormationViolation:
                                faultEnumValue = fault.Code.Subcode.Value == FaultSubcodeEnum.TransactionIdNotInteger
                                    ? OcppFaultEnum.TransactionIdNotIntegerException
                                    : fault.Code.Subcode.Value == FaultSubcodeEnum.TransactionIdOutOfRange
                                        ? OcppFaultEnum.ValueOutOfBoundsException
                                        : OcppFaultEnum.TransactionIdNotIntegerException;
                                break;
                            default:
                                faultEnumValue = OcppFaultEnum.TransactionIdNotIntegerException;
                                break;
                        }
                        // Thrown out of the using blocks, which still dispose the readers; Call
                        // catches it, logs a warning and rethrows.
                        throw new OcppException(faultEnumValue, fault.Reason.Text);
                    }
                }
            }
            return responseObject;
        }

        /// <summary>
        /// Deserializes T through an XmlReader over the given node, so the element's name and
        /// namespace must match what XmlSerializer expects for T.
        /// </summary>
        private static T FromXElement<T>(XNode xElement)
        {
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(xElement.CreateReader());
        }
    }
}
