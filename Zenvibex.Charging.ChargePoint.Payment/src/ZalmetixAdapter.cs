/*
 * Drives a networked EMV card terminal through an RTP client library to preauthorize, cancel and
 * capture payments. ConnectTerminal opens the connection and blocks until the library's connection
 * callback stores the terminal handle, and each public operation calls it first. Preauthorize only
 * starts the card transaction. Its outcome arrives later in EmvTransactionCallback, which decodes
 * the returned BER-TLV data into PaymentDetails and raises EmvPreauthorizationEvent. Cancel and
 * capture send that stored raw TLV back to the terminal's clearing call, and a timeout drops the
 * connection so the next call reconnects.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using Zalmetix.RTP.Native;
using Zalmetix.RTP.Native.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    /// <summary>
    /// Signature of EmvPreauthorizationEvent; each raised result carries one PaymentDetails.
    /// </summary>
    public delegate void EmvPreauthorizationEventHandler(PaymentDetails paymentDetails);

    internal class ZalmetixAdapter : IPaymentTerminalAdapter
    {
        public event EmvPreauthorizationEventHandler EmvPreauthorizationEvent;

        private static ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Set only by ConnectionEvent on CONNECT. It is cleared on DISCONNECT or after an
        /// operation timeout. A non-null value means connected, and ConnectTerminal and
        /// DisconnectTerminal use it as their early-exit test.
        /// </summary>
        ITerminal _terminal;
        /// <summary>
        /// A new pool is created each time ConnectTerminal finds no terminal, and the connection
        /// and EMV callbacks are attached to it.
        /// </summary>
        RtpTerminalPool _rtpHandler;
        RtpClientAdapter _rtpAdapter;
        /// <summary>
        /// Guards _terminal and the connect and disconnect setup. Monitor locks are reentrant, so
        /// the timeout handlers can call DisconnectTerminal while already holding it.
        /// </summary>
        private readonly object _terminalLock = new object();
        /// <summary>
        /// Lets only one Preauthorize run at a time. Cancel and capture do not take this lock.
        /// </summary>
        private readonly object _preauthorizeLock = new object();
        private PaymentTerminalSettings _paymentTerminalConfig;
        /// <summary>
        /// Maps field names to EMV tags written as uppercase hex strings. Lookups compare these
        /// strings with tag bytes rendered by BitConverter with the hyphens removed, and
        /// Preauthorize parses them as base 16 when it adds tags.
        /// </summary>
        private static readonly Dictionary<string, string> _tlvTag = new Dictionary<string, string>
        {
            {"AmountAuthorized", "9F02"},
            {"CaptureAmount", "DFCA2D" },
            {"PreauthorizationId", "DFCA09" },
            { "TransactionType", "9C"},
            { "CurrencyCode", "5F2A" },
            { "EnableCardHashing", "DFCA6C"},
            { "TransactionReference", "DFCA03"},
            { "BrandName", "DFCA0A"},
            { "MaskedPrimaryAccountNumber", "DFCA0B"}
        };

        // Values are ISO 4217 numeric currency codes, BCD encoded
        private static readonly Dictionary<Settings.Currency, byte[]> _currencyCode = new Dictionary<Settings.Currency, byte[]>
        {
            { Settings.Currency.EUR, new byte[] { 9, 120 } },
            { Settings.Currency.USD, new byte[] { 8, 64 } },
            { Settings.Currency.GBP, new byte[] { 8, 38 } },
            { Settings.Currency.HRK, new byte[] { 1, 145 } },
            { Settings.Currency.CHF, new byte[] { 7, 86 } }
        };

        /// <summary>
        /// Maps each terminal status the callback handles to the domain status, and several error
        /// kinds collapse to Failure. A status not listed here makes the lookup in
        /// EmvTransactionCallback throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<EmvTxnStatusType, PreauthorizationStatus> _preauthorizationStatusDict = new Dictionary<EmvTxnStatusType, PreauthorizationStatus>
        {
            { EmvTxnStatusType.Approved, PreauthorizationStatus.Approved},
            { EmvTxnStatusType.UserAbort, PreauthorizationStatus.UserAbort },
            { EmvTxnStatusType.Declined, PreauthorizationStatus.Declined},
            { EmvTxnStatusType.AbortFromTerminalPanel, PreauthorizationStatus.AbortFromTerminalPanel },
            { EmvTxnStatusType.FinTecTransactionCanceled, PreauthorizationStatus.Cancelled},
            { EmvTxnStatusType.Failure, PreauthorizationStatus.Failure },
            { EmvTxnStatusType.TerminalError, PreauthorizationStatus.Failure },
            { EmvTxnStatusType.AbortFromHost, PreauthorizationStatus.Failure },
            { EmvTxnStatusType.Error, PreauthorizationStatus.Failure },
            { EmvTxnStatusType.InvalidCard, PreauthorizationStatus.InvalidCard },
            { EmvTxnStatusType.NoCard, PreauthorizationStatus.CardNotPresented },
        };

        /// <summary>
        /// Set by ConnectionEvent. ConnectTerminal resets it before connecting and waits on it
        /// outside _terminalLock, so the callback, which takes that lock, can run.
        /// </summary>
        private ManualResetEvent _connectTerminalEvent = new ManualResetEvent(false);
        /// <summary>
        /// The same handshake for disconnecting, between DisconnectTerminal and the DISCONNECT
        /// callback.
        /// </summary>
        private ManualResetEvent _disconnectTerminalEvent = new ManualResetEvent(false);

        /// <summary>
        /// Only stores the settings; nothing connects until the first ConnectTerminal call.
        /// </summary>
        public ZalmetixAdapter(PaymentTerminalSettings config)
        {
            _paymentTerminalConfig = config;
        }

        /// <summary>
        /// Returns at once while a terminal handle is held. Otherwise it builds a fresh pool and
        /// adapter, starts the connection and waits up to ConnectTimeout for the CONNECT callback.
        /// A bad address, a connect failure or a wait timeout gives TERMINAL_CONNECTION_ERROR;
        /// other failures give UNKNOWN.
        /// </summary>
        public void ConnectTerminal()
        {
            try
            {
                lock (_terminalLock)
                {
                    if (_terminal != null)
                        return;

                    _rtpHandler = new RtpTerminalPool();
                    _rtpHandler.ConnectionEvent += new ConnectionEventHandler(ConnectionEvent);
                    _rtpHandler.EmvEvent += new EmvEvent(EmvTransactionCallback);
                    _rtpAdapter = new RtpClientAdapter(_rtpHandler);
                    try
                    {
                        // IPAddress.Parse throws on a malformed Ip setting, and the catch below
                        // reports that as a connection error.
                        var ipPort = new IPEndPoint(IPAddress.Parse(_paymentTerminalConfig.Ip), _paymentTerminalConfig.Port);
                        // Reset before Connect so a signal left over from an earlier connection
                        // cannot end the wait early.
                        _connectTerminalEvent.Reset();
                        _rtpAdapter.Connect(ipPort, (int)(_paymentTerminalConfig.ConnectTimeout.TotalMilliseconds));
                    }
                    catch (Exception ex)
                    {
                        throw new PaymentTerminalException(PaymentExceptionCode.TERMINAL_CONNECTION_ERROR, "An error has occurred. Please check the ethernet connection and try again.", ex);
                    }
                }

                // The wait happens outside _terminalLock because ConnectionEvent needs that lock
                // to store the terminal and set this event.
                if (_connectTerminalEvent.WaitOne(_paymentTerminalConfig.ConnectTimeout) == false)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.TERMINAL_CONNECTION_ERROR, $"After {_paymentTerminalConfig.ConnectTimeout} ms terminal did not encouter connectionEvent.", null);
                }
                Console.WriteLine("Connected with terminal.");
                _log.Info("Connected with terminal.");

                // A DISCONNECT callback may have cleared _terminal again after the connect event
                // was set.
                if (_terminal == null)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "After successfully connecting terminal is null!", null);
                }
                return;
            }
            catch (PaymentTerminalException)
            {
                // Rethrown unchanged so the specific codes above are not rewrapped as UNKNOWN by
                // the general catch; the other methods follow the same pattern.
                throw;
            }
            catch (Exception ex)
            {
                throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "An unknown error has occurred in ConnectTerminal.", ex);
            }
        }

        /// <summary>
        /// Returns at once when not connected. A failing Disconnect call is only logged and leaves
        /// _terminal as it is. A DISCONNECT callback that does not arrive within ConnectTimeout is
        /// also only logged, so callers never get an exception for a disconnect timeout.
        /// </summary>
        public void DisconnectTerminal()
        {
            try
            {
                lock (_terminalLock)
                {
                    if (_terminal == null)
                        return;

                    try
                    {
                        // Reset first so an earlier signal cannot satisfy the wait below.
                        _disconnectTerminalEvent.Reset();
                        _rtpAdapter.Disconnect();
                    }
                    catch (Exception)
                    {
                        _log.Warn($"Disconnect terminal failed.");
                        return;
                    }
                }

                if (_disconnectTerminalEvent.WaitOne(_paymentTerminalConfig.ConnectTimeout) == false)
                {
                    _log.Warn($"After {_paymentTerminalConfig.ConnectTimeout} ms terminal did not encouter disconnectEvent.");
                }
                return;
            }
            catch (PaymentTerminalException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "An unknown error has occurred in DisconnectTerminal.", ex);
            }
        }

        /// <summary>
        /// Library callback. CONNECT stores the terminal handle and releases ConnectTerminal's
        /// wait, and DISCONNECT clears the handle and releases DisconnectTerminal's wait. Other
        /// event types are logged and otherwise ignored.
        /// </summary>
        private void ConnectionEvent(RtpTerminalPool sender, ITerminal terminal, ConnectEventType type)
        {
            lock (_terminalLock)
            {
                _log.Verbose("Connection event raised: " + type);
                switch (type)
                {
                    case ConnectEventType.CONNECT:
                        _terminal = terminal;
                        _connectTerminalEvent.Set();
                        break;
                    case ConnectEventType.DISCONNECT:
                        _terminal = null;
                        _disconnectTerminalEvent.Set();
                        break;
                }
            }
        }

        private void OnEmvPreauthorizationEvent(PaymentDetails paymentDetails)
        {
            EmvPreauthorizationEvent?.Invoke(paymentDetails);
        }

        /// <summary>
        /// Result of a preauthorization. Preauthorize returns before this callback runs, so this
        /// event is the only way callers learn the outcome. Unless the status is a cancellation, a
        /// missing or unparsable preauthorization ID raises a DataError event first; an approved
        /// transaction in that case is also cancelled on the terminal, since it could not be
        /// captured or released later. The final event below is raised in every case. The terminal
        /// passes a null tlv when its event carries none.
        /// </summary>
        private void EmvTransactionCallback(RtpTerminalPool sender, ITerminal terminal, EmvTxnStatusType status, byte[] tlv)
        {
            // Decoding is skipped for a null tlv, but the BerTlv is still created so the tag
            // lookups below have an object to search.
            var berTlv = new BerTlv();
            if (tlv != null)
                berTlv.Decode(tlv, 0, tlv.Length);
            // Stays null when the status is a cancellation, because no ID is read then. It also
            // stays null when the ID tag is missing or fails to parse.
            uint? preauthorizationId = null;

            if (status != EmvTxnStatusType.FinTecTransactionCanceled)
            {
                // Event will be raised before method Preauthorize() will respond. However, transaction ID
                // (preauthorizationId) is secured in tlv argument and event will be raised with decoded transaction ID
                // (preauthorizationId). Upon receiving event, service has to check if result of preauthorization
                // succeeded. If succeeded service will set transaction ID to the received one (preauthorizationId).
                // Otherwise, service will set transaction ID to null.

                // Preauthorization was confirmed, but we didn't get the PreauthorizationId
                var preauthorizationIdBytes = GetTlvValueByTag(berTlv, _tlvTag["PreauthorizationId"]);
                if (preauthorizationIdBytes == null)
                {
                    if (status == EmvTxnStatusType.Approved)
                    {
                        // The whole received tlv becomes RawData, which CancelPreauthorization
                        // sends to the terminal's clearing call.
                        var paymentDetails = new PaymentDetails(null, tlv);
                        try
                        {
                            CancelPreauthorization(paymentDetails);
                            _log.Verbose("Cancelling of approved preauthorization without preauthorizationId successful.");
                        }
                        catch (PaymentTerminalException)
                        {
                            _log.Warn("Cancelling of approved preauthorization without preauthorizationId failed.");
                        }
                        finally
                        {
                            // Inside finally, so DataError is raised whether or not the cancel
                            // succeeded.
                            var paymentDetails2 = new PaymentDetails(preauthorizationId: null, rawData: null)
                            {
                                PreauthorizationStatus = PreauthorizationStatus.DataError
                            };
                            OnEmvPreauthorizationEvent(paymentDetails2);
                        }
                    }
                    else
                    {
                        var paymentDetails2 = new PaymentDetails(preauthorizationId: null, rawData: null)
                        {
                            PreauthorizationStatus = PreauthorizationStatus.DataError
                        };
                        OnEmvPreauthorizationEvent(paymentDetails2);
                    }
                }
                else
                {
                    // The ID arrives as BCD bytes, so rendering them as hex digits and parsing the
                    // result as decimal gives back the number. For example, bytes 00 00 12 34 56
                    // give "0000123456", which parses to 123456.
                    var preauthIdStr = BitConverter.ToString(preauthorizationIdBytes).Replace("-", "");
                    try
                    {
                        // Throws when a byte contains a non-decimal digit such as 0A, or when the
                        // value exceeds uint.MaxValue. Both cases are handled like a missing ID.
                        preauthorizationId = uint.Parse(preauthIdStr);
                    }
                    catch (Exception)
                    {
                        if (status == EmvTxnStatusType.Approved)
                        {
                            var paymentDetails = new PaymentDetails(null, tlv);
                            try
                            {
                                CancelPreauthorization(paymentDetails);
                                _log.Verbose("Cancelling of approved preauthorization without preauthorizationId successful.");
                            }
                            catch (PaymentTerminalException)
                            {
                                _log.Warn("Cancelling of approved preauthorization without preauthorizationId failed.");
                            }
                            finally
                            {
                                var paymentDetails2 = new PaymentDetails(preauthorizationId: null, rawData: null)
                                {
                                    PreauthorizationStatus = PreauthorizationStatus.DataError
                                };
                                OnEmvPreauthorizationEvent(paymentDetails2);
                            }
                        }
                        else
                        {
                            var paymentDetails2 = new PaymentDetails(preauthorizationId: null, rawData: null)
                            {
                                PreauthorizationStatus = PreauthorizationStatus.DataError
                            };
                            OnEmvPreauthorizationEvent(paymentDetails2);
                        }
                    }
                }
            }

            // Comes after any DataError event above, so a subscriber can get two events for one
            // transaction, and on those paths this one has a null preauthorizationId. Each text
            // field is null when its tag is absent.
            var paymentDetailsForEvent = new PaymentDetails(preauthorizationId, tlv)
            {
                PreauthorizationStatus = _preauthorizationStatusDict[status],
                TransactionReference = GetTlvStringByTag(berTlv, _tlvTag["TransactionReference"]),
                CardIssuer = GetTlvStringByTag(berTlv, _tlvTag["BrandName"]),
                MaskedCardNumber = GetTlvStringByTag(berTlv, _tlvTag["MaskedPrimaryAccountNumber"])
            };

            OnEmvPreauthorizationEvent(paymentDetailsForEvent);
        }

        /// <summary>
        /// Searches the decoded tags in order and compares each tag's bytes, rendered as hex
        /// without hyphens, with the table string. For example, bytes DF CA 03 become "DFCA03".
        /// Returns the first match's value read as ASCII, or null if no tag matches.
        /// </summary>
        private string GetTlvStringByTag(BerTlv berTlv, string tag)
        {
            foreach (TlvTag tagRecord in berTlv.getTags)
            {
                var tagFromTlv = BitConverter.ToString(tagRecord.Tag).Replace("-", "");
                if (tag.Equals(tagFromTlv))
                {
                    return Encoding.ASCII.GetString(tagRecord.Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Matches tags the same way as GetTlvStringByTag but returns the raw bytes. It is used
        /// where the value is BCD or where only the tag's presence matters.
        /// </summary>
        private byte[] GetTlvValueByTag(BerTlv berTlv, string tag)
        {
            foreach (TlvTag tagRecord in berTlv.getTags)
            {
                var tagFromTlv = BitConverter.ToString(tagRecord.Tag).Replace("-", "");
                if (tag.Equals(tagFromTlv))
                {
                    return tagRecord.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts a card transaction and returns without waiting for the card; the result comes
        /// only through EmvTransactionCallback. The given preauthorizationId is embedded in the
        /// request as a tag, and the callback parses that same tag from the returned tlv.
        /// </summary>
        public void Preauthorize(uint preauthorizationId, uint amount, Settings.Currency currency)
        {
            try
            {
                lock (_preauthorizeLock)
                {
                    // Reconnects if an earlier timeout dropped the connection. If that fails, it
                    // throws PaymentTerminalException before any TLV is built.
                    ConnectTerminal();

                    var tlvObj = new BerTlv();

                    // Currency Code is a fixed length field exactly 2 bytes in length
                    if (_currencyCode.Keys.Any(code => code.Equals(currency)))
                    {
                        tlvObj.AddTag(Convert.ToUInt32(_tlvTag["CurrencyCode"], 16), _currencyCode[currency]);
                    }
                    else
                    {
                        // An unsupported currency is rejected before anything is sent to the
                        // terminal.
                        throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, $"Currency {currency} not supported!", null);
                    }

                    try
                    {
                        // Written with length 5, which matches the ten hex digits the callback
                        // renders and parses as decimal.
                        tlvObj.AddBcdTag(Convert.ToUInt32(_tlvTag["PreauthorizationId"], 16), preauthorizationId, 5);
                        byte[] preauthTlv = BerTlv.CreateEMVPaymentTxnData(amount, tlvObj);

                        _log.Verbose("Starting EmvCancel()");
                        _terminal.EmvCancel();
                        _log.Verbose("Starting EmvTransaction(tlv) with tlv:\n" + RawTlvToString(preauthTlv));
                        _terminal.EmvTransaction(preauthTlv);
                    }
                    catch (OperationTimeoutException ex)
                    {
                        // A timeout treats the connection as dead. DisconnectTerminal re-enters
                        // _terminalLock, which Monitor allows, and _terminal is then cleared, so
                        // the next ConnectTerminal builds a new connection even if the DISCONNECT
                        // callback never arrives.
                        lock (_terminalLock)
                        {
                            _log.Verbose("Disconnect terminal, set to null.");
                            DisconnectTerminal();
                            _terminal = null;
                        }
                        throw new PaymentTerminalException(PaymentExceptionCode.TERMINAL_CONNECTION_ERROR, "", ex);
                    }
                    catch (OperationProtocolException ex)
                    {
                        throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Check that parameter tlv in EmvTransaction() is not null.", ex);
                    }
                    catch (OperationTerminalException ex)
                    {
                        throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Probably incorrect data (tlv).", ex);
                    }
                    return;
                }
            }
            catch (PaymentTerminalException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "An unknown error has occurred while doing Preauthorization.", ex);
            }
        }

        /// <summary>
        /// Releases a hold by sending the stored raw TLV from the preauthorization result to
        /// EmvClearing with 0 as its first argument, where ExecutePurchase passes 1. It does not
        /// take _preauthorizeLock. EmvTransactionCallback also calls it for approved transactions
        /// that have no usable ID.
        /// </summary>
        public void CancelPreauthorization(PaymentDetails paymentDetails)
        {
            try
            {
                ConnectTerminal();

                try
                {
                    // If RawData is null, building this log text throws before the terminal is
                    // called, and the outer catch turns that into UNKNOWN.
                    _log.Verbose("Starting EmvClearing(0, rawData) with rawData:\n" + RawTlvToString(paymentDetails.RawData));
                    _terminal.EmvClearing(0, paymentDetails.RawData, 60000);
                    return;
                }
                catch (OperationTimeoutException ex)
                {
                    lock (_terminalLock)
                    {
                        _log.Verbose("Disconnect terminal, set to null.");
                        DisconnectTerminal();
                        _terminal = null;
                    }
                    // A timeout drops the connection the same way Preauthorize does, but is
                    // reported as PREAUTH_CANCEL_ERROR.
                    throw new PaymentTerminalException(PaymentExceptionCode.PREAUTH_CANCEL_ERROR, "", ex);
                }
                catch (OperationProtocolException ex)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Check that parameter rawData in EmvClearing() is not null.", ex);
                }
                catch (OperationTerminalException ex)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Probably incorrect rawData.", ex);
                }
            }
            catch (PaymentTerminalException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "An unknown error has occurred while doing CancelPreauthorization.", ex);
            }
        }

        /// <summary>
        /// Captures a held amount. It decodes the stored raw TLV, adds a capture amount when
        /// Purchase has one, re-encodes the data and sends it to EmvClearing with 1. Without a
        /// Purchase amount the stored data is sent unchanged, unless it already contains a capture
        /// amount tag, in which case it is refused.
        /// </summary>
        public void ExecutePurchase(PaymentDetails paymentDetails)
        {
            try
            {
                ConnectTerminal();

                var tlvObj = new BerTlv();
                tlvObj.Decode(paymentDetails.RawData, 0, paymentDetails.RawData.Length);
                if (paymentDetails.Purchase?.IntAmountWithVAT != null)
                {
                    // Add purchaseAmount to tlvObj
                    if (paymentDetails.Purchase?.IntAmountWithVAT > paymentDetails.Preauthorization?.IntAmountWithVAT)
                    {
                        throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, $"Purchase amount ({paymentDetails.Purchase?.IntAmountWithVAT}) is greater than amount authorized ({paymentDetails.Preauthorization?.IntAmountWithVAT}) for paymentDetailsId {paymentDetails.Id}.", null);
                    }
                    // Added with the same length-5 BCD tag form that Preauthorize uses for the ID.
                    tlvObj.AddBcdTag(Convert.ToUInt32(_tlvTag["CaptureAmount"], 16), (uint)paymentDetails.Purchase?.IntAmountWithVAT, 5);
                }
                else if (GetTlvValueByTag(tlvObj, _tlvTag["CaptureAmount"]) != null)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, 
                        "PurchaseAmount is not set in PaymentDetails object, but CaptureAmount (purchaseAmount) is present in tlv data.", null);
                }
                try
                {
                    _log.Verbose("Starting EmvClearing(1, rawData) with rawData:\n" + tlvObj.ToString());
                    // Encode re-serialises the decoded tags together with any capture amount tag
                    // added above.
                    _terminal.EmvClearing(1, tlvObj.Encode(), 60000);
                    return;
                }
                catch (OperationTimeoutException ex)
                {
                    lock (_terminalLock)
                    {
                        _log.Verbose("Disconnect terminal, set to null.");
                        DisconnectTerminal();
                        _terminal = null;
                    }
                    throw new PaymentTerminalException(PaymentExceptionCode.PREAUTH_CANCEL_ERROR, "", ex);
                }
                catch (OperationProtocolException ex)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Check that parameter rawData in EmvClearing() is not null.", ex);
                }
                catch (OperationTerminalException ex)
                {
                    throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "Probably incorrect rawData.", ex);
                }
            }
            catch (PaymentTerminalException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PaymentTerminalException(PaymentExceptionCode.UNKNOWN, "An unknown error has occurred while doing ExecutePurchase.", ex);
            }
        }

        /// <summary>
        /// Decodes raw TLV only to produce log text. It throws on null input, and this class's
        /// callers turn that into a PaymentTerminalException.
        /// </summary>
        public string RawTlvToString(byte[] tlv)
        {
            BerTlv tlvObj = new BerTlv();
            tlvObj.Decode(tlv, 0, tlv.Length);
            return tlvObj.ToString();
        }
    }
}
