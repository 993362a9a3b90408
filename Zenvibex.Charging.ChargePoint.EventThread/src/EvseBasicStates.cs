/*
 * Combines an EVSE's administrative flags, fault flags and latest connector reading into one
 * EvseState through ToEvseState. Any fault flag overrides everything else. Otherwise the connector
 * reading picks the state, and the administrative flags are consulted only when the reading is
 * Undefined, Available or Error.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread
{
    using Zenvibex.Charging.Common.BE;

    /// <summary>
    /// Holds plain settable values with no validation, so ToEvseState reflects whatever the caller
    /// last assigned.
    /// </summary>
    internal class EvseBasicStates
    {
        public bool Inoperative { get; set; }
        public bool FirmwareInstalling { get; set; }
        public bool Reserved { get; set; }
        public bool HasPermanentCable { get; set; }

        /// <summary>
        /// Any value other than None counts as a fault, whichever flags are set.
        /// </summary>
        public EvseFaultFlags FaultFlags { get; set; }
        public ConnectorStateEnum ConnectorState { get; set; }

        public EvseState ToEvseState()
        {
            // This check comes before the switch, so a faulted EVSE reports Faulted even while its
            // connector reads Charging or Available.
            if (FaultFlags != EvseFaultFlags.None)
                return EvseState.Faulted;

            switch (ConnectorState)
            {
                // With no connector reading or a free socket, the administrative flags decide, checked in order:
                // inoperative, then firmware installing, then reserved. The first one set wins.
                case ConnectorStateEnum.Undefined:
                case ConnectorStateEnum.Available:
                    if (Inoperative)
                        return EvseState.Unavailable;
                    if (FirmwareInstalling)
                        return EvseState.Unavailable;
                    if (Reserved)
                        return EvseState.Reserved;
                    return EvseState.Available;

                // States A and B, and the controller's two waiting states, map to Preparing, and so
                // does Connected below.
                case ConnectorStateEnum.A_StateA:
                    return EvseState.Preparing;
                case ConnectorStateEnum.B_StateB:
                case ConnectorStateEnum.WaitingForCableInCar:
                case ConnectorStateEnum.WaitingForCarToStart:
                    return EvseState.Preparing;
                case ConnectorStateEnum.C_StateC:
                case ConnectorStateEnum.Charging:
                    return EvseState.Charging;
                case ConnectorStateEnum.D_StateD:
                case ConnectorStateEnum.SuspendedEV:
                    return EvseState.SuspendedEV;
                case ConnectorStateEnum.E_StateE:
                case ConnectorStateEnum.SuspendedEVSE:
                    return EvseState.SuspendedEVSE;
                case ConnectorStateEnum.F_StateF:
                case ConnectorStateEnum.Finishing:
                    return EvseState.Finishing;
                case ConnectorStateEnum.FStoresInDB:
                case ConnectorStateEnum.Faulted:
                    return EvseState.Faulted;
                case ConnectorStateEnum.Unavailable:
                    return EvseState.Unavailable;
                // Unknown maps to SuspendedEV rather than to EvseState.Unknown.
                case ConnectorStateEnum.Unknown:
                    return EvseState.SuspendedEV;
                // Error is handled exactly like Available, so with no flags set an error reading
                // yields Available. Inoperative yields Unavailable and Reserved yields Reserved.
                case ConnectorStateEnum.Error:
                    if (Inoperative)
                        return EvseState.Unavailable;
                    if (FirmwareInstalling)
                        return EvseState.Unavailable;
                    if (Reserved)
                        return EvseState.Reserved;
                    return EvseState.Available;
                case ConnectorStateEnum.Connected:
                    return EvseState.Preparing;

                // Any enum value not listed above, including values added later, maps to
                // EvseState.Unknown.
                default:
                    return EvseState.Unknown;
            }
        }
    }
}
