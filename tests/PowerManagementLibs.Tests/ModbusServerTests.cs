/*
 * Drives the Modbus TCP server over loopback, both with raw frames and with the ModbusClient,
 * covering input and holding register access, write handlers, exception replies and the
 * communication-check timer. StartServer picks a free port and starts a server for unit 1, with
 * input registers readable up to irMax. Request wraps a PDU in an MBAP frame with transaction id 7
 * and checks the echoed header before returning the reply PDU. Floats travel as two big-endian
 * registers, high word first, which BigEndian and Float convert to and from.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Modbus;

namespace PowerManagementLibs.Tests
{
    /// <summary>The Modbus TCP server over loopback, as building energy managers use it.</summary>
    public class ModbusServerTests
    {
        internal static ModbusServer StartServer(out int port, int irMax = 10000)
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped so the
            // server can bind that port next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new ModbusServer(port, 1, new ModbusServer.RegistersAccess
            {
                IRReadRange = new[] { new ModbusRegistersRange(0, irMax) },
                HRReadRange = new[] { new ModbusRegistersRange(0, 10000) },
                HRWriteRange = new[] { new ModbusRegistersRange(0, 10000) },
            });
            server.Start();
            return server;
        }

        /// <summary>Sends one MBAP frame for unit 1 and returns the reply's PDU.</summary>
        private static byte[] Request(NetworkStream stream, params byte[] pdu)
        {
            // The header holds transaction 7, protocol 0, a length equal to the PDU plus the unit
            // byte, and unit 1.
            var frame = new byte[] { 0, 7, 0, 0, 0, (byte)(pdu.Length + 1), 1 }.Concat(pdu).ToArray();
            stream.Write(frame);
            var header = new byte[7];
            stream.ReadExactly(header);
            Assert.Equal(new byte[] { 0, 7, 0, 0, 0 }, header.Take(5));
            // The length byte also counts the unit id, so the reply PDU is one byte shorter than
            // it.
            var reply = new byte[header[5] - 1];
            stream.ReadExactly(reply);
            return reply;
        }

        private static byte[] BigEndian(float value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>
        /// Reverses the 4 bytes at the offset into the order BitConverter reads on a little-endian
        /// host.
        /// </summary>
        private static float Float(byte[] data, int offset) => BitConverter.ToSingle(data.Skip(offset).Take(4).Reverse().ToArray());

        [Fact]
        public void InputRegisters_AreReadWithFunction04_ByTheModbusClient()
        {
            using var server = StartServer(out int port);
            server.SetInput(InputRegister.IR_ClusterFrequency, 50.0f);
            server.SetInput(InputRegister.IR_ClusterCurrent, new Phase3(1, 2, 3));

            var client = new ModbusClient(1) { Timeout = 2000 };
            client.SyncConnectWithTimeout("127.0.0.1", (ushort)port);
            byte[] data = null;
            // Reads 14 registers starting at the frequency register, which gives 28 bytes.
            client.ReadInputRegister(1, 1, (ushort)InputRegister.IR_ClusterFrequency, 14, ref data);
            client.Disconnect();

            Assert.Equal(28, data.Length);
            Assert.Equal(50f, Float(data, 0));
            // The byte offset (2014 - 2002) * 2 = 24 lands on the last of the three current
            // floats, the 3 set above.
            Assert.Equal(3f, Float(data, (2014 - 2002) * 2));
        }

        [Fact]
        public void HoldingRegisters_WrittenWith16And06_RunTheHandler_AndReadBackWith03()
        {
            using var server = StartServer(out int port);
            float limit = 0;
            server.SetHandler(HoldingRegister.HR_ClusterLimitL1, s =>
            {
                s.GetHolding(HoldingRegister.HR_ClusterLimitL1, out limit);
                return Option.None;
            });
            using var tcp = new TcpClient("127.0.0.1", port);
            var stream = tcp.GetStream();

            var value = BigEndian(16.5f);
            // Function 16 writes 2 registers at 0x07D0 = 2000 with 4 data bytes, and the reply
            // echoes the function, the address and the count.
            Assert.Equal(new byte[] { 16, 0x07, 0xD0, 0, 2 }, Request(stream, new byte[] { 16, 0x07, 0xD0, 0, 2, 4 }.Concat(value).ToArray()));
            Assert.Equal(16.5f, limit);
            // 06 replaces the high word only: 0x4184_0000 (16.5) becomes 0x4180_0000 (16).
            Assert.Equal(new byte[] { 6, 0x07, 0xD0, 0x41, 0x80 }, Request(stream, 6, 0x07, 0xD0, 0x41, 0x80));
            Assert.Equal(16f, limit);
            // The function 03 reply is the function code and a byte count of 4, followed by the
            // two registers.
            Assert.Equal(new byte[] { 3, 4 }.Concat(BigEndian(16f)), Request(stream, 3, 0x07, 0xD0, 0, 2));
        }

        [Fact]
        public void Refusals_AreAnsweredWithExceptionCodes()
        {
            using var server = StartServer(out int port, irMax: 100);
            // This handler refuses every write to the L2 limit.
            server.SetHandler(HoldingRegister.HR_ClusterLimitL2, s => ExceptionCode.IllegalDataValue);
            using var tcp = new TcpClient("127.0.0.1", port);
            var stream = tcp.GetStream();

            // Input register 2000 lies past irMax 100, so the reply is 0x80 | 4 = 0x84 with code
            // 2, an illegal data address.
            Assert.Equal(new byte[] { 0x84, 2 }, Request(stream, 4, 0x07, 0xD0, 0, 1));
            // The write to 0x07D2 reaches the refusing handler, and its IllegalDataValue goes out
            // as code 3 under 0x80 | 16 = 0x90.
            Assert.Equal(new byte[] { 0x90, 3 }, Request(stream, new byte[] { 16, 0x07, 0xD2, 0, 2, 4 }.Concat(BigEndian(1f)).ToArray()));
            // Function 05 is answered with code 1, an illegal function.
            Assert.Equal(new byte[] { 0x85, 1 }, Request(stream, 5, 0, 0, 0xFF, 0));
        }

        [Fact]
        public void CommCheck_ReportsWhetherAReadCameInThePeriod()
        {
            using var server = StartServer(out int port);
            var checks = new System.Collections.Concurrent.BlockingCollection<bool>();
            // Every 200 ms the callback records whether a read request has arrived.
            server.StartModbusCommCheckTimer(() => checks.Add(server.ReadRequestReceived), 200);

            Assert.True(checks.TryTake(out bool first, 3000));
            // No read has been made yet, so the first check is false.
            Assert.False(first);
            using var tcp = new TcpClient("127.0.0.1", port);
            Request(tcp.GetStream(), 4, 0, 0, 0, 1);
            bool afterRead = false;
            // Takes checks until one reports true, or until 3 s pass without a new one.
            while (!afterRead && checks.TryTake(out afterRead, 3000)) { }
            Assert.True(afterRead);
        }
    }
}
