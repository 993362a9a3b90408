// Stand-in for NModbus.IModbusMaster / IModbusSerialMaster of the NModbus package (not served):
// the two register functions the charge point uses.
using System;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    public interface IModbusSerialMaster : IModbusMaster
    {
    }
}
