/*
 * Simulates energy meters driven over JSON-RPC. The constructor makes one EnergyMeter for each
 * EVSE in the settings and registers Handle under "EnergyMeterDispatcher". GenerateMeters hands
 * out those same instances as IEnergyMeter, and Handle writes request values into them for the
 * driver side to read. Each meter shares one lock between Set and its getters, so a reading is
 * never taken while a request is half applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Builds one simulated meter per configured EVSE and routes "EnergyMeterDispatcher" requests
    /// to the meter named by "evseId". Each field present in the request ("frequency", "voltage",
    /// "current", "powerFactor", "activePower", "meterValue", the phase objects with L1, L2, L3
    /// and N or Total) replaces that reading; the others keep their value.
    /// </summary>
    internal class EnergyMeterDispatcher
    {
        /// <summary>
        /// Keyed by EvseId. If two EVSEs share an id, the later one replaces the earlier meter.
        /// </summary>
        private readonly Dictionary<int, EnergyMeter> _meters = new Dictionary<int, EnergyMeter>();

        public EnergyMeterDispatcher(EvsesSettings evses, Server server)
        {
            foreach (var evse in evses)
            {
                _meters[evse.EvseId] = new EnergyMeter(evse.Meter.MeterType);
            }

            server.Register("EnergyMeterDispatcher", Handle);
        }

        /// <summary>
        /// Each call builds a new dictionary around the same meter objects, so later requests still
        /// reach meters that were already handed out.
        /// </summary>
        public IDictionary<int, IEnergyMeter> GenerateMeters() => _meters.ToDictionary(m => m.Key, m => (IEnergyMeter)m.Value);

        private JObject Handle(JObject request)
        {
            var response = new JObject();

            try
            {
                // A missing evseId counts as 0, which gives the error below unless some EVSE has
                // id 0.
                var evseId = request["evseId"]?.Value<int>() ?? 0;
                if (!_meters.TryGetValue(evseId, out var meter))
                {
                    response["error"] = $"No meter on EVSE {evseId}";
                    return response;
                }

                // An empty response object tells the caller the values were applied.
                meter.Set(request);
            }
            catch (Exception exception)
            {
                // Failures such as an evseId or reading that cannot be converted come back as
                // error text instead of propagating to the server.
                response["error"] = exception.ToString();
            }

            return response;
        }

        private class EnergyMeter : IEnergyMeter
        {
            private readonly object _thisLock = new object();
            private float _frequency;
            /// <summary>
            /// Until a request sets them, these readings keep their default values and the
            /// frequency stays 0, yet the getters still report them as Good.
            /// </summary>
            private Phase3 _voltage;
            private Phase3N _current;
            private Phase3Total _powerFactor;
            private Phase3Total _activePower;
            private Phase3TotalUL _meterValue;

            public EnergyMeter(MeterType meterType)
            {
                MeterType = meterType;
            }

            public MeterType MeterType { get; }

            public void Set(JObject request)
            {
                lock (_thisLock)
                {
                    // The ?? keeps the current value when the request has no such field, so a
                    // request can change one reading alone.
                    _frequency = request["frequency"]?.Value<float>() ?? _frequency;
                    _voltage = request["voltage"]?.ToObject<Phase3>() ?? _voltage;
                    _current = request["current"]?.ToObject<Phase3N>() ?? _current;
                    _powerFactor = request["powerFactor"]?.ToObject<Phase3Total>() ?? _powerFactor;
                    _activePower = request["activePower"]?.ToObject<Phase3Total>() ?? _activePower;
                    _meterValue = request["meterValue"]?.ToObject<Phase3TotalUL>() ?? _meterValue;
                }
            }

            public string GetDriverVersion() => "0";

            public string GetSerialNumber() => "fake";

            public bool SetMeterAddress(int evseId) => true;

            public (float, DataQuality) GetFrequency()
            {
                lock (_thisLock) return (_frequency, DataQuality.Good);
            }

            public (Phase3, DataQuality) GetVoltage()
            {
                lock (_thisLock) return (_voltage, DataQuality.Good);
            }

            public (Phase3N, DataQuality) GetCurrent()
            {
                lock (_thisLock) return (_current, DataQuality.Good);
            }

            public (Phase3Total, DataQuality) GetPowerFactor()
            {
                lock (_thisLock) return (_powerFactor, DataQuality.Good);
            }

            public (Phase3Total, DataQuality) GetActivePower()
            {
                lock (_thisLock) return (_activePower, DataQuality.Good);
            }

            public (Phase3TotalUL, DataQuality) GetMeterValue()
            {
                lock (_thisLock) return (_meterValue, DataQuality.Good);
            }

            public InternalEvent PollEvent() => null;

            public bool SaveMeterValue(bool force) => true;

            /// <summary>
            /// The resets change nothing; the readings set so far stay in place.
            /// </summary>
            public bool SoftReset() => true;

            public bool HardReset() => true;

            public void Dispose()
            {
            }
        }
    }
}
