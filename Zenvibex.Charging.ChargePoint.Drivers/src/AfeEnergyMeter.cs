/*
 * Reads three-phase measurements from an AFE energy-measurement chip through text files that a
 * kernel SPI driver exposes in sysfs, using one device directory per EVSE picked by enumeration
 * order. Every getter reads its files and parses each as a float, returning DataQuality.Good. On
 * an IOException it runs Calibrate, which launches the afecal tool at most once a minute, and then
 * retries the read once. Any further failure yields zeros, or the last meter total, with
 * AfeSystemFault. GetMeterValue adds each energy reading into a running total, which is loaded
 * from a per-EVSE binary file at construction and written back through SaveMeterValue once it has
 * grown enough or when forced.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public class AfeEnergyMeter : IEnergyMeter
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Sysfs directory of the SPI driver; its device subdirectories match "spi*" and each holds
        /// one text file per measurement.
        /// </summary>
        private const string AfeDriverDir = "/sys/bus/spi/drivers/afe_at90e36";
        /// <summary>
        /// Shortest allowed gap between calibration attempts; Calibrate refuses to run again until
        /// strictly more than this has passed since the last attempt, whether that attempt
        /// succeeded or not.
        /// </summary>
        private static readonly TimeSpan MinCalibrationInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Minimum growth of the running Total, in the same thousandths units as _meterValue,
        /// before a non-forced save rewrites the file.
        /// </summary>
        private const ulong MeterValueSaveThreshold = 100000;

        /// <summary>
        /// Parsed from the last characters of the chosen sysfs directory name; both stay null when
        /// no directory is found, and then every Calibrate call returns false.
        /// </summary>
        private readonly int? _spiDevice;
        private readonly int? _spiChipSelect;

        private readonly string _temperaturePath;
        private readonly string _frequencyPath;
        private readonly string _voltageL1Path;
        private readonly string _voltageL2Path;
        private readonly string _voltageL3Path;
        private readonly string _currentL1Path;
        private readonly string _currentL2Path;
        private readonly string _currentL3Path;
        private readonly string _currentNPath;
        private readonly string _powerL1Path;
        private readonly string _powerL2Path;
        private readonly string _powerL3Path;
        private readonly string _powerTotalPath;
        private readonly string _powerFactorL1Path;
        private readonly string _powerFactorL2Path;
        private readonly string _powerFactorL3Path;
        private readonly string _powerFactorTotalPath;
        private readonly string _consumedEnergyL1Path;
        private readonly string _consumedEnergyL2Path;
        private readonly string _consumedEnergyL3Path;
        private readonly string _consumedEnergyTotalPath;
        private readonly string _softResetPath;
        private readonly string _meterValuePath;

        /// <summary>
        /// Time of the last calibration attempt, compared with Utils.Now to throttle Calibrate.
        /// </summary>
        private readonly Atomic<TimeSpan> _calibrationTimestamp = new Atomic<TimeSpan>();
        /// <summary>
        /// Running energy total per phase and overall, in thousandths of the values the driver
        /// files report, rounded; GetMeterValue grows it while holding its Lock.
        /// </summary>
        private readonly Atomic<Phase3TotalUL> _meterValue = new Atomic<Phase3TotalUL>();
        /// <summary>
        /// Last value written to the meter value file; guarded by its Lock and compared with the
        /// running total to decide when to save.
        /// </summary>
        private readonly Atomic<Phase3TotalUL> _savedMeterValue = new Atomic<Phase3TotalUL>();

        public AfeEnergyMeter(int evseId)
        {
            var dir = "";

            try
            {
                // evseId counts from 1: EVSE 1 takes the first "spi*" directory, EVSE 2 the
                // second, in the order EnumerateDirectories yields them; FirstOrDefault gives null
                // when there are fewer directories.
                dir = Directory.EnumerateDirectories(AfeDriverDir, "spi*")
                    .Skip(evseId - 1)
                    .FirstOrDefault();

                // Reads the name as ending in digit, separator, digit: for a name ending in "1.0",
                // dir[Length-3] is '1', giving device 1, and the last char '0' gives chip select
                // 0. Only single-character values are read this way.
                if (dir != null && dir.Length > 2)
                {
                    _spiDevice = dir[dir.Length - 3] - '0';
                    _spiChipSelect = dir[dir.Length - 1] - '0';
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged; dir keeps its empty string, so the paths below
                // are still built and later reads end in the getters' fault results.
                _log.Error(ex, "Failed to determine AFE paths in sysfs");
            }

            // When dir is null or empty these concatenations yield paths at the filesystem root,
            // such as "/Temp".
            _temperaturePath = dir + "/Temp";
            _frequencyPath = dir + "/Freq";
            _voltageL1Path = dir + "/UrmsA";
            _voltageL2Path = dir + "/UrmsB";
            _voltageL3Path = dir + "/UrmsC";
            _currentL1Path = dir + "/IrmsA";
            _currentL2Path = dir + "/IrmsB";
            _currentL3Path = dir + "/IrmsC";
            _currentNPath = dir + "/IrmsN0";
            _powerL1Path = dir + "/PmeanA";
            _powerL2Path = dir + "/PmeanB";
            _powerL3Path = dir + "/PmeanC";
            _powerTotalPath = dir + "/PmeanT";
            _powerFactorL1Path = dir + "/PFmeanA";
            _powerFactorL2Path = dir + "/PFmeanB";
            _powerFactorL3Path = dir + "/PFmeanC";
            _powerFactorTotalPath = dir + "/PFmeanT";
            _consumedEnergyL1Path = dir + "/APenergyA";
            _consumedEnergyL2Path = dir + "/APenergyB";
            _consumedEnergyL3Path = dir + "/APenergyC";
            _consumedEnergyTotalPath = dir + "/APenergyT";
            _softResetPath = dir + "/SoftReset";

            // One persisted meter value file per EVSE, named by appending evseId to
            // Const.MeterValue.
            _meterValuePath = $"{Const.MeterValue}{evseId}";

            // Backdates the last attempt by exactly one interval, so the Calibrate call below is
            // judged as if a full interval had passed; Calibrate proceeds only once strictly more
            // than that has elapsed.
            _calibrationTimestamp.Value = Utils.Now - MinCalibrationInterval;
            Calibrate();

            try
            {
                Phase3TotalUL v;
                // Reads four UInt64 values in the same L1, L2, L3, Total order that
                // WriteMeterValue writes them. A missing or short file throws before v is stored;
                // the error is logged as a warning, and the running and saved values keep their
                // initial values.
                using (var fs = new SafeFileStream(_meterValuePath, FileMode.Open))
                using (var reader = new BinaryReader(fs))
                {
                    v.L1 = reader.ReadUInt64();
                    v.L2 = reader.ReadUInt64();
                    v.L3 = reader.ReadUInt64();
                    v.Total = reader.ReadUInt64();
                }
                // Saved and running values start equal, so the first non-forced save waits for a
                // full threshold of new energy.
                _meterValue.Value = v;
                _savedMeterValue.Value = v;
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read AFE meter value from `{0}`: {1}", _meterValuePath, ex.Message);
            }
        }

        public MeterType MeterType => MeterType.Afe;

        public (Phase3Total, DataQuality) GetActivePower()
        {
            try
            {
                string powerL1Data, powerL2Data, powerL3Data, powerTotalData;
                // All four files are read before any is parsed, so an IOException on any of them
                // triggers one Calibrate and a full reread of all four.
                try
                {
                    powerL1Data = File.ReadAllText(_powerL1Path);
                    powerL2Data = File.ReadAllText(_powerL2Path);
                    powerL3Data = File.ReadAllText(_powerL3Path);
                    powerTotalData = File.ReadAllText(_powerTotalPath);
                }
                catch (IOException)
                {
                    // Calibrate returns false when throttled or when the SPI address is unknown.
                    // Rethrowing then hands the error to the outer catch, which returns zeros with
                    // AfeSystemFault. The reread below gets no further retry.
                    if (!Calibrate())
                        throw;

                    powerL1Data = File.ReadAllText(_powerL1Path);
                    powerL2Data = File.ReadAllText(_powerL2Path);
                    powerL3Data = File.ReadAllText(_powerL3Path);
                    powerTotalData = File.ReadAllText(_powerTotalPath);
                }

                // Raw values below 100 are zeroed before the division by 1000: a raw 99.5 becomes
                // 0, while 2300 comes out as 2.3. Negative values also become 0.
                const float minPowerKw = 100;
                var powerL1 = LimitValue(Single.Parse(powerL1Data), minPowerKw);
                var powerL2 = LimitValue(Single.Parse(powerL2Data), minPowerKw);
                var powerL3 = LimitValue(Single.Parse(powerL3Data), minPowerKw);
                var powerTotal = LimitValue(Single.Parse(powerTotalData), minPowerKw);
                return (new Phase3Total(powerL1, powerL2, powerL3, powerTotal) / 1000F, DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read active power from AFE: {0}", ex.Message);
                return (Phase3Total.Zero, DataQuality.AfeSystemFault);
            }
        }

        /// <summary>
        /// Returns value when it is at least limit, otherwise 0, so small positive readings and
        /// every negative reading are reported as zero.
        /// </summary>
        private float LimitValue(float value, float limit)
        {
            return value >= limit ? value : 0;
        }

        public (Phase3N, DataQuality) GetCurrent()
        {
            try
            {
                string currentL1Data, currentL2Data, currentL3Data, currentNData;
                try
                {
                    currentL1Data = File.ReadAllText(_currentL1Path);
                    currentL2Data = File.ReadAllText(_currentL2Path);
                    currentL3Data = File.ReadAllText(_currentL3Path);
                    currentNData = File.ReadAllText(_currentNPath);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    currentL1Data = File.ReadAllText(_currentL1Path);
                    currentL2Data = File.ReadAllText(_currentL2Path);
                    currentL3Data = File.ReadAllText(_currentL3Path);
                    currentNData = File.ReadAllText(_currentNPath);
                }

                // Threshold of 0.4 in the units the files report: 0.39 is returned as 0, 0.4
                // unchanged. Unlike active power, current is not rescaled.
                const float minCurrent = 400.0f * 0.001F;
                var currentL1 = LimitValue(Single.Parse(currentL1Data), minCurrent);
                var currentL2 = LimitValue(Single.Parse(currentL2Data), minCurrent);
                var currentL3 = LimitValue(Single.Parse(currentL3Data), minCurrent);
                var currentN = LimitValue(Single.Parse(currentNData), minCurrent);
                return (new Phase3N(currentL1, currentL2, currentL3, currentN), DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read current from AFE: {0}", ex.Message);
                return (Phase3N.Zero, DataQuality.AfeSystemFault);
            }
        }

        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string GetDriverVersion()
        {
            return "";
        }

        public (float, DataQuality) GetFrequency()
        {
            try
            {
                string data;
                try
                {
                    data = File.ReadAllText(_frequencyPath);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    data = File.ReadAllText(_frequencyPath);
                }

                // Frequency is returned exactly as parsed, with no lower limit.
                return (Single.Parse(data), DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read frequency from AFE: {0}", ex.Message);
                return (0, DataQuality.AfeSystemFault);
            }
        }

        public (Phase3TotalUL, DataQuality) GetMeterValue()
        {
            try
            {
                string powerL1Data, powerL2Data, powerL3Data, powerTotalData;
                try
                {
                    powerL1Data = File.ReadAllText(_consumedEnergyL1Path);
                    powerL2Data = File.ReadAllText(_consumedEnergyL2Path);
                    powerL3Data = File.ReadAllText(_consumedEnergyL3Path);
                    powerTotalData = File.ReadAllText(_consumedEnergyTotalPath);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    powerL1Data = File.ReadAllText(_consumedEnergyL1Path);
                    powerL2Data = File.ReadAllText(_consumedEnergyL2Path);
                    powerL3Data = File.ReadAllText(_consumedEnergyL3Path);
                    powerTotalData = File.ReadAllText(_consumedEnergyTotalPath);
                }

                var powerL1 = Single.Parse(powerL1Data);
                var powerL2 = Single.Parse(powerL2Data);
                var powerL3 = Single.Parse(powerL3Data);
                var powerTotal = Single.Parse(powerTotalData);

                // When no reading is positive, the running total is returned unchanged and nothing
                // is saved.
                if (powerL1 > 0 || powerL2 > 0 || powerL3 > 0 || powerTotal > 0)
                {
                    // Negative values are clamped to zero so they cannot shrink the running total
                    // when another value is positive.
                    powerL1 = Math.Max(powerL1, 0);
                    powerL2 = Math.Max(powerL2, 0);
                    powerL3 = Math.Max(powerL3, 0);
                    powerTotal = Math.Max(powerTotal, 0);

                    // Each value is scaled by 1000 and rounded half up by adding 0.5 before the
                    // truncating cast: 0.0123 gives 12.8 and becomes 12, while 0.0127 gives 13.2
                    // and becomes 13.
                    var phase3 = new Phase3TotalUL(
                        (ulong)((powerL1 * 1000) + 0.5F),
                        (ulong)((powerL2 * 1000) + 0.5F),
                        (ulong)((powerL3 * 1000) + 0.5F),
                        (ulong)((powerTotal * 1000) + 0.5F));

                    Phase3TotalUL meterValue;
                    // Every call adds the freshly read values onto the running total, so the total
                    // grows by whatever the files report each time. The lock keeps concurrent adds
                    // from being lost, and the copy taken inside it is what gets saved and
                    // returned.
                    lock (_meterValue.Lock)
                    {
                        _meterValue.RawValue += phase3;
                        meterValue = _meterValue.RawValue;
                    }

                    // Non-forced save: writes only once Total has grown by MeterValueSaveThreshold
                    // since the last write, and skips when another save holds the lock.
                    SaveMeterValue(meterValue, false);

                    return (meterValue, DataQuality.Good);
                }

                return (_meterValue.Value, DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read active consumed energy from AFE: {0}", ex.Message);
                // On failure the last known total is still returned, with AfeSystemFault, rather
                // than zero.
                return (_meterValue.Value, DataQuality.AfeSystemFault);
            }
        }

        public (Phase3Total, DataQuality) GetPowerFactor()
        {
            try
            {
                string powerFactorL1Data, powerFactorL2Data, powerFactorL3Data, powerFactorTotalData;
                try
                {
                    powerFactorL1Data = File.ReadAllText(_powerFactorL1Path);
                    powerFactorL2Data = File.ReadAllText(_powerFactorL2Path);
                    powerFactorL3Data = File.ReadAllText(_powerFactorL3Path);
                    powerFactorTotalData = File.ReadAllText(_powerFactorTotalPath);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    powerFactorL1Data = File.ReadAllText(_powerFactorL1Path);
                    powerFactorL2Data = File.ReadAllText(_powerFactorL2Path);
                    powerFactorL3Data = File.ReadAllText(_powerFactorL3Path);
                    powerFactorTotalData = File.ReadAllText(_powerFactorTotalPath);
                }

                // Power factors are returned as parsed, with no limit or scaling.
                var powerFactorL1 = Single.Parse(powerFactorL1Data);
                var powerFactorL2 = Single.Parse(powerFactorL2Data);
                var powerFactorL3 = Single.Parse(powerFactorL3Data);
                var powerFactorTotal = Single.Parse(powerFactorTotalData);

                return (new Phase3Total(powerFactorL1, powerFactorL2, powerFactorL3, powerFactorTotal), DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read power factor from AFE: {0}", ex.Message);
                return (Phase3Total.Zero, DataQuality.AfeSystemFault);
            }
        }

        public (float data, DataQuality quality) GetTemperature()
        {
            try
            {
                string data;
                try
                {
                    data = File.ReadAllText(_temperaturePath);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    data = File.ReadAllText(_temperaturePath);
                }

                return (Single.Parse(data), DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read temperature from AFE: {0}", ex.Message);
                return (0, DataQuality.AfeSystemFault);
            }
        }

        public string GetSerialNumber()
        {
            return "";
        }

        /// <summary>
        /// Voltage has three phase files and no total or neutral value; values are returned as
        /// parsed.
        /// </summary>
        public (Phase3, DataQuality) GetVoltage()
        {
            try
            {
                string voltageL1data, voltageL2data, voltageL3data;
                try
                {
                    voltageL1data = File.ReadAllText(_voltageL1Path);
                    voltageL2data = File.ReadAllText(_voltageL2Path);
                    voltageL3data = File.ReadAllText(_voltageL3Path);
                }
                catch (IOException)
                {
                    if (!Calibrate())
                        throw;

                    voltageL1data = File.ReadAllText(_voltageL1Path);
                    voltageL2data = File.ReadAllText(_voltageL2Path);
                    voltageL3data = File.ReadAllText(_voltageL3Path);
                }

                var voltageL1 = Single.Parse(voltageL1data);
                var voltageL2 = Single.Parse(voltageL2data);
                var voltageL3 = Single.Parse(voltageL3data);
                return (new Phase3(voltageL1, voltageL2, voltageL3), DataQuality.Good);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot read voltage from AFE: {0}", ex.Message);
                return (Phase3.Zero, DataQuality.AfeSystemFault);
            }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool HardReset() => false;

        /// <summary>
        /// Always returns null; this meter reports no events.
        /// </summary>
        public Common.InternalEvents.InternalEvent PollEvent() => null;

        /// <summary>
        /// Saves the current running total. With force it writes whenever Total differs from the
        /// saved Total; otherwise it writes only past the threshold.
        /// </summary>
        public bool SaveMeterValue(bool force)
        {
            return SaveMeterValue(_meterValue.Value, force);
        }

        public bool SoftReset()
        {
            try
            {
                // The reset request is the single byte 0x01 written to the SoftReset file; any
                // write failure returns false after a warning.
                File.WriteAllBytes(_softResetPath, new byte[] { 0x01 });
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot send soft reset to AFE: {0}", ex.Message);
                return false;
            }
        }

        private bool Calibrate()
        {
            try
            {
                var now = Utils.Now;
                // At most one attempt per MinCalibrationInterval across all getters, so a burst of
                // IOExceptions triggers one afecal run while the other getters rethrow.
                if (now - _calibrationTimestamp.Value <= MinCalibrationInterval)
                    return false;

                if (!_spiDevice.HasValue || !_spiChipSelect.HasValue)
                {
                    _log.Warn("AFE SPI device and chip select not determined. Cannot calibrate.");
                    return false;
                }
                else
                    _log.Info($"Calibrating AFE at {_spiDevice}.{_spiChipSelect}");

                // The timestamp is set before afecal runs, so a failed or erroring run still holds
                // off the next attempt for the full interval.
                _calibrationTimestamp.Value = now;

                // Passes device and chip select as -d and -s arguments, for example "-d1 -s0", and
                // blocks the calling getter until the process exits.
                using (var process = Process.Start("/usr/bin/afecal", $"-d{_spiDevice} -s{_spiChipSelect}"))
                {
                    if (process == null)
                        return false;

                    process.WaitForExit();
                    // A non-zero exit code is only logged; the method still returns true, so the
                    // caller goes on to retry its read.
                    if (process.ExitCode != 0)
                        _log.Warn("afecal exited with error code {0}", process.ExitCode);
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to run afecal: {0}", ex.Message);
                return false;
            }
        }

        private bool SaveMeterValue(Phase3TotalUL meterValue, bool force)
        {
            try
            {
                // Forced: waits for the lock and writes unless Total equals the saved Total.
                if (force)
                {
                    lock (_savedMeterValue.Lock)
                    {
                        if (meterValue.Total - _savedMeterValue.RawValue.Total == 0)
                            return false;

                        WriteMeterValue(meterValue);
                    }
                }
                else
                {
                    // Non-forced callers such as GetMeterValue only try the lock and return false
                    // at once if a save is already running, so a read never waits on file writing.
                    using (var lockGuard = LockGuard.TryLock(_savedMeterValue.Lock))
                    {
                        if (!lockGuard.Locked)
                            return false;

                        // Example: a saved Total of 250000 and a current Total of 349999 differ by
                        // 99999, below 100000, so nothing is written; at 350000 the file is
                        // rewritten.
                        if (meterValue.Total - _savedMeterValue.RawValue.Total < MeterValueSaveThreshold)
                            return false;

                        WriteMeterValue(meterValue);
                    }
                }

                // True only when the file was written; skipped saves and failures return false.
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot save AFE meter value to `{0}`: {1}", _meterValuePath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Called only while holding _savedMeterValue.Lock. FileMode.Create replaces any earlier
        /// contents, and the write order matches the constructor's read order.
        /// </summary>
        private void WriteMeterValue(Phase3TotalUL meterValue)
        {
            using (var fs = new SafeFileStream(_meterValuePath, FileMode.Create))
            using (var writer = new BinaryWriter(fs))
            {
                writer.Write(meterValue.L1);
                writer.Write(meterValue.L2);
                writer.Write(meterValue.L3);
                writer.Write(meterValue.Total);
            }

            // Updated only after the stream closes without error, so a failed write leaves the old
            // saved value and the next save tries again.
            _savedMeterValue.RawValue = meterValue;
        }

        /// <summary>
        /// Empty: the instance keeps no open files or processes between calls.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool SetMeterAddress(int evseId) => false;
    }
}
