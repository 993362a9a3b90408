/*
 * Reshapes a power-management GetLoadGuardStatusResponse into a web shape with one Building
 * object. Building holds the current for each phase and the neutral, the active power for each
 * phase and in total, a connection enum, a timestamp and an installed flag.
 */
using System;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class loadGuardStatus
    {
        /// <summary>
        /// FromModel always sets this, so an instance built from a model never has a null building.
        /// </summary>
        public Building building;

        public class Building
        {
            public float currentL1;
            public float currentL2;
            public float currentL3;
            public float currentN;
            public float activePowerL1;
            public float activePowerL2;
            public float activePowerL3;
            public float activePowerTotal;
            public CommunicationStatus communicationStatus;
            public DateTime timestamp;
            public bool isInstalled;
        }

        /// <summary>
        /// The explicit 0 and 1 values keep the numbers fixed if the enum is written out as a
        /// number.
        /// </summary>
        public enum CommunicationStatus
        {
            Disconnected=0, Connected=1
        }

        /// <summary>
        /// Reads value.Current and value.ActivePower directly, so value must be non-null. The
        /// IsConnected bool becomes the enum: true gives Connected (1) and false gives Disconnected
        /// (0). Every other field is copied unchanged.
        /// </summary>
        public static loadGuardStatus FromModel(GetLoadGuardStatusResponse value)
        {
            return new loadGuardStatus
            {
                building = new Building
                {
                    currentL1 = value.Current.L1,
                    currentL2 = value.Current.L2,
                    currentL3 = value.Current.L3,
                    currentN = value.Current.N,
                    activePowerL1 = value.ActivePower.L1,
                    activePowerL2 = value.ActivePower.L2,
                    activePowerL3 = value.ActivePower.L3,
                    activePowerTotal = value.ActivePower.Total,
                    communicationStatus = value.IsConnected ? CommunicationStatus.Connected : CommunicationStatus.Disconnected,
                    timestamp = value.Timestamp,
                    isInstalled = value.IsInstalled
                }
            };
        }
    }
}
