/*
 * Tests the Iskra meter driver over a simulated Modbus RTU line. IskraSlave holds a register map
 * and answers each read request written to it with a CRC-terminated reply frame, which it queues
 * for Read. The test reflects an RTU master built on that slave into the driver's static field,
 * then reads the serial number, counters and voltages. It then takes the slave offline to check
 * that the last values are kept and exactly one fault event is raised.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NModbus;
using NModbus.IO;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;

namespace Drivers.Tests
{
    /// <summary>
    /// An Iskra WM3 slave at address 33 answering RTU frames written to it; Offline makes reads time out.
    /// </summary>
    internal class IskraSlave : IStreamResource
    {
        /// <summary>
        /// Maps register numbers to 16-bit values. Any register not in the dictionary reads as 0,
        /// which is how the exponents stay 0.
        /// </summary>
        public readonly Dictionary<int, ushort> Registers = new();
        public bool Offline;
        /// <summary>
        /// Bytes of pending reply frames, filled by Write and drained by Read.
        /// </summary>
        private readonly Queue<byte> _reply = new();

        public IskraSlave()
        {
            Put(1, "WM3M4C  ISKRA   ");
            Put(9, "12345678");
            // exponents 0, counters total 1000, L1 400, L2 350, L3 250
            foreach (var (reg, value) in new[] { (419, 1000), (421, 400), (423, 350), (425, 250) })
                Registers[reg] = (ushort)value;
            // voltages 230.00 V: exponent byte 0xFE, mantissa 23000
            for (var reg = 107; reg < 113; reg += 2) { Registers[reg] = 0xFE00; Registers[reg + 1] = 23000; }
        }

        private void Put(int reg, string text)
        {
            // Packs two characters per register, the first into the high byte. For example, "12"
            // at register 9 becomes 0x3132.
            for (var i = 0; i < text.Length; i += 2) Registers[reg + i / 2] = (ushort)(text[i] << 8 | text[i + 1]);
        }

        public static ushort Crc(IList<byte> d, int n)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < n; i++)
            {
                crc ^= d[i];
                // This is the Modbus RTU CRC-16: it starts at 0xFFFF and uses the reflected
                // polynomial 0xA001, with eight shift steps per byte.
                for (var b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // A frame for another address or function code, or any frame while Offline, queues no
            // reply, so the master's next Read times out.
            if (Offline || buffer[offset] != 33 || buffer[offset + 1] != 4) return;
            // Start register and count are taken big-endian from bytes 2 to 5. A request for 2
            // registers at 9 gives a byte count of 4 and 4 data bytes.
            int start = buffer[offset + 2] << 8 | buffer[offset + 3], n = buffer[offset + 4] << 8 | buffer[offset + 5];
            var frame = new List<byte> { 33, 4, (byte)(2 * n) };
            for (var r = start; r < start + n; r++)
            {
                Registers.TryGetValue(r, out var v);
                frame.Add((byte)(v >> 8));
                frame.Add((byte)v);
            }
            var crc = Crc(frame, frame.Count);
            // The CRC goes low byte first, as RTU frames carry it.
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            frame.ForEach(_reply.Enqueue);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // An empty reply queue reaches the master as a TimeoutException.
            if (_reply.Count == 0) throw new TimeoutException();
            // Hands out at most count bytes, so the master may read one frame in several pieces.
            var n = Math.Min(count, _reply.Count);
            for (var i = 0; i < n; i++) buffer[offset + i] = _reply.Dequeue();
            return n;
        }

        public void DiscardInBuffer() => _reply.Clear();
        public void Dispose() { }
    }

    public class IskraEnergyMeterTests
    {
        [Fact]
        public void ReadsCountersOverRtuAndKeepsLastValuesWhenTheMeterGoesSilent()
        {
            var slave = new IskraSlave();
            // The meter's bus master is static; hand it one over the loopback slave instead of /dev/ttyO2.
            typeof(IskraEnergyMeter).GetField("_master", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, new ModbusFactory().CreateRtuMaster(slave));
            using var meter = new IskraEnergyMeter(1, isInch: true, testConnection: false);

            Assert.Equal("12345678", meter.GetSerialNumber());
            var (value, quality) = meter.GetMeterValue();
            Assert.Equal(DataQuality.Good, quality);
            // Counters come back as 1000 times the register value: 400 in register 421 gives
            // 400_000 for L1.
            Assert.Equal((400_000UL, 350_000UL, 250_000UL, 1_000_000UL), (value.L1, value.L2, value.L3, value.Total));
            var (voltage, _) = meter.GetVoltage();
            Assert.Equal(230f, voltage.L3, 2);
            // No event is raised while the meter answers.
            Assert.Null(meter.PollEvent());

            slave.Offline = true;
            // With the slave silent, the last counters are kept but marked NoCommunication.
            var (stale, staleQuality) = meter.GetMeterValue();
            Assert.Equal(DataQuality.NoCommunication, staleQuality);
            Assert.Equal(1_000_000UL, stale.Total);
            // Losing the meter raises one fault event, and the following poll finds the queue
            // empty.
            var fault = Assert.IsType<EvseFaultInternalEvent>(meter.PollEvent());
            Assert.Null(meter.PollEvent());
        }
    }
}
