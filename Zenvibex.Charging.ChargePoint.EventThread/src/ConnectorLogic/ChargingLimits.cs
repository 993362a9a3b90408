/*
 * Tracks the current limits and discovery state reported for a vehicle, and raises one shared
 * HasChanged flag whenever any setter receives a value different from the stored one. Callers can
 * apply a batch of updates and then check a single flag to decide whether follow-up work is
 * needed. Only the constructor sets the flag to false, so whoever reads it must reset it after
 * handling a change. Clone returns a memberwise copy that carries the current flag along with the
 * values.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    //holds internal charging current limits, that can result in faults
    //so we change the limits first, and then only if the limits actually change
    //we call server, set proper charging profile and send notify event message
    //and we send the fault as well

    internal class ChargingLimits
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public ChargingLimits()
        {
            HasChanged = false;
        }

        private ChargingLimitsDiscoveryStep _discoveryStep;
        private float _vehicleMinCurrentA;
        private float _vehicleMaxCurrentA;
        private bool _isVehicleMaxCurrentFixed;
        private PhaseUsed _phaseUsedByVehicle;
        private bool _isVehicleResponsive;

        public ChargingLimitsDiscoveryStep DiscoveryStep
        {
            get { return _discoveryStep; }
            set
            {
                if (_discoveryStep != value)
                {
                    HasChanged = true;
                    // This runs before the assignment below, so the message shows the step being
                    // left, not the new one.
                    _log.Debug("DiscoveryStep: {0}", _discoveryStep);
                }

                _discoveryStep = value;
            }
        }

        public float VehicleMinCurrentA
        {
            get { return _vehicleMinCurrentA; }
            set
            {
                // Float comparison is exact, so any difference marks a change; NaN never equals
                // itself, so assigning NaN sets the flag every time, even if NaN is already
                // stored.
                if (_vehicleMinCurrentA != value)
                {
                    HasChanged = true;
                }

                _vehicleMinCurrentA = value;
            }
        }

        public float VehicleMaxCurrentA
        {
            get { return _vehicleMaxCurrentA; }
            set
            {
                if (_vehicleMaxCurrentA != value)
                {
                    HasChanged = true;
                }

                _vehicleMaxCurrentA = value;
            }
        }

        public bool IsVehicleMaxCurrentFixed
        {
            get { return _isVehicleMaxCurrentFixed; }
            set
            {
                if (_isVehicleMaxCurrentFixed != value)
                {
                    HasChanged = true;
                }
                _isVehicleMaxCurrentFixed = value;
            }
        }

        public PhaseUsed PhaseUsedByVehicle
        {
            get { return _phaseUsedByVehicle; }
            set
            {
                if (_phaseUsedByVehicle != value)
                {
                    HasChanged = true;
                }

                _phaseUsedByVehicle = value;
            }
        }

        public bool IsVehicleResponsive
        {
            get { return _isVehicleResponsive; }
            set
            {
                if (_isVehicleResponsive != value)
                {
                    HasChanged = true;
                }

                _isVehicleResponsive = value;
            }
        }

        /// <summary>
        /// No setter here clears this flag; it stays true after the first real change until a
        /// caller sets it to false.
        /// </summary>
        public bool HasChanged { get; set; }

        internal ChargingLimits Clone()
        {
            // MemberwiseClone copies every field, including the HasChanged backing value, so the
            // copy starts with the same flag state as the original.
            return (ChargingLimits)this.MemberwiseClone();
        }
    }
}
