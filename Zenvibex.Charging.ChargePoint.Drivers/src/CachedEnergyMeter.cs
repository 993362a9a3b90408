/*
 * Wraps another IEnergyMeter and serves frequency, voltage, current, power factor, active power
 * and meter value from per-measurement caches, so each wrapped getter runs at most once per 500 ms
 * however often callers ask. Whatever the wrapped getter returns is cached, including zero values
 * with a fault quality. Identity, reset, event, save and address calls go straight through, and
 * Dispose disposes the wrapped meter, so the wrapper owns the meter it is given.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using System;

/// <summary>
/// Decorator for IEnergyMeter with cached getters.
/// </summary>
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class CachedEnergyMeter : IEnergyMeter
    {
        private readonly IEnergyMeter _meter;
        private readonly Cached<float> _frequency;
        private readonly Cached<Phase3> _voltage;
        private readonly Cached<Phase3N> _current;
        private readonly Cached<Phase3Total> _powerFactor;
        private readonly Cached<Phase3Total> _activePower;
        private readonly Cached<Phase3TotalUL> _meterValue;

        /// <summary>
        /// Holds one (value, quality) pair with an expiry in monotonic milliseconds; the lock makes
        /// concurrent callers share one refresh instead of each calling the retriever.
        /// </summary>
        private class Cached<T>
        {
            private readonly Func<(T, DataQuality)> _dataRetriever;
            private readonly long _lifetimeMs;
            private (T, DataQuality) _value;
            private long _expiryMs;
            private readonly object _lockThis = new object();

            public Cached(Func<(T, DataQuality)> dataRetriever, long lifetimeMs = 500)
            {
                _dataRetriever = dataRetriever;
                _lifetimeMs = lifetimeMs;
            }

            public (T, DataQuality) Get()
            {
                lock (_lockThis)
                {
                    var now = Common.MonotonicClock.ElapsedMilliseconds;
                    // Serves the cached pair while its expiry is still ahead. Expiry starts at 0,
                    // so the first Get fetches. Example: a fetch at 1000 ms sets expiry to 1500; a
                    // call at 1499 gets the cached pair, one at 1500 fetches again.
                    if (_expiryMs - Common.MonotonicClock.ElapsedMilliseconds > 0)
                        return _value;

                    _value = _dataRetriever();
                    // Expiry counts from the time read before the fetch, so a slow retriever
                    // shortens how long its result stays fresh.
                    _expiryMs = now + _lifetimeMs;
                    return _value;
                }
            }
        }

        public MeterType MeterType => _meter.MeterType;

        public CachedEnergyMeter(IEnergyMeter meter)
        {
            _meter = meter;

            _frequency = new Cached<float>(_meter.GetFrequency);
            _voltage = new Cached<Phase3>(_meter.GetVoltage);
            _current = new Cached<Phase3N>(_meter.GetCurrent);
            _powerFactor = new Cached<Phase3Total>(_meter.GetPowerFactor);
            _activePower = new Cached<Phase3Total>(_meter.GetActivePower);
            _meterValue = new Cached<Phase3TotalUL>(_meter.GetMeterValue);
        }

        public void Dispose()
        {
            _meter.Dispose();
        }

        public bool SetMeterAddress(int evseId)
        {
            return _meter.SetMeterAddress(evseId);
        }

        public string GetDriverVersion() => _meter.GetDriverVersion();

        public string GetSerialNumber() => _meter.GetSerialNumber();
        
        public (float, DataQuality) GetFrequency() => _frequency.Get();

        public (Phase3, DataQuality) GetVoltage() => _voltage.Get();

        public (Phase3N, DataQuality) GetCurrent() => _current.Get();

        public (Phase3Total, DataQuality) GetPowerFactor() => _powerFactor.Get();

        public (Phase3Total, DataQuality) GetActivePower() => _activePower.Get();

        /// <summary>
        /// With AfeEnergyMeter underneath, caching also limits how often its energy readings are
        /// added to the running total.
        /// </summary>
        public (Phase3TotalUL, DataQuality) GetMeterValue()
        {
            return _meterValue.Get();
        }

        public InternalEvent PollEvent() => _meter.PollEvent();

        public bool SaveMeterValue(bool force) => _meter.SaveMeterValue(force);

        public bool SoftReset() => _meter.SoftReset();

        public bool HardReset() => _meter.HardReset();
    }
}
