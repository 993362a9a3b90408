/*
 * Configures two Modbus TCP endpoints under SmartHomeSettings. The ModbusOp one adds a
 * communication-lost fallback and three tables of register ranges, while the PM one has only SSL,
 * enable and certificate settings.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class SmartHomeSettings
    {
        [RestartRequired]
        public ModbusTcpSettings ModbusOp { get; set; } = new ModbusTcpSettings();

        [RestartRequired]
        public ModbusTcpSettingsForPM ModbusPM { get; set; } = new ModbusTcpSettingsForPM();
    }

    public class ModbusTcpSettingsForPM
    {
        [RestartRequired]
        public bool UseSsl { get; set; }
        [RestartRequired]
        public bool Enabled { get; set; } = true;
        [RestartRequired]
        public string CertThumbprint { get; set; } = "";
    }


    public class ModbusTcpSettings
    {
        [RestartRequired]
        public bool UseSsl { get; set; }
        [RestartRequired]
        public bool Enabled { get; set; } = true;
        [RestartRequired]
        public string CertThumbprint { get; set; } = "";
        /// <summary>
        /// Nullable and null by default, unlike the timeout, which defaults to 10.
        /// </summary>
        [RestartRequired]
        public int? CommunicationLostFallbackCurrent { get; set; }
        [RestartRequired]
        public int CommunicationLostFallbackTimeout { get; set; } = 10;


        /// <summary>
        /// Builds five ranges: the first spans 0 to 10000, and the other four are (-1, -1). Each
        /// property initializer calls this separately, so the three tables never share an array.
        /// </summary>
        public static ModbusRegistersRange[] InitializeRegisters()
        {
            var ranges = new ModbusRegistersRange[5];
            ranges[0] = new ModbusRegistersRange(0, 10000);
            for (int i = 1; i < ranges.Length; i++)
                ranges[i] = new ModbusRegistersRange(-1, -1);

            return ranges;
        }

        [RestartRequired]
        public ModbusRegistersRange[] IRReadRange { get; set; } = InitializeRegisters();

        [RestartRequired]
        public ModbusRegistersRange[] HRReadRange { get; set; } = InitializeRegisters();

        [RestartRequired]
        public ModbusRegistersRange[] HRWriteRange { get; set; } = InitializeRegisters();

    }
}
