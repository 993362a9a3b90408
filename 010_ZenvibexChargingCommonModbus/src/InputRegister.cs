namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Values are register start addresses; the gap to the next entry is that value's register
    /// count, so inserting or renumbering an entry changes how many registers the one before it
    /// spans.
    /// </summary>
    public enum InputRegister : ushort
    {
        /// <summary>
        /// Connector 2 mirrors connector 1 at an offset of 100 (for example, 8 becomes 108), and
        /// the configuration block below uses the same +100 rule (1022 becomes 1122).
        /// </summary>
        Connector1_ConnectorsControllerStatus = 0,
        Connector1_MeasuredNumberOfPhases = 1,
        Connector1_EVMaxCurrent = 2,
        Connector1_TargetCurrent = 4,
        Connector1_Frequency = 6,
        /// <summary>
        /// Voltage (8) and Current (14) each span six registers before the next entry starts.
        /// </summary>
        Connector1_Voltage = 8,
        Connector1_Current = 14,
        /// <summary>
        /// Active power spans eight registers, 20 to 27.
        /// </summary>
        Connector1_ActivePower = 20,
        Connector1_PowerFactor = 28,
        Connector1_ImportedActiveEnergy = 30,
        Connector1_SessionDuration = 32,
        Connector1_DepartureTime = 36,
        Connector1_SessionId = 40,
        Connector1_EVMaxPower = 44,
        Connector1_EVPlannedEnergy = 46,
        Connector1_MeterValue = 48,
        Connector1_Status = 50,
        Connector2_ConnectorsControllerStatus = 100,
        Connector2_MeasuredNumberOfPhases = 101,
        Connector2_EVMaxCurrent = 102,
        Connector2_TargetCurrent = 104,
        Connector2_Frequency = 106,
        Connector2_Voltage = 108,
        Connector2_Current = 114,
        Connector2_ActivePower = 120,
        Connector2_PowerFactor = 128,
        Connector2_ImportedActiveEnergy = 130,
        Connector2_SessionDuration = 132,
        Connector2_DepartureTime = 136,
        Connector2_SessionId = 140,
        Connector2_EVMaxPower = 144,
        Connector2_EVPlannedEnergy = 146,
        Connector2_MeterValue = 148,
        Connector2_Status = 150,
        /// <summary>
        /// Spans ten registers, up to the model at 1000.
        /// </summary>
        Charger_Serialnumber = 990,
        Charger_Model = 1000,
        Charger_HWversion = 1010,
        Charger_SWversion = 1015,
        Charger_NumberOfconnectors = 1020,
        Connector1_ConnectorType = 1022,
        Connector1_NumberPhases = 1023,
        Connector1_Phase1ConnectedToPhase = 1024,
        Connector1_Phase2ConnectedToPhase = 1025,
        Connector1_Phase3ConnectedToPhase = 1026,
        Connector1_MaxCurrent = 1028,
        Connector2_ConnectorType = 1122,
        Connector2_NumberPhases = 1123,
        Connector2_Phase1ConnectedToPhase = 1124,
        Connector2_Phase2ConnectedToPhase = 1125,
        Connector2_Phase3ConnectedToPhase = 1126,
        Connector2_MaxCurrent = 1128,
        BuildingLoadGuard_Connected = 2000,
        BuildingLoadGuard_Frequency = 2002,
        BuildingLoadGuard_Voltage = 2004,
        BuildingLoadGuard_Current = 2010,
        BuildingLoadGuard_ActivePower = 2016,
        BuildingLoadGuard_PowerFactor = 2024,
        PowerCluster_Current = 2100,
        PowerCluster_ActivePower = 2106,
        BuildingLoadGuard_Installed = 3000,
    }
}
