// Stand-in for NModbus.ModbusFactory of the NModbus package (not served): builds an RTU master.
using NModbus.IO;

namespace NModbus
{
    public class ModbusFactory
    {
        public IModbusSerialMaster CreateRtuMaster(IStreamResource streamResource)
        {
            return new ModbusRtuMaster(streamResource);
        }
    }
}
