/*
 * Decides how the charge point restarts when asked to reboot, and carries it out at most once per
 * instance. Reboot takes the stored stop reason and updates two persisted counters, one for error
 * reboots and one for user driver reloads. It aborts if the count read before the update has
 * reached the limit, then maps the reason to a reset type. Depending on that type it powers off,
 * reboots, or first hard-resets meters, the NFC/RFID reader, PLC and connectors controller before
 * rebooting, each delayed through the privilege helper. SuppressReboot and the first Reboot call
 * share one lock-guarded flag, so later calls are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class DeviceResetManager : IDeviceResetManager
    {
        /// <summary>
        /// Pairs a log label with a reset step; the step reports its outcome as a ResetResult, and
        /// any exception it throws is caught by ResetAllDevices.
        /// </summary>
        private class ResetAction
        {
            public readonly string Description;
            public readonly Func<ResetResult> Action;

            public ResetAction(string description, Func<ResetResult> action)
            {
                Description = description;
                Action = action;
            }
        }

        /// <summary>
        /// Outcome of one reset step; only Failure is logged as an error, and NotRequired is
        /// returned when the step has nothing to reset.
        /// </summary>
        private enum ResetResult
        {
            NotRequired,
            Success,
            Failure,
        }
        /// <summary>
        /// How Reboot acts on a stop reason; RestartOperations ends in the same delayed SoM reboot
        /// as RebootSom.
        /// </summary>
        private enum ResetType
        {
            PowerOffSom,
            RebootSom,
            ResetAllDevicesAndSom,
            RestartOperations
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public DeviceResetManager(IConnectorsController connectorsController, IPrivilegeHelper privilegeHelper)
        {
            _connectorsController = connectorsController;
            _privilegeHelper = privilegeHelper;
        }

        //Default restart delay
        private const int DelaySeconds = 5;
        //Max reboot count in a row
        private const int MaxRebootCount = 3;

        //Only perform reboot logic once: it's important for some cases (like restarting dependent devices).
        private bool _wasRebootCalled;

        /// <summary>
        /// Guards _wasRebootCalled so that a suppression and a reboot, or two reboots, racing each
        /// other leave exactly one caller proceeding.
        /// </summary>
        private readonly object _lockThis = new object();

        /// <summary>
        /// Marks the reboot as already done, so any later Reboot call returns without touching
        /// counters or devices; nothing in this class clears the flag again.
        /// </summary>
        public void SuppressReboot(string reason)
        {
            lock (_lockThis)
            {
                _log.Info($"SuppressReboot reason: {reason}");
                _wasRebootCalled = true;
            }
        }

        //Stores the reason of the reboot. It might come from maintenance action (ex: update).
        private Option<ChargePointStopReason> _rebootReason = Option.None;
        private readonly IConnectorsController _connectorsController;
        private readonly IPrivilegeHelper _privilegeHelper;

        public Option<ChargePointStopReason> RebootReason
        {
            get => _rebootReason;
            set
            {
                // Write-once: only the first non-empty value is kept, and later values as well as
                // Option.None are ignored.
                if (value.HasValue && !_rebootReason.HasValue)
                {
                    _log.Info("RebootReason = " + value);
                    _rebootReason = value;
                }
            }
        }

        /// <summary>
        /// Runs the full reboot sequence for the first caller only; the caller string is used just
        /// for logging.
        /// </summary>
        public void Reboot(string caller)
        {
            ChargePointStopReason reason;
            lock (_lockThis)
            {
                // Checking and setting the flag inside one lock makes the first caller the only
                // one to proceed; a prior SuppressReboot also ends the call here.
                if (_wasRebootCalled)
                {
                    _log.Info("Skipping Reboot (caller: {0}) (was already called or is suppressed).", caller);
                    return;
                }

                // With no reason recorded, UnknownError is used; it is not among ToResetType's
                // listed cases, so it logs a warning and picks RebootSom.
                reason = _rebootReason.Or(ChargePointStopReason.UnknownError);
                _log.Info("Reboot executing (caller: {0}). Reason: {1}", caller, reason);
                _wasRebootCalled = true;
            }

            try
            {
                // A user driver reload only bumps the driver-reload counter and leaves the error
                // reboot counter file untouched.
                if (reason == ChargePointStopReason.DriversReloadedByUser)
                {
                    var newCount = UpdateReloadDriversRestartCount(reason);
                    // The helpers return the count read before their write. With a limit of 3,
                    // reloads that find 0, 1 and 2 still restart, and the fourth, finding 3,
                    // aborts. An abort leaves _wasRebootCalled set, so this instance will not
                    // reboot again.
                    if (newCount >= MaxRebootCount)
                    {
                        _log.Warn("UpdateReloadDriversRestart count too high ({0} >= {1}), aborting restart", newCount,
                            MaxRebootCount);
                        return;
                    }
                }
                else
                {
                    // Error reasons increment the reboot counter, and any other reason rewrites it
                    // to 0. The returned value is still the old count, so the limit check applies
                    // to that call as well.
                    var newCount = UpdateRebootCount(reason);
                    if (newCount >= MaxRebootCount)
                    {
                        _log.Warn("Reboot count too high ({0} >= {1}), aborting reboot", newCount, MaxRebootCount);
                        return;
                    }
                    // Any reason other than a user reload resets the driver-reload counter to 0,
                    // which ends a reload streak.
                    UpdateReloadDriversRestartCount(reason);
                }
            }
            catch (Exception e)
            {
                // Counter file failures are only logged and execution falls through to the reset,
                // so a broken counter file does not block the reboot.
                _log.Error(e, "Failed to update reboot count");
            }

            var type = ToResetType(reason);
            switch (type)
            {
                case ResetType.PowerOffSom:
                    PowerOff(DelaySeconds);
                    break;
                case ResetType.ResetAllDevicesAndSom:
                    // ResetAllDevices runs synchronously and swallows its errors, so the delayed
                    // reboot is scheduled even if every device reset fails.
                    ResetAllDevices();
                    Reboot(DelaySeconds);
                    break;
                case ResetType.RebootSom:
                    Reboot(DelaySeconds);
                    break;
                case ResetType.RestartOperations:
                    RestartOperations();
                    break;
                default:
                    _log.Warn("Reboot: Unknown ResetType: {0}", type);
                    break;
            }
        }

        /// <summary>
        /// Rewrites the error reboot counter to 0 in the same file UpdateRebootCount reads; the
        /// driver-reload counter is left as it is.
        /// </summary>
        public void ClearRebootCount()
        {
            using var fs = new SafeFileStream(Const.RebootCountPath, FileMode.Create);
            using var sw = new StreamWriter(fs);
            sw.WriteLine(0);
        }

        /// <summary>
        /// Schedules a reboot directly, without the once-only flag, the counters or the device
        /// resets that Reboot(string) applies.
        /// </summary>
        public void ScheduleReboot(int seconds)
        {
            _privilegeHelper.Reboot(seconds);
        }

        private void PowerOff(int seconds)
        {
            _log.Info("Powering off SoM in {0} seconds...", seconds);
            _privilegeHelper.PowerOff(seconds);
        }

        private void Reboot(int seconds)
        {
            _log.Info("Rebooting SoM in {0} seconds...", seconds);
            _privilegeHelper.Reboot(seconds);
        }

        private void RestartOperations()
        {
            Reboot(DelaySeconds);
        }

        /// <summary>
        /// Reads the persisted counter, using 0 when the file is missing or does not hold a number.
        /// It writes count+1 for Error or 0 otherwise and returns the value read. Example: the file
        /// holds 1 and the reason is Error, so it writes 2 and returns 1.
        /// </summary>
        private static int UpdateRebootCount(ChargePointStopReason reason)
        {
            var count = 0;
            try
            {
                using var fs = new SafeFileStream(Const.RebootCountPath, FileMode.Open);
                using var sr = new StreamReader(fs);
                count = int.Parse(sr.ReadLine());
            }
            catch (Exception e)
            {
                _log.Warn(e, "No restart count");
            }

            // FileMode.Create truncates the file, so it ends up holding only the new value.
            using (var fs = new SafeFileStream(Const.RebootCountPath, FileMode.Create))
            using (var sw = new StreamWriter(fs))
            {
                if (reason == ChargePointStopReason.Error)
                {
                    sw.WriteLine(count + 1);
                }
                else
                {
                    sw.WriteLine(0);
                }
            }

            return count;
        }
        
        /// <summary>
        /// Same read, update and return-old-value pattern as UpdateRebootCount, but on the driver
        /// restart file and counting only DriversReloadedByUser.
        /// </summary>
        private static int UpdateReloadDriversRestartCount(ChargePointStopReason reason)
        {
            var count = 0;
            try
            {
                using var fs = new SafeFileStream(Const.DriverRestartCountPath, FileMode.Open);
                using var sr = new StreamReader(fs);
                count = int.Parse(sr.ReadLine());
            }
            catch (Exception e)
            {
                _log.Warn(e, "No  driver restart count");
            }

            using (var fs = new SafeFileStream(Const.DriverRestartCountPath, FileMode.Create))
            using (var sw = new StreamWriter(fs))
            {
                if (reason == ChargePointStopReason.DriversReloadedByUser)
                {
                    sw.WriteLine(count + 1);
                }
                else
                {
                    sw.WriteLine(0);
                }

                return count;
            }
        }

        /// <summary>
        /// Anything not listed here falls back to a plain SoM reboot after a warning.
        /// </summary>
        private static ResetType ToResetType(ChargePointStopReason reason)
        {
            switch (reason)
            {
                case ChargePointStopReason.DriversReloadedByUser:
                    return ResetType.RestartOperations;
                case ChargePointStopReason.RemoteInitiatedPowerOff:
                    return ResetType.PowerOffSom;
                case ChargePointStopReason.Update:
                case ChargePointStopReason.RfidTagInvalidated:
                case ChargePointStopReason.RfidTagCardMaintenance:
                case ChargePointStopReason.Volatile_or_potential_error:
                case ChargePointStopReason.RemoteInitiatedReboot:
                    return ResetType.RebootSom;
                case ChargePointStopReason.MainBoardVoltageFault:
                case ChargePointStopReason.Error:
                case ChargePointStopReason.RemoteResetOperation:
                case ChargePointStopReason.EvDischargeRequirementFault:
                    return ResetType.ResetAllDevicesAndSom;
                case ChargePointStopReason.LocalStop:
                case ChargePointStopReason.ErrorFixAttempted:
                    return ResetType.RebootSom;
                default:
                    _log.Warn("Unknown ChargePointStopReason: {0}. Will restart SOM.", reason);
                    return ResetType.RebootSom;
            }
        }

        /// <summary>
        /// Runs the reset steps in list order, each in its own try/catch, so one failing or
        /// throwing step does not stop the rest; the outer catch covers building the list itself.
        /// </summary>
        private void ResetAllDevices()
        {
            _log.Info("Resetting all devices...");

            try
            {
                foreach (var resetAction in GetResetActions())
                {
                    try
                    {
                        _log.Info("ResetAllDevices: Calling {0}...", resetAction.Description);
                        var result = resetAction.Action();

                        if (result == ResetResult.Failure)
                        {
                            _log.Error("ResetAllDevices: {0}: {1}", resetAction.Description, result);
                        }
                        else
                        {
                            _log.Info("ResetAllDevices: {0}: {1}", resetAction.Description, result);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "ResetAllDevices: executing {0}", resetAction.Description);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "");
            }
        }

        /// <summary>
        /// Settings and the driver provider are read once when the list is built and captured by
        /// the steps. The NFC/RFID and PLC steps return NotRequired when their hardware is not
        /// marked installed, while the meter and connectors controller steps are always called.
        /// </summary>
        private IEnumerable<ResetAction> GetResetActions()
        {
            var settings = ChargePointSettingsProvider.Settings;
            var drivers = DriverProvider.Instance;

            return new List<ResetAction>
            {
                new ResetAction("Hard reset meters", HardResetMeters),
                new ResetAction("Hard reset NFC/RFID", () =>
                {
                    // A missing or uninstalled NFC/RFID entry means there is nothing to reset.
                    var nfcRfidIdentification = settings.Authorization.Identifications[IdentificationType.NfcRfid];

                    if (nfcRfidIdentification != null && nfcRfidIdentification.IsInstalled)
                    {
                        if (!drivers.NfcRfidReader.HardReset())
                        {
                            return ResetResult.Failure;
                        }
                        else
                        {
                            return ResetResult.Success;
                        }
                    }
                    else
                    {
                        return ResetResult.NotRequired;
                    }
                }),
                new ResetAction("Hard reset PLC",() =>
                {
                    if (!settings.Network.PlcLan.IsInstalled)
                    {
                        return ResetResult.NotRequired;
                    }
                    if (!drivers.Plc.ResetLan())
                    {
                        return ResetResult.Failure;
                    }
                    return ResetResult.Success;
                }),
                new ResetAction("Hard reset Connectors Controller", () =>
                {
                    if (!_connectorsController.Reset())
                        return ResetResult.Failure;

                    return ResetResult.Success;
                })
            };
        }

        /// <summary>
        /// Resets every EVSE's meter even after one fails, so one bad meter does not leave the
        /// others unreset. Any failure makes the overall result Failure, and an empty EVSE list
        /// gives NotRequired.
        /// </summary>
        private static ResetResult HardResetMeters()
        {
            var success = ResetResult.Success;
            var evses = ChargePointSettingsProvider.Settings.Evses;
            var drivers = DriverProvider.Instance;

            // ToArray performs the meter lookups once, so the empty check and the loop work on the
            // same set.
            var energyMeters = evses.Select(e => new
            {
                e.EvseId,
                EnergyMeter = drivers.EnergyMeter[e.EvseId],
            }).ToArray();

            if (energyMeters.Length == 0)
            {
                return ResetResult.NotRequired;
            }

            foreach (var evse in energyMeters)
            {
                if (!evse.EnergyMeter.HardReset())
                {
                    _log.Warn("Could not reset energy meter for evse {0}", evse.EvseId);
                    success = ResetResult.Failure;
                }

            }
            return success;
        }
    }
}
