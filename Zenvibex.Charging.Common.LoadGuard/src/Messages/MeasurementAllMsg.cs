using System;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    /// <summary>
    /// Inbound only: it derives from UdpFrameworkMsg rather than the Tx type, so it has no encoder
    /// of its own. The decoder fills its public fields.
    /// </summary>
    public class MeasurementAllMsg : UdpFrameworkMsg
    {        
        public ulong LoadGuardUptime;

        //Time since epoch in UTC
        public DateTime MeasurementTimeStamp;

        //RMS Voltage
        public L123<float> Voltage;

        //RMS Current
        public L123N<float> Current;

        //Active Power
        public L123T<float> ActivePower;

        //Reactive Power
        public L123T<float> ReactivePower;

        //Apparent Power
        public L123AV<float> ApparentPower;

        public L123T<float> PowerFactor;        

        public float Frequency;//Hz

        /// <summary>
        /// A short, so only whole degrees are represented.
        /// </summary>
        public short Temperature;//°C

        //Active Energy
        public L123T<double> ActiveEnergyFwd;

        //Active Energy
        public L123T<double> ActiveEnergyRev;

        //Reactive Energy
        public L123T<double> ReactiveEnergyFwd;

        //Reactive Energy
        public L123T<double> ReactiveEnergyRev;

        //Apparent Energy
        public L123AV<double> ApparentEnergy;

        //Active Energy Fwd Fund.
        public L123T<double> ActiveEnergyFwdFund;

        //Active Energy Rev Fund.
        public L123T<double> ActiveEnergyRevFund;

        //Active Energy Fwd Harm.
        public L123T<double> ActiveEnergyFwdHarm;

        //Active Energy Rev Harm.
        public L123T<double> ActiveEnergyRevHarm;

        public L123<float> TotalHarmDistNoiseVoltage;
        public L123<float> TotalHarmDistNoiseCurrent;

        public L123<float> MeanPhaseAngle;
        public L123<float> VoltagePhaseAngle;

        public ushort EnStatus0;
        public ushort EnStatus1;

        public ushort SysStatus0;
        public ushort SysStatus1;
    }
}
