/*
 * Answers OCPP 1.6 SOAP 1.2 calls sent from a central system to this charge point. The raw request
 * text is parsed and its envelope and header are checked. The first body element is then
 * deserialized by its local name and passed to the injected adapter, and the adapter's result is
 * serialized into a reply envelope. Rejected requests and handled exceptions are returned as SOAP
 * Fault envelopes built by CreateOcppFault. The enabled flag and the expected charge box identity
 * are read from the shared ChargePointSettingsProvider on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;

#pragma warning disable CA1307

namespace Zenvibex.Charging.ChargePoint.Comm.ChargePoint.Ocpp1_6
{
    internal class Ocpp16ChargePointServiceSoapHandler : IChargePointServiceSoapHandler
    {
        /// <summary>
        /// Receives every dispatched request; it is set only by the constructor.
        /// </summary>
        private IOcpp16ChargePointServiceAdapter _adapter;

        /// <summary>
        /// The adapter should already hold its service core, as the factory injects it before
        /// calling this.
        /// </summary>
        public Ocpp16ChargePointServiceSoapHandler(IOcpp16ChargePointServiceAdapter adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// Two inner try blocks split failures by phase. Anything thrown while reading the envelope
        /// becomes ProtocolError. Anything thrown during deserialization, the adapter call or reply
        /// building becomes InternalError. OcppException keeps its own fault type in both phases.
        /// </summary>
        public string GetWebServiceResponse(string request)
        {
            // This check runs before any parsing, so when communication is off even a null or
            // malformed request gets a NotSupported fault.
            if (ChargePointSettingsProvider.Settings.CentralSystem.CommunicationEnabled == false)
            {
                return CreateOcppFault(OcppFaultEnum.NotSupported, "OCPP disabled on charge point");
            }

            _log.Debug("GetWebServiceResponse is processing OCPP 1.6 request...");

            if (request == null)
            {
                _log.Verbose("content is null");
            }
            else
            {
                // The full request text is written only at Verbose level.
                _log.Verbose("content = {0}", request);
            }


            // These are the SOAP 1.2, OCPP charge point and WS-Addressing namespaces. Header, Body
            // and chargeBoxIdentity are found only under these exact namespaces.
            var ns = XNamespace.Get("http://www.w3.org/2003/05/soap-envelope");
            var ocppNs = XNamespace.Get("urn://Ocpp/Cp/2015/10/");
            var wsaNs = XNamespace.Get("http://www.w3.org/2005/08/addressing");

            // Progress marker logged with any exception: "A" while reading the request, "AB"
            // during dispatch, "ABC" while building the reply envelope and "ABCD" while converting
            // it to text.
            var path = "A";

            try
            {
                string name;
                XElement action;
                string messageId;

                try
                {
                    //retrieve request object
                    var envelope = XDocument.Parse(request);
                    // A null or non-XML request makes XDocument.Parse throw, which the generic
                    // catch below turns into "Request format is invalid.". The root is matched by
                    // local name only, so a SOAP 1.1 envelope passes here but fails the namespaced
                    // Header lookup next.
                    if (envelope.Root?.Name.LocalName != "Envelope")
                    {
                        return CreateOcppFault(OcppFaultEnum.ProtocolError, "Missing Envelope element");
                    }

                    var headerElement = envelope.Root.Element(ns + "Header");
                    if (headerElement == null)
                    {
                        return CreateOcppFault(OcppFaultEnum.ProtocolError, "Missing Header element.");
                    }


                    var bodyElement = envelope.Root.Element(ns + "Body");
                    if (bodyElement == null)
                    {
                        return CreateOcppFault(OcppFaultEnum.ProtocolError, "Missing Body element.");
                    }


                    // Only the first child of Body is used and any others are ignored. An empty
                    // Body makes First throw, which also ends as "Request format is invalid.". The
                    // action is taken before the identity check, but nothing is dispatched unless
                    // that check passes.
                    action = bodyElement.Elements().First();
                    name = action.Name.LocalName;

                    // The header value is compared with the configured CentralSystem.Identity by
                    // exact, case-sensitive equality. A mismatch gives the reason "Sender sent the
                    // wrong identity value. Wrong chargeBoxIdentity.".
                    var xChargeBoxIdentityElement = headerElement.Element(ocppNs + "chargeBoxIdentity");
                    if (xChargeBoxIdentityElement == null)
                    {
                        return CreateOcppFault(OcppFaultEnum.ProtocolError, "Missing chargeBoxIdentity header.");
                    }

                    var xChargeBoxIdentity = xChargeBoxIdentityElement.Value;
                    var settings = ChargePointSettingsProvider.Settings;

                    if (xChargeBoxIdentity != settings.CentralSystem.Identity)
                    {
                        return CreateOcppFault(OcppFaultEnum.IdentityMismatch, "Wrong chargeBoxIdentity.");
                    }

                    // MessageID is optional; without it messageId stays null and the reply header
                    // is left empty. An empty MessageID element yields an empty string, not null,
                    // so Action and RelatesTo are still written.
                    var xMessageIdElement = headerElement.Element(wsaNs + "MessageID");
                    if (xMessageIdElement == null)
                    {
                        messageId = null;
                    }
                    else
                    {
                        messageId = xMessageIdElement.Value;
                    }
                }
                catch (OcppException ocppEx)
                {
                    _log.Debug(ocppEx, "path = {0}", path);
                    return CreateOcppFault(ocppEx.Fault, ocppEx.Message);
                }
                catch (ApplicationException appEx)
                {
                    // The exception's own message becomes the fault detail, while the generic case
                    // below replaces any other exception text with a fixed message.
                    _log.Debug(appEx, "path = {0}", path);
                    return CreateOcppFault(OcppFaultEnum.ProtocolError, appEx.Message);
                }
                catch (Exception ex)
                {
                    _log.Debug(ex, "path = {0}", path);
                    return CreateOcppFault(OcppFaultEnum.ProtocolError, "Request format is invalid.");
                }


                //execute request
                try
                {
                    path += "B";

                    _log.Debug("messageTypeName: {0}", name);

                    XElement responseContentElement;
                    string actionContent;

                    // Dispatch uses the local name only; the element's namespace is not checked.
                    // Each case deserializes the element into its request type, calls the matching
                    // adapter method, serializes the result and sets the WS-Addressing action for
                    // the reply. A new case must assign both responseContentElement and
                    // actionContent. Deserialization errors surface in this block, so a body that
                    // fails to map yields InternalError, not ProtocolError.
                    switch (name)
                    {
                        case "cancelReservationRequest":
                            var cancelReservationRequest = FromXElement<CancelReservationRequest>(action);
                            var cancelReservationResponse = _adapter.CancelReservation(cancelReservationRequest);
                            responseContentElement = ToXElement(cancelReservationResponse);
                            actionContent = "/CancelReservationResponse";
                            break;

                        case "changeAvailabilityRequest":
                            var changeAvailabilityRequest = FromXElement<ChangeAvailabilityRequest>(action);
                            var changeAvailabilityResponse = _adapter.ChangeAvailability(changeAvailabilityRequest);
                            responseContentElement = ToXElement(changeAvailabilityResponse);
                            actionContent = "/ChangeAvailabilityResponse";
                            break;

                        case "changeConfigurationRequest":
                            var changeConfigurationRequest = FromXElement<ChangeConfigurationRequest>(action);
                            var changeConfigurationResponse = _adapter.ChangeConfiguration(changeConfigurationRequest);
                            responseContentElement = ToXElement(changeConfigurationResponse);
                            actionContent = "/ChangeConfigurationResponse";
                            break;

                        case "clearCacheRequest":
                            var clearCacheRequest = FromXElement<ClearCacheRequest>(action);
                            var clearCacheResponse = _adapter.ClearCache(clearCacheRequest);
                            responseContentElement = ToXElement(clearCacheResponse);
                            actionContent = "/ClearCacheResponse";
                            break;

                        case "clearChargingProfileRequest":
                            var clearChargingProfileRequest = FromXElement<ClearChargingProfileRequest>(action);
                            var clearChargingProfileResponse = _adapter.ClearChargingProfile(clearChargingProfileRequest);
                            responseContentElement = ToXElement(clearChargingProfileResponse);
                            actionContent = "/ClearChargingProfileResponse";
                            break;

                        case "dataTransferRequest":
                            var dataTransferRequest = FromXElement<DataTransferRequest2>(action);
                            var dataTransferResponse = _adapter.DataTransfer(dataTransferRequest);
                            responseContentElement = ToXElement(dataTransferResponse);
                            actionContent = "/DataTransferResponse";
                            break;

                        case "getConfigurationRequest":
                            var getConfigurationRequest = FromXElement<GetConfigurationRequest>(action);
                            var getConfigurationResponse = _adapter.GetConfiguration(getConfigurationRequest);
                            responseContentElement = ToXElement(getConfigurationResponse);
                            actionContent = "/GetConfigurationResponse";
                            break;

                        case "getDiagnosticsRequest":
                            var getDiagnosticsRequest = FromXElement<GetDiagnosticsRequest>(action);
                            var getDiagnosticsResponse = _adapter.GetDiagnostics(getDiagnosticsRequest);
                            responseContentElement = ToXElement(getDiagnosticsResponse);
                            actionContent = "/GetDiagnosticsResponse";
                            break;

                        case "getLocalListVersionRequest":
                            var getLocalListVersionRequest = FromXElement<GetLocalListVersionRequest>(action);
                            var getLocalListVersionResponse = _adapter.GetLocalListVersion(getLocalListVersionRequest);
                            responseContentElement = ToXElement(getLocalListVersionResponse);
                            actionContent = "/GetLocalListVersionResponse";
                            break;

                        case "remoteStartTransactionRequest":
                            var remoteStartTransactionRequest = FromXElement<RemoteStartTransactionRequest>(action);
                            var remoteStartTransactionResponse = _adapter.RemoteStartTransaction(remoteStartTransactionRequest);
                            responseContentElement = ToXElement(remoteStartTransactionResponse);
                            actionContent = "/RemoteStartTransactionResponse";
                            break;

                        case "remoteStopTransactionRequest":
                            var remoteStopTransactionRequest = FromXElement<RemoteStopTransactionRequest>(action);
                            var remoteStopTransactionResponse = _adapter.RemoteStopTransaction(remoteStopTransactionRequest);
                            responseContentElement = ToXElement(remoteStopTransactionResponse);
                            actionContent = "/RemoteStopTransactionResponse";
                            break;

                        case "getCompositeScheduleRequest":
                            var getCompositeScheduleRequest = FromXElement<GetCompositeScheduleRequest>(action);
                            var getCompositeScheduleResponse = _adapter.GetCompositeSchedule(getCompositeScheduleRequest);
                            responseContentElement = ToXElement(getCompositeScheduleResponse);
                            actionContent = "/GetCompositeScheduleResponse";
                            break;

                        case "reserveNowRequest":
                            var reserveNowRequest = FromXElement<ReserveNowRequest>(action);
                            var reserveNowResponse = _adapter.ReserveNow(reserveNowRequest);
                            responseContentElement = ToXElement(reserveNowResponse);
                            actionContent = "/ReserveNowResponse";
                            break;

                        case "resetRequest":
                            var resetRequest = FromXElement<ResetRequest>(action);
                            var resetResponse = _adapter.Reset(resetRequest);
                            responseContentElement = ToXElement(resetResponse);
                            actionContent = "/ResetResponse";
                            break;

                        case "sendLocalListRequest":
                            var sendLocalListRequest = FromXElement<SendLocalListRequest>(action);
                            var sendLocalListResponse = _adapter.SendLocalList(sendLocalListRequest);
                            responseContentElement = ToXElement(sendLocalListResponse);
                            actionContent = "/SendLocalListResponse";
                            break;

                        case "setChargingProfileRequest":
                            var setChargingProfileRequest = FromXElement<SetChargingProfileRequest>(action);
                            var setChargingProfileResponse = _adapter.SetChargingProfile(setChargingProfileRequest);
                            responseContentElement = ToXElement(setChargingProfileResponse);
                            actionContent = "/SetChargingProfileResponse";
                            break;

                        case "triggerMessageRequest":
                            var triggerMessageRequest = FromXElement<TriggerMessageRequest>(action);
                            var triggerMessageResponse = _adapter.TriggerMessage(triggerMessageRequest);
                            responseContentElement = ToXElement(triggerMessageResponse);
                            actionContent = "/TriggerMessageResponse";
                            break;

                        case "unlockConnectorRequest":
                            var unlockConnectorRequest = FromXElement<UnlockConnectorRequest>(action);
                            var unlockConnectorResponse = _adapter.UnlockConnector(unlockConnectorRequest);
                            responseContentElement = ToXElement(unlockConnectorResponse);
                            actionContent = "/UnlockConnectorResponse";
                            break;

                        case "updateFirmwareRequest":
                            var updateFirmwareRequest = FromXElement<UpdateFirmwareRequest>(action);
                            var updateFirmwareResponse = _adapter.UpdateFirmware(updateFirmwareRequest);
                            responseContentElement = ToXElement(updateFirmwareResponse);
                            actionContent = "/UpdateFirmwareResponse";
                            break;

                        // An unknown name is answered with NotSupported. For example, "fooRequest"
                        // gives the reason "The receiver does not support the requested operation.
                        // Type of request was: fooRequest".
                        default:
                            return CreateOcppFault(OcppFaultEnum.NotSupported, "Type of request was: " + name);
                    }


                    // Action carries mustUnderstand=1 in the SOAP namespace, and RelatesTo echoes
                    // the request's MessageID so the caller can pair reply with request.
                    var responseHeaderElement = new XElement(ns + "Header");
                    if (messageId != null)
                    {
                        responseHeaderElement.Add(new XElement(wsaNs + "Action", new XAttribute(ns + "mustUnderstand", 1), actionContent));
                        responseHeaderElement.Add(new XElement(wsaNs + "RelatesTo", messageId));
                    }


                    path += "C";

                    // The reply envelope uses the prefixes s and a, and Body declares the xsi and
                    // xsd prefixes around the serialized response content.
                    var document = new XDocument(
                        new XElement(ns + "Envelope",
                            new XAttribute(XNamespace.Xmlns + "s", ns),
                            new XAttribute(XNamespace.Xmlns + "a", wsaNs),
                            responseHeaderElement,
                            new XElement(ns + "Body",
                                new XAttribute(XNamespace.Xmlns + "xsi", @"http://www.w3.org/2001/XMLSchema-instance"),
                                new XAttribute(XNamespace.Xmlns + "xsd", @"http://www.w3.org/2001/XMLSchema"),
                                responseContentElement)));

                    path += "D";
                    return document.ToString();

                }
                catch (OcppException ocppEx)
                {
                    _log.Error(ocppEx, "path = {0}", path);
                    return CreateOcppFault(ocppEx.Fault, ocppEx.Message);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "path = {0}", path);
                    return CreateOcppFault(OcppFaultEnum.InternalError, "");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "path = {0}", path);
                throw;
            }
        }

        /// <summary>
        /// Builds a SOAP 1.2 Fault. Its Code Value is the text "ocpp:Sender" or "ocpp:Receiver",
        /// its Subcode Value is the fault name, and its Reason Text is a fixed English reason
        /// followed by the caller's message. The method is static, so it can be used without a
        /// handler instance.
        /// </summary>
        public static string CreateOcppFault(OcppFaultEnum faultType, string message)
        {
            var faultSender = "";
            var subCode = "";
            var reason = "";

            switch (faultType)
            {
                case OcppFaultEnum.SecurityError:
                    faultSender = "Sender";
                    subCode = "SecurityError";
                    reason = "Sender failed authentication or is not authorized to use the requested operation.";
                    break;

                case OcppFaultEnum.IdentityMismatch:
                    faultSender = "Sender";
                    subCode = "IdentityMismatch";
                    reason = "Sender sent the wrong identity value.";
                    break;

                case OcppFaultEnum.ProtocolError:
                    faultSender = "Sender";
                    subCode = "ProtocolError";
                    reason = "Sender's message does not comply with protocol specification.";
                    break;

                case OcppFaultEnum.InternalError:
                    faultSender = "Receiver";
                    subCode = "InternalError";
                    reason = "An internal error occurred and the receiver is not able to complete the operation.";
                    break;

                case OcppFaultEnum.NotSupported:
                    faultSender = "Receiver";
                    subCode = "NotSupported";
                    reason = "The receiver does not support the requested operation.";
                    break;

                // An unlisted fault type is logged and leaves all three strings empty. That
                // produces Code Value "ocpp:", an empty Subcode and a reason made of a space plus
                // the message.
                default:
                    _log.Error("Unknown faultType: {0}", faultType);
                    break;
            }

            // For ProtocolError with "Missing Body element.", the reason becomes "Sender's message
            // does not comply with protocol specification. Missing Body element.".
            reason = reason + " " + message;

            var ns = XNamespace.Get("http://www.w3.org/2003/05/soap-envelope");
            var ocppNs = XNamespace.Get("urn://Ocpp/Cp/2015/10/");

            // The ocpp prefix declared on the envelope is the one the "ocpp:" text in Code Value
            // refers to.
            var fault =
                new XDocument(
                    new XElement(ns + "Envelope",
                        new XAttribute(XNamespace.Xmlns + "soap", ns),
                        new XAttribute(XNamespace.Xmlns + "ocpp", ocppNs),
                        new XElement(ns + "Body",
                            new XElement(ns + "Fault",
                                new XElement(ns + "Code",
                                    new XElement(ns + "Value",
                                        "ocpp:" + faultSender),
                                    new XElement(ns + "Subcode",
                                        new XElement(ns + "Value",
                                            subCode))),
                                new XElement(ns + "Reason",
                                    new XElement(ns + "Text",
                                        new XAttribute(XNamespace.Xml + "lang", "en-US"),
                                        reason)))))).ToString();

            _log.Debug("OccpFault: {0}", fault);

            return fault;
        }

        /// <summary>
        /// Serializes with XmlSerializer into a text buffer and reparses it into an element that
        /// can be placed in the reply Body. The element's name and namespace follow how
        /// XmlSerializer maps T. A new serializer is created on every call.
        /// </summary>
        public XElement ToXElement<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            using var memoryStream = new StringWriter();
            serializer.Serialize(memoryStream, obj);
            return XElement.Parse(memoryStream.ToString());
        }

        /// <summary>
        /// Reads the element through a reader created over it. XmlSerializer throws
        /// InvalidOperationException if the element does not fit T's mapping, which the dispatch
        /// catch turns into InternalError.
        /// </summary>
        public T FromXElement<T>(XElement xElement)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            return (T)xmlSerializer.Deserialize(xElement.CreateReader());
        }

        private static readonly XNamespace Soap12Ns = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace OcppNs = "urn://Ocpp/Cp/2015/10/";
        private static readonly XNamespace WSAddressingNs = "http://www.w3.org/2005/08/addressing";

        /// <summary>
        /// A static logger shared by all handler instances and by the static CreateOcppFault.
        /// </summary>
        private static ILogger _log = LoggerFactory.CreateLogger();
    }
}


#pragma warning restore CA1307
