/*
 * Describes how to reach and read a Load Guard meter: an install flag, type, serial numbers,
 * listener port, stale interval, and the counter's IP, port and register inputs.
 * CounterInputSettingsList adds an indexer keyed by input type. Reading through it returns the
 * first match or null; writing replaces the first match or appends. The two static factories build
 * fixed register maps, and the V6 converters install the first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class LoadGuardSettings
    {
        [RestartRequired]
        public bool IsInstalled { get; set; }

        [RestartRequired]
        public LoadGuardType LoadGuardType { get; set; }

        [RestartRequired]
        public ulong ChargePointSerial { get; set; } = 123456789;

        [RestartRequired]
        public ulong LoadGuardSerial { get; set; } = 8;

        [RestartRequired]
        public int ListenerPort { get; set; } = 10105;

        /// <summary>
        /// This is five seconds.
        /// </summary>
        [RestartRequired]
        public TimeSpan StaleInterval { get; set; } = new TimeSpan(0, 00, 05);

        [RestartRequired]
        public LoadGuardCounterData CounterData { get; set; } = new LoadGuardCounterData();
    }

    public class CounterInputSettingsList : System.Collections.Generic.List<CounterInputSetting>
    {
        /// <summary>
        /// The parameter type differs from int, so this[i] with an int variable still resolves to
        /// the positional List indexer, which AddOrReplace relies on.
        /// </summary>
        public CounterInputSetting this[CounterInputSettingType type]
        {
            get
            {
                // Returns null when no entry has this type; when there are duplicates, the
                // earliest entry wins.
                return this.FirstOrDefault(s => s.Type == type);
            }

            set
            {
                // For example, assigning a Current entry to a list holding Voltage then Current
                // replaces index 1 and leaves Count at 2.
                AddOrReplace(value);
            }

        }

        private void AddOrReplace(CounterInputSetting item)
        {
            // -1 means no entry of this type was found.
            var index = -1;

            for (var i = 0; i < this.Count; i++)
            {
                if (this[i].Type == item.Type)
                {
                    index = i;
                    // Stops at the first match, so only one entry is replaced even if there are
                    // duplicates.
                    break;
                }
            }

            if (index < 0)
            {
                Add(item);
            }
            else
            {
                // Uses the positional indexer, not the typed setter, so it does not recurse.
                this[index] = item;
            }
        }
    }

    public class LoadGuardCounterData
    {
        // based on AlgoDue UEM80-4D Modbus register settings
        public static CounterInputSettingsList Algodue_UEM80_4D_Inputs()
        {
            var settings = new CounterInputSettingsList();

            // Each entry's arguments map in order to Type, StartAddress, NumberOfElements,
            // DataLength, ScalingFactor and InputDataType.
            settings.AddRange(new List<CounterInputSetting>()
            {
                new CounterInputSetting(CounterInputSettingType.Voltage,       0, 3, 4, 1000, CounterInputDataType.Int32),
                new CounterInputSetting(CounterInputSettingType.Current,      14, 4, 4, 1000, CounterInputDataType.Int32),
                new CounterInputSetting(CounterInputSettingType.ActivePower,  28, 4, 6, 1000000, CounterInputDataType.Int64),
                new CounterInputSetting(CounterInputSettingType.Frequency,    64, 1, 2, 1000, CounterInputDataType.Int16)
            });

            return settings;
        }

        // based on AlgoDue UPM209 Modbus register settings
        public static CounterInputSettingsList Algodue_UPM209_Inputs()
        {
            // Holds the same four input types as the other map, but with a Float data type for
            // each entry.
            var settings = new CounterInputSettingsList();

            settings.AddRange(new List<CounterInputSetting>()
            {
                new CounterInputSetting(CounterInputSettingType.Voltage,       4096, 3, 4, 1, CounterInputDataType.Float),
                new CounterInputSetting(CounterInputSettingType.Current,       4110, 4, 4, 1, CounterInputDataType.Float),
                new CounterInputSetting(CounterInputSettingType.ActivePower,   4120, 4, 4, 1000, CounterInputDataType.Float),
                new CounterInputSetting(CounterInputSettingType.Frequency,     4186, 1, 4, 1, CounterInputDataType.Float)
            });
            return settings;
        }

        [RestartRequired]
        public string Ip { get; set; } = "0.0.0.0";

        /// <summary>
        /// 502 is the standard Modbus TCP port.
        /// </summary>
        [RestartRequired]
        public int Port { get; set; } = 502;

        /// <summary>
        /// Empty by default, so a new instance has no inputs until they are filled in, as the V6
        /// converters do.
        /// </summary>
        [RestartRequired]
        public CounterInputSettingsList Inputs { get; set; } = new CounterInputSettingsList();
    }

    public class CounterInputSetting
    {
        /// <summary>
        /// The scale argument is stored as ScalingFactor; Type is the only property here without
        /// RestartRequired.
        /// </summary>
        public CounterInputSetting(CounterInputSettingType type, int startAddress, int numberOfElements, int dataLength, int scale, CounterInputDataType inputDataType)
        {
            Type = type;
            StartAddress = startAddress;
            NumberOfElements = numberOfElements;
            DataLength = dataLength;
            ScalingFactor = scale;
            InputDataType = inputDataType;
        }

        public CounterInputSettingType Type { get; set; }

        [RestartRequired]
        public int StartAddress { get; set; }

        [RestartRequired]
        public int NumberOfElements { get; set; }

        [RestartRequired]
        public int DataLength { get; set; }

        [RestartRequired]
        public int ScalingFactor { get; set; }

        [RestartRequired]
        public CounterInputDataType InputDataType { get; set; }
    }
}
