/*
 * Lazily creates one process-wide Modbus server from the Modbus comm settings, using
 * double-checked locking, and lets tests replace or clear that instance.
 */
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.PowerManagement.Service
{
    public static class ModbusServerProvider
    {
        private static readonly object _lockThis = new object();
        private static IModbusServer _instance;

        public static IModbusServer GetInstance()
        {
            // The settings and RegistersAccess are built before the lock is taken, so two callers
            // that race may both build them, but the second null check lets only the first
            // construct the server.
            if (_instance == null)
            {
                var settings = PowerManagementSettingsProvider.Settings.Comm.Modbus;

                var registersAccess = new ModbusServer.RegistersAccess
                {
                    UseSsl = settings.UseSsl,
                    IRReadRange = settings.IRReadRange,
                    HRReadRange = settings.HRReadRange,
                    HRWriteRange = settings.HRWriteRange,
                };

                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        _instance = new ModbusServer(37934, 1, registersAccess);
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// The replacement is stored under the same lock, so a GetInstance already inside its
        /// locked section cannot overwrite it.
        /// </summary>
        public static void SetForTest(IModbusServer instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        /// <summary>
        /// After Reset, the next GetInstance builds a new server from the current settings; the old
        /// instance is not disposed here.
        /// </summary>
        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
