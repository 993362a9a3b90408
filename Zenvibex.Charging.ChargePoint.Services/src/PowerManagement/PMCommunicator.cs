/*
 * Sends power-management requests to up to two master endpoints over WebSocket clients, and routes
 * requests coming from the masters to registered handlers. The constructor builds a client for
 * each master enabled in settings, Start connects them and Stop closes them. CallSync tries the
 * primary first and falls back to the secondary. It records in a lock-guarded field which master
 * answered last, so the switch and disconnect events fire only when that answer changes, not on
 * every call. Register puts each request type on both clients so either master can reach the
 * handler.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using TimeSpan = System.TimeSpan;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal class PMCommunicator: IPMCommunicator
    {
        /// <summary>
        /// Passed to each Client.Call as its wait limit; the primary and secondary attempts each
        /// get their own limit.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        
        private readonly string _identity;
        /// <summary>
        /// Null when that master is disabled in settings; every use goes through a null check or
        /// the ?. operator.
        /// </summary>
        private readonly Client _primaryMaster;
        private readonly Client _secondaryMaster;
        private readonly object _lastMasterLock = new object();
        /// <summary>
        /// Starts as None, the enum default, and records which master answered last, or None after
        /// both failed; it is read and written only under _lastMasterLock.
        /// </summary>
        private MasterEnum _lastMaster;

        public bool IsPrimaryMasterEnabled => !(_primaryMaster is null);
        public bool IsSecondaryMasterEnabled => !(_secondaryMaster is null);
        public bool IsPrimaryMasterConnected => !(_primaryMaster is null) && _primaryMaster.IsConnected;
        public bool IsSecondaryMasterConnected => !(_secondaryMaster is null) && _secondaryMaster.IsConnected;

        public event EventHandler SwitchedToPrimaryMaster;
        public event EventHandler SwitchedToSecondaryMaster;
        public event EventHandler BothMastersDisconnected;

        private enum MasterEnum
        {
            None,
            Primary,
            Secondary
        }
        
        public PMCommunicator()
        {
            var drivers = DriverProvider.Instance;
            var settings = ChargePointSettingsProvider.Settings.PowerManagement;
            // Board serial number, stamped as SenderIdentity on every request CallSync sends.
            _identity = drivers.BoardInfo.GetSerialNumber();
            if (settings.PrimaryMaster.IsEnabled)
            {
                var uri = new Uri(ToWsString(settings.PrimaryMaster.Address));
                _primaryMaster = new Client(uri, "PMPrimary");
            }
            
            if (settings.SecondaryMaster.IsEnabled)
            {
                var uri = new Uri(ToWsString(settings.SecondaryMaster.Address));
                _secondaryMaster = new Client(uri, "PMSecondary");
            }
        }

        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> handler)
        {
            // The client passes a first argument that is dropped here, so the handler sees only
            // the request; registering on both clients lets either master invoke it.
            _primaryMaster?.Register<TRequest, TResponse>((_, request) => handler(request));
            _secondaryMaster?.Register<TRequest, TResponse>((_, request) => handler(request));
        }
        
        public TResponse CallSync<TResponse>(RequestBase request, bool sendToPrimaryMaster = true,
            bool sendToSecondaryMaster = true) where TResponse : ResponseBase, new()
        {
            // Sets the identity on the caller's request object before sending.
            request.SenderIdentity = _identity;
            string name = request.GetType().Name;

            // A master that is disabled, not connected, or excluded by its flag is skipped without
            // an attempt.
            if(sendToPrimaryMaster && !(_primaryMaster is null) && _primaryMaster.IsConnected)
            {
                try
                {
                    // Blocking on .Result wraps failures in AggregateException, which is why the
                    // catch clauses below test InnerException.
                    var response = _primaryMaster.Call<TResponse>(request, Timeout).Result;
                    lock (_lastMasterLock)
                    {
                        // Already on primary: return without an event, so SwitchedToPrimaryMaster
                        // fires only on a change such as None to Primary or Secondary to Primary.
                        if (_lastMaster == MasterEnum.Primary)
                            return response;
                        _lastMaster = MasterEnum.Primary;
                    }

                    // Raised after leaving the lock, so handlers run without holding it.
                    SwitchedToPrimaryMaster?.Invoke(this, EventArgs.Empty);
                    return response;
                }
                catch (AggregateException e) when (e.InnerException is CommFaultException)
                {
                    // A fault reported by the primary is rethrown at once and the secondary is not
                    // tried.
                    throw;
                }
                catch (AggregateException e) when (e.InnerException is TaskCanceledException)
                {
                    // ignore fault and try with other point
                }
                catch (AggregateException e) when (e.InnerException is TimeoutException)
                {
                    // After a timeout the primary is reconnected, then control falls through to
                    // the secondary.
                    _primaryMaster.Connect();
                }
                catch (Exception e)
                {
                    // Any other failure, including an AggregateException with another inner type,
                    // is logged and falls through to the secondary.
                    _log.Error(e, "Error invoking sync {0} request from wire client", name);
                }
            }
            
            if(sendToSecondaryMaster && !(_secondaryMaster is null) && _secondaryMaster.IsConnected)
            {
                try
                {
                    var response = _secondaryMaster.Call<TResponse>(request, Timeout).Result;
                    lock (_lastMasterLock)
                    {
                        // A call made with sendToPrimaryMaster false returns here without touching
                        // _lastMaster or raising an event, so secondary-only calls never count as
                        // a switch.
                        if (_lastMaster == MasterEnum.Secondary || !sendToPrimaryMaster)
                            return response;
                        _lastMaster = MasterEnum.Secondary;
                    }

                    SwitchedToSecondaryMaster?.Invoke(this, EventArgs.Empty);
                    return response;
                }
                catch (AggregateException e) when (e.InnerException is CommFaultException)
                {
                    throw;
                }
                catch (AggregateException e) when (e.InnerException is TaskCanceledException)
                {
                    // ignore fault
                }
                catch (AggregateException e) when (e.InnerException is TimeoutException)
                {
                    // Reconnects after a timeout, then falls through to the IOException below.
                    _secondaryMaster.Connect();
                }
                catch (Exception e)
                {
                    _log.Error(e, "Error invoking sync {0} request from wire client", name);
                }
            }
            
            // Reached when neither master answered, including when both flags are false or no
            // master is enabled.
            var ex = new IOException("Failed to send sync " + name + ", no master connected");
            lock (_lastMasterLock)
            {
                // Example: the first failure after a primary success sets None and raises
                // BothMastersDisconnected once. Later failures throw here without the event, as
                // does a failure before any master has answered.
                if (_lastMaster == MasterEnum.None)
                    throw ex;
                _lastMaster = MasterEnum.None;
            }
            
            BothMastersDisconnected?.Invoke(this, EventArgs.Empty);
            
            throw ex;
        }
        
        public void Start()
        {
            try
            {
                // Each connect has its own try, so a failure on the primary still lets the
                // secondary connect.
                _primaryMaster?.Connect();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            try
            {
                _secondaryMaster?.Connect();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        public void Stop()
        {
            try
            {
                // The secondary is closed before the primary; a failed close is logged and does
                // not stop the other.
                _secondaryMaster?.Close();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            try
            {
                _primaryMaster?.Close();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        private static string ToWsString(string address)
        {
            return $"ws://{address}:37931";
        }
    }
}
