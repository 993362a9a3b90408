using System;
using System.IO;
using System.Net.Sockets;

namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Modbus TCP master used to poll a meter: connects, reads input registers (function 04) and
    /// returns their raw big-endian bytes.
    /// </summary>
    public class ModbusClient
    {
        private readonly byte _unitId;
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Connect, send and receive timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 1000;

        public bool Connected => _client?.Connected ?? false;

        public ModbusClient(byte unitId)
        {
            _unitId = unitId;
        }

        public void SyncConnectWithTimeout(string ip, ushort port)
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(ip, port).Wait(Timeout))
                    throw new TimeoutException($"Connecting to {ip}:{port} timed out");
            }
            catch
            {
                client.Dispose();
                throw;
            }

            client.ReceiveTimeout = Timeout;
            client.SendTimeout = Timeout;
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>
        /// Reads count input registers from start at the given unit (0 means the client's own);
        /// values receives 2 bytes per register. An exception reply throws.
        /// </summary>
        public void ReadInputRegister(ushort transactionId, byte unit, ushort start, ushort count, ref byte[] values)
        {
            var request = new byte[]
            {
                (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6, unit == 0 ? _unitId : unit,
                4, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count
            };
            _stream.Write(request, 0, request.Length);

            var header = ReadExactly(9);
            if ((header[7] & 0x80) != 0)
                throw new IOException($"Modbus exception {header[8]} reading input registers {start}+{count}");

            values = ReadExactly(header[8]);
        }

        private byte[] ReadExactly(int length)
        {
            var buffer = new byte[length];
            _stream.ReadExactly(buffer, 0, length);
            return buffer;
        }

        public void Disconnect()
        {
            _stream?.Dispose();
            _client?.Dispose();
            _stream = null;
            _client = null;
        }
    }
}
