/*
 * Groups the communication settings: the primary master address, an identity string that defaults
 * to Master, a listening socket, and Modbus options. The three Modbus range arrays, IRReadRange,
 * HRReadRange and HRWriteRange, each start from the same static helper, so they begin with
 * identical contents.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class CommSettings
    {
        /// <summary>
        /// Has no initializer, so it is null on a new instance until it is assigned.
        /// </summary>
        [RestartRequired]
        public MasterSettings PrimaryMaster { get; set; }

        [RestartRequired]
        public string Identity { get; set; } = "Master";

        /// <summary>
        /// The object initializer runs for each new CommSettings, so every instance gets its own
        /// socket settings object.
        /// </summary>
        [RestartRequired]
        public ListenSocketSettings MasterSocket { get; set; } = new ListenSocketSettings()
        {
            Port = 37931,
            NumClients = 32
        };

        [RestartRequired]
        public ModbusPowerManagementSettings Modbus { get; set; } = new ModbusPowerManagementSettings();
    }

    public class ModbusPowerManagementSettings
    {
        [RestartRequired]
        public bool UseSsl { get; set; }

        /// <summary>
        /// Builds a new five-slot array on each call, so the three default properties are separate
        /// objects; slot 0 holds (0, 10000) and slots 1 to 4 hold (-1, -1).
        /// </summary>
        public static ModbusRegistersRange[] InitializeRegisters()
        {
            return new ModbusRegistersRange[5] {
                new ModbusRegistersRange(0, 10000),
                new ModbusRegistersRange(-1,-1),
                new ModbusRegistersRange(-1,-1),
                new ModbusRegistersRange(-1,-1),
                new ModbusRegistersRange(-1,-1)
            };
        }

        [RestartRequired]
        public ModbusRegistersRange[] IRReadRange { get; set; } = InitializeRegisters();

        [RestartRequired]
        public ModbusRegistersRange[] HRReadRange { get; set; } = InitializeRegisters();

        [RestartRequired]
        public ModbusRegistersRange[] HRWriteRange { get; set; } = InitializeRegisters();
    }

    public class ListenSocketSettings
    {
        [RestartRequired]
        public int Port { get; set; }

        [RestartRequired]
        public int NumClients { get; set; }
    }

    public class MasterSettings
    {
        [RestartRequired]
        public string Address { get; set; } = "";
    }
}
