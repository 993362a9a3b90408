/*
 * Snapshot of one connector: its plug, vehicle, contactor and per-phase feedback flags, plus its
 * state, fault code, cable current limit and change time. ConnectorStateFactory.Create fills a new
 * snapshot and gives it an ObjectId from a counter shared by the whole process, so two snapshots
 * with identical readings can still be told apart and ordered by creation. ToString renders a
 * four-line summary that lists only the flags that are set.
 */
using System.Text;
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    /// <summary>
    /// As a struct, each copy keeps the ObjectId it was created with; default(ConnectorState) has
    /// ObjectId 0, the same as the first snapshot Create returns.
    /// </summary>
    public struct ConnectorState
    {
        public long ObjectId;
        public int ConnectorId;
        public bool PlugConnectedIntoCharger;
        public bool PlugConnectedIntoVehicle;
        public bool CarReady;
        public bool ContactorOn;
        public bool FeedbackL1;
        public bool FeedbackL2;
        public bool FeedbackL3;
        public ConnectorStateEnum State;
        public ConnectorFault FaultCode;
        public int CableMaxCurrent;
        public DateTime LastChangeTime;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Each set flag adds a leading space, so with no flags set the Flags line is empty.
            if (PlugConnectedIntoCharger)
                sb.Append(" CableInCharger");
            if (PlugConnectedIntoVehicle)
                sb.Append(" CableInVehicle");
            if (CarReady)
                sb.Append(" CarReady");
            if (ContactorOn)
                sb.Append(" ContactorOn");
            if (FeedbackL1)
                sb.Append(" L1");
            if (FeedbackL2)
                sb.Append(" L2");
            if (FeedbackL3)
                sb.Append(" L3");
            return $"#{ConnectorId} State:      {State}\n" +
                   $"   Flags:     {sb}\n" +
                   $"   MaxCurrent: {CableMaxCurrent}\n" +
                   $"   Fault:      {FaultCode}";
        }
    }

    public static class ConnectorStateFactory
    {
        /// <summary>
        /// Guards _objectCount so that concurrent Create calls receive distinct ids.
        /// </summary>
        private static readonly object _objectCountLock = new object();

        private static long _objectCount;

        public static ConnectorState Create(int connectorId,
            bool plugConnectedIntoCharger,
            bool plugConnectedIntoVehicle,
            bool carReady,
            bool contactorOn,
            bool feedbackL1,
            bool feedbackL2,
            bool feedbackL3,
            ConnectorStateEnum state,
            ConnectorFault faultCode,
            int cableMaxCurrent,
            DateTime timestamp)
        {
            lock (_objectCountLock)
            {
                ConnectorState cs = new ConnectorState();

                // Post-increment: the first call gets 0, the second gets 1.
                long id = _objectCount++;

                cs.ObjectId = id;
                cs.ConnectorId = connectorId;
                cs.PlugConnectedIntoCharger = plugConnectedIntoCharger;
                cs.PlugConnectedIntoVehicle = plugConnectedIntoVehicle;
                cs.CarReady = carReady;
                cs.ContactorOn = contactorOn;
                cs.FeedbackL1 = feedbackL1;
                cs.FeedbackL2 = feedbackL2;
                cs.FeedbackL3 = feedbackL3;
                cs.State = state;
                cs.FaultCode = faultCode;
                cs.CableMaxCurrent = cableMaxCurrent;
                cs.LastChangeTime = timestamp;


                return cs;
            }
        }
    }

}
