// Stand-in for the RTU master of the NModbus package (not served): Modbus RTU framing with CRC-16
// over an IStreamResource, function 4 (read input registers) and 6 (write single register).
using System;
using System.IO;
using NModbus.IO;

namespace NModbus
{
    internal class ModbusRtuMaster : IModbusSerialMaster
    {
        private readonly IStreamResource _stream;

        public ModbusRtuMaster(IStreamResource stream)
        {
            _stream = stream;
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var pdu = Transact(slaveAddress, 4, startAddress, numberOfPoints);
            // pdu: byte count, then big-endian registers
            var registers = new ushort[pdu[0] / 2];
            for (var i = 0; i < registers.Length; i++)
                registers[i] = (ushort)((pdu[1 + 2 * i] << 8) | pdu[2 + 2 * i]);
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            var pdu = Transact(slaveAddress, 6, registerAddress, value);
            if (((pdu[0] << 8) | pdu[1]) != registerAddress || ((pdu[2] << 8) | pdu[3]) != value)
                throw new IOException("Write single register response does not echo the request");
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// Sends one request frame and returns the response bytes after the function code,
        /// without the CRC.
        /// </summary>
        private byte[] Transact(byte slave, byte function, ushort first, ushort second)
        {
            var request = new byte[8];
            request[0] = slave;
            request[1] = function;
            request[2] = (byte)(first >> 8);
            request[3] = (byte)first;
            request[4] = (byte)(second >> 8);
            request[5] = (byte)second;
            var crc = Crc16(request, 6);
            request[6] = (byte)crc;
            request[7] = (byte)(crc >> 8);

            _stream.DiscardInBuffer();
            _stream.Write(request, 0, request.Length);

            var header = ReadExactly(2);
            if (header[0] != slave)
                throw new IOException($"Response from slave {header[0]}, expected {slave}");

            byte[] body;
            if (header[1] == (function | 0x80))
                body = ReadExactly(1);
            else if (header[1] != function)
                throw new IOException($"Response function {header[1]}, expected {function}");
            else if (function == 4)
            {
                var count = ReadExactly(1);
                var data = ReadExactly(count[0]);
                body = new byte[1 + data.Length];
                body[0] = count[0];
                Buffer.BlockCopy(data, 0, body, 1, data.Length);
            }
            else
                body = ReadExactly(4);

            var crcBytes = ReadExactly(2);
            var frame = new byte[2 + body.Length];
            Buffer.BlockCopy(header, 0, frame, 0, 2);
            Buffer.BlockCopy(body, 0, frame, 2, body.Length);
            var expected = Crc16(frame, frame.Length);
            if (crcBytes[0] != (byte)expected || crcBytes[1] != (byte)(expected >> 8))
                throw new IOException("Checksum failed on response frame");

            // A Modbus exception reply surfaces here as an IOException, after its CRC has been
            // checked. NModbus itself throws a SlaveException that carries the exception code.
            if (header[1] == (function | 0x80))
                throw new IOException($"Slave {slave} returned Modbus exception code {body[0]}");

            return body;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("Stream ended before the response frame was complete");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001; low byte is sent first.
        /// </summary>
        internal static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
