/*
 * Runs the power-management message layer for one node: a Server accepts requests from slaves, and
 * every registered handler first checks the sender against its configured address and records the
 * sender's wire, which CallSync later looks up by identity to send requests back. A node whose
 * settings name a primary master also holds a Client to it and calls it with retries. _wires,
 * guarded by _wiresLock, is the state shared by incoming requests, outgoing calls and disconnect
 * handling. PMCommunicatorProvider hands out one lazily built instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;


namespace Zenvibex.Charging.PowerManagement.Comm
{
    public class ClusterReportingNode
    {
        public string Identity;
        public string Model;
    }


    /// <summary>
    /// Identity is the sender identity recorded on the wire that closed.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
        public string Identity;
    }


    internal class PMCommunicator : IPMCommunicator
    {
        /// <summary>
        /// Used both as the per-call response timeout and as the pause between primary-master
        /// attempts.
        /// </summary>
        private readonly static TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Counts retries after the first attempt, so CallPrimaryMasterSync makes up to three
        /// attempts.
        /// </summary>
        private const int MaxRetries = 2;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly string _identity;
        /// <summary>
        /// Keyed by slave serial number and matched against a request's SenderIdentity;
        /// ToDictionary throws if two slaves share a serial number.
        /// </summary>
        private readonly Dictionary<string, SlaveSettings> _slaveSettings;
        private readonly bool _isSecondary;
        /// <summary>
        /// Wires that have delivered at least one registered request, each tagged with its sender
        /// identity; touched only under _wiresLock.
        /// </summary>
        private readonly HashSet<Wire> _wires = new();
        private readonly object _wiresLock = new();
        private readonly Server _master;
        private readonly Client _primaryMaster;


        public event EventHandler<DisconnectedEventArgs> Disconnected;


        public PMCommunicator(PowerManagementSettings settings)
        {
            _identity = settings.Comm.Identity;

            _slaveSettings = settings.Cluster.Slaves
                .ToDictionary(s => s.SerialNumber, s => s);

            string masterAddress = $"http://+:{settings.Comm.MasterSocket.Port}/";
            _master = new Server(masterAddress, "PMMaster", messageLogger: null);
            // The wire is removed before Disconnected is raised, so CallSync can no longer pick it
            // once listeners react.
            _master.Disconnected += (_, args) =>
            {
                string identity;
                lock (_wiresLock)
                {
                    identity = args.Wire.Identity;
                    _wires.Remove(args.Wire);
                }

                _log.Info("{0} DISCONNECTED", identity);

                Disconnected?.Invoke(this, new DisconnectedEventArgs
                {
                    Identity = identity
                });
            };

            // Only a secondary node has a primary master; otherwise _primaryMaster stays null,
            // _isSecondary stays false, and Start and Stop skip it.
            if (settings.Comm.PrimaryMaster != null)
            {
                var primaryAddress = new Uri(settings.Comm.PrimaryMaster.Address);

                _isSecondary = true;
                _primaryMaster = new Client(primaryAddress, "PMPrimary", messageLogger: null);
            }
        }


        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> handler)
            where TRequest : RequestBase
            where TResponse : ResponseBase
        {
            _master.Register<TRequest, TResponse>((wire, request) =>
            {
                IPAddress clientAddress;
                lock (_wiresLock)
                {
                    clientAddress = wire.RemoteAddress;
                }

                // Senders missing from the slave list, or listed without an address, skip this
                // check and are accepted.
                if (_slaveSettings.TryGetValue(request.SenderIdentity, out SlaveSettings slaveSettings)
                    && slaveSettings.Address != null)
                {
                    // A host name here is resolved through DNS on every request.
                    var addr = ParseHost(slaveSettings.Address);
                    if (!clientAddress.Equals(addr))
                        throw new CommFaultException(CommFaultCode.IdentityMismatch,
                            $"Slave identity `{request.SenderIdentity}` does not match the configured address `{slaveSettings.Address}`");
                }

                // Recording the wire is what lets CallSync reach this sender later; the same wire
                // object is added to the set only once.
                lock (_wiresLock)
                {
                    wire.Identity = request.SenderIdentity;
                    _wires.Add(wire);
                }

                return handler(request);
            });
        }


        public TResponse CallSync<TResponse>(string identity, RequestBase request)
            where TResponse : ResponseBase, new()
        {
            string requestType = request.GetType().Name;

            Wire wire;
            lock (_wiresLock)
            {
                // If several wires carry the same identity, the first one the set yields is used.
                wire = _wires.FirstOrDefault(w => w.Identity == identity);
                if (wire == null)
                    throw new IOException($"Sending {requestType} to unknown client {identity}");
            }

            try
            {
                // Overwrites any sender identity on the request with this node's own.
                request.SenderIdentity = _identity;
                Task<TResponse> content = wire.Call<TResponse>(request, Timeout);
                // GetResult rethrows the task's original exception rather than an
                // AggregateException, so the catch clauses below see the real type.
                return content.GetAwaiter().GetResult();
            }
            catch (CommFaultException)
            {
                // Protocol faults such as IdentityMismatch pass through unchanged; every other
                // failure becomes an IOException naming the request type and target.
                throw;
            }
            catch (TimeoutException)
            {
                throw new IOException($"Timed out sending {requestType} to {identity}");
            }
            catch (Exception ex)
            {
                throw new IOException($"Failed to send {requestType} request to {identity}", ex);
            }
        }


        public TResponse CallPrimaryMasterSync<TResponse>(RequestBase request)
            where TResponse : ResponseBase, new()
        {
            string requestType = request.GetType().Name;

            request.SenderIdentity = _identity;

            // With MaxRetries 2, j runs 0, 1, 2: at most three calls, each followed by a 10-second
            // sleep when it fails or the client is not connected, before the IOException below.
            for (int j = 0; j <= MaxRetries; j++)
            {
                if (_primaryMaster.IsConnected)
                {
                    try
                    {
                        Task<TResponse> tr = _primaryMaster.Call<TResponse>(request, Timeout);
                        return tr.GetAwaiter().GetResult();
                    }
                    catch (CommFaultException)
                    {
                        throw;
                    }
                    catch (TimeoutException)
                    {
                        // Retry
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged and then retried like timeouts; only
                        // CommFaultException ends the loop early.
                        _log.Error(ex, "Failed to send sync {0} request to primary master", requestType);
                    }
                }

                Thread.Sleep(Timeout);
            }

            throw new IOException($"Failed to send sync {requestType} request to primary master");
        }


        public void Start()
        {
            // The local server starts before the connection to the primary master; Stop closes
            // them in reverse order.
            _master.Serve();
            if (_isSecondary)
            {
                _primaryMaster.Connect();
            }
        }


        public void Stop()
        {
            if (_isSecondary)
            {
                _primaryMaster.Close();
            }
            _master.Close();
        }


        /// <summary>
        /// A literal IPv4 or IPv6 address is used as is; anything else goes through DNS and the
        /// first returned address is taken.
        /// </summary>
        private static IPAddress ParseHost(string host)
        {
            try
            {
                return IPAddress.Parse(host);
            }
            catch
            {
                // IPAddress.Parse() failed. Try DNS resolution.
            }

            IPHostEntry dnsInfo = Dns.GetHostEntry(host);
            return dnsInfo.AddressList[0];
        }
    }


    public static class PMCommunicatorProvider
    {
        private static readonly object _lockThis = new();

        private static IPMCommunicator _instance;


        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and settings
        /// are read at first use.
        /// </summary>
        public static IPMCommunicator GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        _instance = new PMCommunicator(PowerManagementSettingsProvider.Settings);
                    }
                }
            }
            return _instance;
        }


        /// <summary>
        /// Replaces the shared instance, so later GetInstance calls return it.
        /// </summary>
        public static void SetForTest(IPMCommunicator instance)
        {
            lock (_lockThis) { _instance = instance; }
        }


        public static void Reset()
        {
            // The next GetInstance builds a new communicator from the current settings.
            lock (_lockThis) { _instance = null; }
        }

    }
}
