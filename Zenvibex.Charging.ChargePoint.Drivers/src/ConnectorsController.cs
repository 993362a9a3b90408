/*
 * Drives the connector controller character device: it opens the device once, builds one connector
 * object per configured connector from an initial status query, and wraps ioctl calls for
 * configuration, identity strings, firmware, reset, watchdog and per-connector commands. The
 * constructor starts two background tasks that share the file descriptor. One blocks on reads of
 * status records, updates each connector's Status and queues snapshot arrays, which PollEvent
 * turns into status-changed events. The other polls door proximity and plug lock state every three
 * seconds and enqueues diagnostic events when they change. Dispose cancels both loops through the
 * shared token and then closes the stream.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class ConnectorsController : IecNative, IConnectorsController
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();


        /// <summary>
        /// Lock states as the driver reports them, cast from ints. Only the two fault values raise
        /// events. Unknown stands for a failed read, or for the second connector on ACOnly models.
        /// </summary>
        private enum PlugLockStates
        {
            Unknown = -1,
            Lock = 1,
            Locking = 2,
            Locked = 3,
            Unlock = 4,
            Unlocking = 5,
            Unlocked = 6,
            FaultNotLocked = 7,
            FaultNotUnlocked = 8
        };

        
        private const string DevicePath = "/dev/iec-cc";

		private readonly IConnector[] _connectors;
		/// <summary>
		/// Each access wraps the same array, so callers see later element changes but cannot
		/// replace elements.
		/// </summary>
		public ReadOnlyCollection<IConnector> Connectors => new ReadOnlyCollection<IConnector>(_connectors);

        /// <summary>
        /// Only Dispose cancels this. Both loops check it and pass its token to their awaits.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
        private readonly FileStream _fileStream;
        /// <summary>
        /// Raw descriptor taken from the stream's handle and used for every ioctl call, so it is
        /// usable only while _fileStream is open.
        /// </summary>
        private readonly int _fd;
        /// <summary>
        /// FIFO of status snapshots, bounded at 32. When it is full, Add in ReadLoop waits until
        /// PollEvent removes one.
        /// </summary>
        private readonly BlockingCollection<ConnectorState[]> _connectorStates = new BlockingCollection<ConnectorState[]>(new ConcurrentQueue<ConnectorState[]>(), 32);

        public ConnectorsController(ConnectorsControllerSettings settings, IInternalEventQueueAccess internalEventQueue)
        {
            try
            {
                _connectors = new IConnector[settings.Connectors.Count];

                // FileShare.ReadWrite lets other handles to the device stay open at the same time.
                _fileStream = File.Open(DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                var safeFileHandle = _fileStream.SafeFileHandle
                   ?? throw new System.InvalidOperationException(
                       "Invalid IEC file handle");
                _fd = safeFileHandle.DangerousGetHandle().ToInt32();

                var statuses = new con_status[MAX_CONNECTORS];
                // The initial status is fetched synchronously so each Connector starts with a real
                // state before the read loop delivers updates.
                var success = ioctl(_fd, IEC_IOCTL_CONN_STATUS_GET, statuses) != -1;
                _log.Debug("ioctl IEC_IOCTL_CONN_STATUS_GET -> {0}", success);
                if (!success)
                    throw new IOException("ioctl");


                // settings.Connectors.Count must not exceed MAX_CONNECTORS, because statuses is
                // indexed with the same i. A larger count throws, and the catch below logs and
                // rethrows it.
                for (var i = 0; i < _connectors.Length; i++)
                {
                    var status = statuses[i];
                    // Connector ids are 1-based: array slot 0 becomes connector 1.
                    var connectorState = CreateConnectorState(i + 1, status.status, status.fault, status.state, status.cable_max_current);
                    _connectors[i] = new Connector(_fd, connectorState, settings.Connectors[i]); 
                }

                if (_connectors.Length == 1 && _connectors[0].Status.FaultCode == ConnectorFault.RelaisStuck && _connectors[0].Status.State == ConnectorStateEnum.F)
                { 
                    // A single connector with stuck relays in fault state F is reported as a serious fault
                    FaultInternalEvent fe = new FaultInternalEvent(FaultFlags.Connector0RelaisStuck, true);
					internalEventQueue.Enqueue(fe);

                }

                // The loops start last because both use _fd and _connectors. They are not awaited,
                // and each catches its own exceptions.
                Task.Run(ReadLoop);
                Task.Run(ReadDoorOpenAndConnectorLockErrorsLoop);
                
            }
            catch (System.Exception exc)
            {
                _log.Error(exc, "Failed to initialise IEC");
                // Rethrowing means a caller never receives a partly built controller.
                throw;
            }
        }

        public void Dispose()
        {
            _cancellationSource.Cancel();
            // The token is cancelled before the stream is closed so both loops see the stop
            // request on their next check.
            _fileStream?.Dispose();
        }

        public IConnector GetConnector(int connectorId)
        {
            // Ids are 1-based, so 0 or a value above the connector count throws
            // IndexOutOfRangeException.
            return _connectors[connectorId - 1];
        }

        public bool SetConfiguration(ConnectorsControllerSettings settings)
        {
            // con_cfg always has MAX_CONNECTORS entries. Slots past the settings count keep
            // default values, and the connectors field carries the real count.
            var config = new config
            {
                authorization_mode = (int)settings.AuthorizationMode,
                leakage_device = (int)settings.LeakageDevice,
                connectors = settings.Connectors.Count,
                con_cfg = new con_cfg[MAX_CONNECTORS]
            };

            for (var i = 0; i < settings.Connectors.Count; i++)
            {
                var conSettings = settings.Connectors[i];
                config.con_cfg[i] = new con_cfg
                {
                    type = (int)conSettings.Type,
                    protocol = (int)conSettings.DefaultStateMachine,
                    phases = (int)conSettings.NumberOfPhases,
                    max_current = conSettings.HardwareMaxCurrent
                };
            }

            // The result only says whether the ioctl returned something other than -1. The
            // configuration is not read back.
            var success = ioctl(_fd, IEC_IOCTL_CONFIG_SET, ref config) != -1;
            _log.Debug("ioctl IEC_IOCTL_CONFIG_SET -> {0}", success);

            return success;
        }

        public InternalEvent PollEvent()
        {
            // Non-blocking: it returns null when nothing is pending, and each call takes at most
            // one snapshot, oldest first.
            if (!_connectorStates.TryTake(out var state))
                return null;
            return new ConnectorStatusChangedInternalEvent(state);
        }

        public string GetDriverVersion()
        {
            var version = new version();
            var success = ioctl(_fd, IEC_IOCTL_DRV_VERSION_GET, ref version) != -1;
            _log.Debug("ioctl IEC_IOCTL_DRV_VERSION_GET -> {0}", success);
            if (success)
                return $"{version.major}.{version.minor}";

            return "";
        }

        public string GetFirmwareVersion()
        {
            var version = new version();
            var success = ioctl(_fd, IEC_IOCTL_FW_VERSION_GET, ref version) != -1;
            _log.Debug("ioctl IEC_IOCTL_FW_VERSION_GET -> {0}", success);
            if (success)
                return $"{version.major}.{version.minor}";

            return "";
        }

        public string GetHardwareVersion()
        {
            var version = new version();
            var success = ioctl(_fd, IEC_IOCTL_HW_VERSION_GET, ref version) != -1;
            _log.Debug("ioctl IEC_IOCTL_HW_VERSION_GET -> {0}", success);
            if (!success)
                return "";
            return $"{version.major}.{version.minor}";

        }

        public string GetSerialNumber()
        {
            var buffer = new byte[SERIAL_LEN];
            var success = ioctl(_fd, IEC_IOCTL_SERIALNUMBER_GET, buffer) != -1;
            _log.Debug("ioctl IEC_IOCTL_SERIALNUMBER_GET -> {0}", success);
            if (!success)
                return null;

            // Trailing NUL padding is trimmed, so a buffer holding "AB" followed by zeros yields
            // "AB".
            return Encoding.ASCII.GetString(buffer).TrimEnd('\0');
        }

        public bool SetSerialNumber(string serialNumber)
        {
            var bytes = Encoding.ASCII.GetBytes(serialNumber);
            // Encoding.ASCII turns each character into one byte, with non-ASCII characters
            // becoming '?', so this effectively checks the character count. A name that is too
            // short or too long is rejected without an ioctl.
            if (bytes.Length != SERIAL_LEN)
            {
                _log.Error("Serial number is {0} bytes long, but should {1}", bytes.Length, SERIAL_LEN);
                return false;
            }

            var success = ioctl(_fd, IEC_IOCTL_SERIALNUMBER_SET, bytes) != -1;
            _log.Debug("ioctl IEC_IOCTL_SERIALNUMBER_SET -> {0}", success);

            return success;
        }

        public string GetModelName()
        {
            // The model name buffer is 33 bytes, the size SetModelName pads to.
            var buffer = new byte[MODEL_LEN];
            var success = ioctl(_fd, IEC_IOCTL_MODELNAME_GET, buffer) != -1;
            _log.Debug("ioctl IEC_IOCTL_MODELNAME_GET -> {0}", success);
            if (!success)
                return null;

            return Encoding.ASCII.GetString(buffer).TrimEnd('\0');
        }

        public bool SetModelName(string modelName)
        {
            var bytes = Encoding.ASCII.GetBytes(modelName);
            // The ioctl copies MODEL_LEN bytes, so the buffer is padded (or cut) to that size.
            System.Array.Resize(ref bytes, MODEL_LEN);
            // A longer name is cut without any error, and the return value reflects only the
            // ioctl.
            var success = ioctl(_fd, IEC_IOCTL_MODELNAME_SET, bytes) != -1;
            _log.Debug("ioctl IEC_IOCTL_MODELNAME_SET -> {0}", success);

            return success;
        }

        public bool UpdateFirmware()
        {
            var success = ioctl(_fd, IEC_IOCTL_UPDATE_FW) != -1;
            _log.Debug("ioctl IEC_IOCTL_UPDATE_FW -> {0}", success);

            return success;
        }

        public bool Reset()
        {
            var success = ioctl(_fd, IEC_IOCTL_RESET_IEC) != -1;
            _log.Debug("ioctl IEC_IOCTL_RESET_IEC -> {0}", success);

            return success;
        }

        public bool ResetFault(int connectorId)
        {
            // connectorId is passed unchanged as the ioctl argument and is not checked against the
            // connector count.
            var success = ioctl(_fd, IEC_IOCTL_RESET_FAULT, connectorId) != -1;
            _log.Debug("ioctl IEC_IOCTL_RESET_FAULT -> {0}", success);

            return success;
        }

        public bool WatchdogStart()
        {
            var success = ioctl(_fd, IEC_IOCTL_WATCHDOG_START) != -1;
            _log.Debug("ioctl IEC_IOCTL_WATCHDOG_START -> {0}", success);

            return success;
        }

        public bool WatchdogStop()
        {
            var success = ioctl(_fd, IEC_IOCTL_WATCHDOG_STOP) != -1;
            _log.Debug("ioctl IEC_IOCTL_WATCHDOG_STOP -> {0}", success);

            return success;
        }

        public bool TestBender(int connectorId)
        {
            // As with ResetFault, connectorId goes to the driver unchecked.
            var success = ioctl(_fd, IEC_IOCTL_TEST_BENDER, connectorId) != -1;
            _log.Debug("ioctl IEC_IOCTL_TEST_BENDER -> {0}", success);

            return success;
        }

        private async Task ReadLoop()
        {
            // The buffer holds MAX_CONNECTORS status records, and every read must fill it exactly.
            var buffer = new byte[MAX_CONNECTORS * Marshal.SizeOf(new con_status())];

            while (!_cancellationSource.IsCancellationRequested)
            {
                try
                {
                    // The read waits until the driver delivers data. The token lets cancellation
                    // end that wait.
                    var bytesRead = await _fileStream.ReadAsync(buffer, 0, buffer.Length, _cancellationSource.Token);
                    if (bytesRead != buffer.Length)
                        throw new IOException($"Invalid read size: got {bytesRead}, expected {buffer.Length} bytes");

                    // Only the first _connectors.Length records are decoded; the remaining records
                    // in the buffer are ignored.
                    var states = new ConnectorState[_connectors.Length];
                    for (var i = 0; i < states.Length; i++)
                    {
                        // Each record is decoded as four 32-bit ints at a 16-byte stride in
                        // machine byte order: error, fault, status and cable max current. For
                        // example, connector 2 (i = 1) reads offsets 16, 20, 24 and 28.
                        var errors = System.BitConverter.ToInt32(buffer, (i * 16) + 0);
                        var faults = System.BitConverter.ToInt32(buffer, (i * 16) + 4);
                        var status = System.BitConverter.ToInt32(buffer, (i * 16) + 8);
                        var cableMaxCurrent = System.BitConverter.ToInt32(buffer, (i * 16) + 12);
                        

                        var cs = CreateConnectorState(1 + i, errors, faults, status, cableMaxCurrent);
                        states[i] = cs;
                        // Status is set before the snapshot is queued, so GetConnector already
                        // shows the new state before the matching event is polled.
                        _connectors[i].Status = cs;
                    }

                    // Only the first two connectors are written to the log.
                    var log = "Received connector status:";
                    if (states.Length >= 1)
                        log += "\n" + states[0];
                    if (states.Length >= 2)
                        log += "\n" + states[1];
                    _log.Info(log);

                    // This can block while 32 snapshots are waiting to be polled.
                    _connectorStates.Add(states);
                }
                catch (System.OperationCanceledException)
                {
                    // Cancellation ends the loop, while any other exception keeps it running.
                    break;
                }
                catch (System.Exception exc)
                {
                    _log.Warn(exc, "Error reading IEC events");
                }
            }
        }


        /// <summary>
        /// Reads door state and plug lock state and enqueues respective diagnostic events when their state changes.
        /// </summary>
        private async Task ReadDoorOpenAndConnectorLockErrorsLoop()
        {
            bool firstPass = true;

            var oldDoorOpen = false;
            // Old lock states start as Unknown, so a fault already present at startup counts as a
            // change and is reported.
            var connector1LockStateOld = PlugLockStates.Unknown;
            var connector2LockStateOld = PlugLockStates.Unknown;

            var queue = DiagnosticEventQueueProvider.GetQueue();
            
            while (!_cancellationSource.IsCancellationRequested)
            {
                try
                {
                    // firstPass also turns off the three-sample agreement check in ReadDoorOpen.
                    var doorOpen = ReadDoorOpen(firstPass);

                    var (connector1LockState, connector2LockState) = GetConnectorLockErrors();
                    if(firstPass)
                    {
                        // At startup an open door is reported and a closed door is not. A null
                        // reading leaves oldDoorOpen false, and firstPass still ends.
                        if(doorOpen != null)
                        {
                            if(doorOpen == true)
                                queue.EnqueueOtherEvent(EventTypeEnum.DoorOpen, string.Empty);
                            oldDoorOpen = (bool)doorOpen;
                        }
                        HandleConnectorLockState(1, connector1LockState, ref connector1LockStateOld, queue);
                        if(ChargePointModelProvider.Model != ChargePointModel.ACOnly)
                        {
                            HandleConnectorLockState(2, connector2LockState, ref connector2LockStateOld, queue);
                        }
                        firstPass = false;
                    }
                    else 
                    {
                        // Null means either a failed read or samples that disagree, so no event is
                        // raised.
                        if (doorOpen != null && doorOpen != oldDoorOpen)
                        {
                            var eventType = (bool)doorOpen ? EventTypeEnum.DoorOpen : EventTypeEnum.DoorClosed;
                            queue.EnqueueOtherEvent(eventType, string.Empty);
                            oldDoorOpen = (bool)doorOpen;
                        }

                        HandleConnectorLockState(1, connector1LockState, ref connector1LockStateOld, queue);
                        if(ChargePointModelProvider.Model != ChargePointModel.ACOnly)
                        {
                            HandleConnectorLockState(2, connector2LockState, ref connector2LockStateOld, queue);
                        }
                    }

                    // The delay sits inside the try, so an exception before it skips the wait and
                    // the next pass runs immediately.
                    await Task.Delay(3000, _cancellationSource.Token);

                }
                catch (System.OperationCanceledException)
                {
                    break;
                }
                catch (System.Exception exc)
                {
                    _log.Warn(exc, "Error reading door state or connector lock state.");
                }
            }
        }
        
        /// <summary>
        /// Edge-triggered: an event fires only when a fault state is entered, not on every poll
        /// while it persists.
        /// </summary>
        private static void HandleConnectorLockState(int id, PlugLockStates newState, ref PlugLockStates oldState, IDiagnosticEventQueue queue)
        {
            // Lock id n maps to EVSE n-1 and its first connector, so the settings need at least n
            // EVSEs, each with one connector.
            var connectorId = ChargePointSettingsProvider.Settings.Evses[id-1].Connectors[0].ConnectorId;

            if(newState == PlugLockStates.FaultNotUnlocked && oldState != PlugLockStates.FaultNotUnlocked)
                queue.EnqueueEvseEvent(EventTypeEnum.LockError2, connectorId: connectorId);
            if(newState == PlugLockStates.FaultNotLocked && oldState != PlugLockStates.FaultNotLocked)
                queue.EnqueueEvseEvent(EventTypeEnum.LockError1, connectorId: connectorId);
            
            // oldState is updated on every call, including for Unknown and non-fault states, so
            // leaving a fault and entering it again raises a new event.
            oldState = newState;
        }

        /// <summary>
        /// Static ring of the three most recent door samples, shared by every instance.
        /// _doorOpenIndex points at the slot the next sample overwrites.
        /// </summary>
        private static readonly bool[] _doorOpen = new bool[3];
        private static int _doorOpenIndex = 0;

        private bool? ReadDoorOpen(bool firstPass)
        {
            var bufferIn = 0;
            var success = ioctl(_fd, IEC_IOCTL_DOOR_OPEN_PROXIMITY_GET, ref bufferIn) != -1;
            if (!success)
                return null;

            // A proximity reading below 10 counts as the door being open.
            _doorOpen[_doorOpenIndex] = bufferIn < 10;
            _doorOpenIndex = (_doorOpenIndex + 1) % 3;

            // For example, starting from all false, with the door open: pass 1 gives [T,F,F] and
            // returns slot 0, which is true; pass 2 gives [T,T,F] and returns null; pass 3 gives
            // [T,T,T] and returns true, which matches oldDoorOpen, so no new event.
            if (firstPass || (_doorOpen[0] == _doorOpen[1] && _doorOpen[1] == _doorOpen[2]))
                return _doorOpen[0];
            
            return null;
        }

        private (PlugLockStates, PlugLockStates) GetConnectorLockErrors()
        {
            // One int per connector; the ioctl fills both slots.
            var buffer = new int[2];
            try
            {
                var success = ioctl(_fd, IEC_IOCTL_CONNECTOR_LOCK_STATUS_GET, buffer) != -1;
                if (!success)
                    return (PlugLockStates.Unknown, PlugLockStates.Unknown);
                
                // On ACOnly models the second slot is ignored and reported as Unknown.
                return ChargePointModelProvider.Model == ChargePointModel.ACOnly ? 
                    ( (PlugLockStates)buffer[0], PlugLockStates.Unknown) : 
                    ( (PlugLockStates)buffer[0], (PlugLockStates)buffer[1]);
            }
            catch
            {
                // Any failure yields Unknown, which HandleConnectorLockState treats as leaving a
                // fault. For example, FaultNotLocked, then a failed read, then FaultNotLocked
                // again raises LockError1 a second time.
                return (PlugLockStates.Unknown, PlugLockStates.Unknown);
            }
        }
    }
}
