/*
 * Lazily creates the one Modbus server from the smart-home Modbus settings. Double-checked locking
 * means concurrent first calls build at most one server. SetForTest installs a replacement and
 * Reset clears it; the next GetInstance then reads the settings again and builds a new server.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Modbus;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class ModbusServerProvider
    {
        private static readonly object _lockThis = new object();
        private static IModbusServer _instance ;

        public static IModbusServer GetInstance()
        {
            if (_instance == null) {
                // Several threads may read the settings at once here, but only a thread that still
                // finds _instance null inside the lock uses them.
                var settings = ChargePointSettingsProvider.Settings.SmartHome.ModbusOp;
                var registerAccess = new ModbusServer.RegistersAccess {
                    UseSsl = settings.UseSsl,
                    IRReadRange = settings.IRReadRange,
                    HRReadRange = settings.HRReadRange,
                    HRWriteRange = settings.HRWriteRange
                };

                lock (_lockThis) {
                    if (_instance == null) {
                        _instance = new ModbusServer(37933, 1, registerAccess);
                    }
                }
            }

            return _instance;
        }

        public static void SetForTest(IModbusServer instance)
        {
            lock (_lockThis) { 
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
