/*
 * Decodes the three measurement datagrams (current only, the full measurement set and the energy
 * buffer) into message objects, and encodes the energy-buffer acknowledgement. Every datagram
 * starts with an 11-byte header: an 8-byte millisecond timestamp, a 2-byte packet number, and the
 * type byte at index 10. UdpFramework reads that header itself, so the parsers here begin the
 * payload at index 11. Integers are read with BitConverter, which uses the machine's byte order,
 * and fixed divisors scale them to decimal values. A parser returns null when the length is too
 * short or the type byte disagrees, and UdpFramework tries its own encoders when ConvertOutgoing
 * returns null.
 */
using System;
using Zenvibex.Charging.Common.LoadGuard.Messages;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public class LoadGuardMessageConverter : IUdpMessageConverter
    {
        /// <summary>
        /// All wire timestamps are signed millisecond counts from this UTC instant, and
        /// UdpFrameworkTxMsg encodes from it too.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Reads 8 bytes at startIndex as signed milliseconds and adds them to Epoch: 1000 gives
        /// Epoch plus one second, and a negative count gives an earlier time. With fewer than 8
        /// bytes from startIndex, BitConverter throws.
        /// </summary>
        public static DateTime GetTimestampFromBytes(byte[] data, int startIndex)
        {
            return Epoch + new TimeSpan(BitConverter.ToInt64(data, startIndex) * TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// Same millisecond decoding without the Epoch offset, giving a span; for example, 1500
        /// becomes 1.5 seconds.
        /// </summary>
        public static TimeSpan GetDurationFromBytes(byte[] data, int startIndex)
        {
            return new TimeSpan(BitConverter.ToInt64(data, startIndex) * TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// Dispatches on the type byte that DoReceiveFrom already read, and an unknown type gives
        /// null, so the datagram is dropped silently. dataLen is the received length, not the size
        /// of the 1024-byte buffer.
        /// </summary>
        public UdpFrameworkMsg? ConvertIncoming(byte msgType, byte[] buffer, int dataLen)
        {
            switch (msgType)
            {
                case (byte)UdpFrameworkMsgType.MeasurementCurrent: return parseMeasurementCurrent(buffer, dataLen);
                case (byte)UdpFrameworkMsgType.MeasurementAll: return parseMeasurementAll(buffer, dataLen);
                case (byte)UdpFrameworkMsgType.MeasurementEnergyBuffer: return parseMeasurementEnergyBuffer(buffer, dataLen);
                default: return null;
            }
        }

        private UdpFrameworkMsg? parseMeasurementCurrent(byte[] data, int count)
        {
            // The header (11 bytes), an 8-byte timestamp and four 4-byte currents need 35 bytes.
            // The length test runs first; a null buffer fails either that test or the null test.
            if (count < 7 + 4 + 8 + 16 || data == null)
                return null;

            // Checks the type byte again, so a buffer of another type is refused even if this
            // parser is called for it.
            if (data[UdpFramework.MsgTypeByte] != (byte)UdpFrameworkMsgType.MeasurementCurrent)
                return null;

            var msg = new MeasurementCurrentMsg();

            // The payload begins right after the 11-byte header.
            var currentDataIndex = 7 + 4;

            msg.MeasurementTimeStamp = GetTimestampFromBytes(data, currentDataIndex);
            currentDataIndex += 8;

            // Currents arrive as signed 32-bit thousandths: raw 16250 becomes 16.25, and raw -500
            // becomes -0.5.
            msg.Current.L1 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;

            msg.Current.L2 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;

            msg.Current.L3 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;

            // This last read ends at index 35, exactly the minimum length checked above.
            msg.Current.N = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);

            return msg;
        }

        private UdpFrameworkMsg? parseMeasurementAll(byte[] data, int count)
        {
            // The reads below advance from index 11 to exactly 441. Adding, removing or resizing a
            // field must change this constant to match.
            if (count < 7 + 434 || data == null)
                return null;

            if (data[UdpFramework.MsgTypeByte] != (byte)UdpFrameworkMsgType.MeasurementAll)
                return null;

            var msg = new MeasurementAllMsg();

            var currentDataIndex = 7 + 4;

            // Uptime is copied raw as an unsigned 8-byte value, and the timestamp follows at index
            // 19.
            msg.LoadGuardUptime = BitConverter.ToUInt64(data, currentDataIndex);
            currentDataIndex += 8;
            msg.MeasurementTimeStamp = GetTimestampFromBytes(data, currentDataIndex);
            currentDataIndex += 8;

            // Voltages are unsigned 16-bit hundredths, so 23012 becomes 230.12, and they can never
            // be negative.
            msg.Voltage.L1 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.Voltage.L2 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.Voltage.L3 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;

            // Currents use the same signed thousandths as the short current message.
            msg.Current.L1 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;
            msg.Current.L2 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;
            msg.Current.L3 = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;
            msg.Current.N = (float)(BitConverter.ToInt32(data, currentDataIndex) / 1000.0);
            currentDataIndex += 4;

            // Active, reactive and apparent powers are copied as signed 32-bit integers without
            // scaling, and assignment converts them to float.
            msg.ActivePower.L1 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ActivePower.L2 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ActivePower.L3 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ActivePower.Total = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;

            msg.ReactivePower.L1 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ReactivePower.L2 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ReactivePower.L3 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ReactivePower.Total = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;

            // Apparent power has five values instead of four: the three phases, then
            // TotalAritmetic and TotalVector.
            msg.ApparentPower.L1 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ApparentPower.L2 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ApparentPower.L3 = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ApparentPower.TotalAritmetic = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;
            msg.ApparentPower.TotalVector = BitConverter.ToInt32(data, currentDataIndex);
            currentDataIndex += 4;

            // Power factors are signed 16-bit thousandths, so -950 becomes -0.95.
            msg.PowerFactor.L1 = (float)(BitConverter.ToInt16(data, currentDataIndex) / 1000.0);
            currentDataIndex += 2;
            msg.PowerFactor.L2 = (float)(BitConverter.ToInt16(data, currentDataIndex) / 1000.0);
            currentDataIndex += 2;
            msg.PowerFactor.L3 = (float)(BitConverter.ToInt16(data, currentDataIndex) / 1000.0);
            currentDataIndex += 2;
            msg.PowerFactor.Total = (float)(BitConverter.ToInt16(data, currentDataIndex) / 1000.0);
            currentDataIndex += 2;

            // Frequency is in signed hundredths, so 5000 becomes 50.00. Temperature keeps the raw
            // signed 16-bit value.
            msg.Frequency = (float)(BitConverter.ToInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.Temperature = BitConverter.ToInt16(data, currentDataIndex);
            currentDataIndex += 2;

            // Each energy is a signed 64-bit count of millionths, stored as a double: 12345678
            // becomes 12.345678. Nine groups follow back to back, 32 bytes for each four-value
            // group and 40 for ApparentEnergy.
            msg.ActiveEnergyFwd.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwd.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwd.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwd.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ActiveEnergyRev.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRev.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRev.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRev.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ReactiveEnergyFwd.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyFwd.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyFwd.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyFwd.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ReactiveEnergyRev.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyRev.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyRev.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ReactiveEnergyRev.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ApparentEnergy.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ApparentEnergy.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ApparentEnergy.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ApparentEnergy.TotalAritmetic = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ApparentEnergy.TotalVector = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ActiveEnergyFwdFund.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdFund.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdFund.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdFund.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ActiveEnergyRevFund.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevFund.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevFund.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevFund.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ActiveEnergyFwdHarm.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdHarm.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdHarm.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyFwdHarm.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            msg.ActiveEnergyRevHarm.L1 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevHarm.L2 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevHarm.L3 = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;
            msg.ActiveEnergyRevHarm.Total = BitConverter.ToInt64(data, currentDataIndex) / 1000000.0;
            currentDataIndex += 8;

            // From index 409, the values are unsigned 16-bit hundredths again: two
            // TotalHarmDistNoise groups, then two phase-angle groups.
            msg.TotalHarmDistNoiseVoltage.L1 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.TotalHarmDistNoiseVoltage.L2 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.TotalHarmDistNoiseVoltage.L3 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;

            msg.TotalHarmDistNoiseCurrent.L1 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.TotalHarmDistNoiseCurrent.L2 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.TotalHarmDistNoiseCurrent.L3 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;

            // Angles are read as unsigned values, so raw 65535 maps to 655.35, not to a negative
            // angle.
            msg.MeanPhaseAngle.L1 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.MeanPhaseAngle.L2 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.MeanPhaseAngle.L3 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;

            msg.VoltagePhaseAngle.L1 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.VoltagePhaseAngle.L2 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;
            msg.VoltagePhaseAngle.L3 = (float)(BitConverter.ToUInt16(data, currentDataIndex) / 100.0);
            currentDataIndex += 2;

            // Status words are kept raw, and SysStatus1 ends at index 441.
            msg.EnStatus0 = BitConverter.ToUInt16(data, currentDataIndex);
            currentDataIndex += 2;
            msg.EnStatus1 = BitConverter.ToUInt16(data, currentDataIndex);
            currentDataIndex += 2;

            msg.SysStatus0 = BitConverter.ToUInt16(data, currentDataIndex);
            currentDataIndex += 2;
            msg.SysStatus1 = BitConverter.ToUInt16(data, currentDataIndex);
            currentDataIndex += 2;

            return msg;
        }

        private UdpFrameworkMsg? parseMeasurementEnergyBuffer(byte[] data, int count)
        {
            // This first test only guarantees the header and the record-count byte; the timestamp
            // relies on the second test below.
            if (count < 7 + 5 || data == null)
                return null;

            if (data[UdpFramework.MsgTypeByte] != (byte)UdpFrameworkMsgType.MeasurementEnergyBuffer)
                return null;

            // The record count is a single byte, so a buffer holds at most 255 records.
            var energyRecordCount = data[11];

            // Header (11), count byte (1) and timestamp (8) fill 20 bytes, followed by 4 bytes per
            // record, so 3 records need 32 bytes. With zero records, this test still demands the
            // 20 bytes that the timestamp read needs.
            if (count < 4 * energyRecordCount + 20)
                return null;

            var msg = new EnergyBufferMsg();

            // The buffer timestamp sits at index 12, right after the count byte.
            msg.Timestamp = GetTimestampFromBytes(data, 7 + 5);

            var energies = new Energy[energyRecordCount];

            var currentDataIndex = 20;

            // Each record is an unsigned 16-bit forward value followed by an unsigned 16-bit
            // reverse value, both unscaled. Zero records leave an empty array.
            for (int i = 0; i < energyRecordCount; i++)
            {
                energies[i].Forward = BitConverter.ToUInt16(data, currentDataIndex);
                currentDataIndex += 2;
                energies[i].Reverse = BitConverter.ToUInt16(data, currentDataIndex);
                currentDataIndex += 2;
            }

            msg.Energy = energies;

            return msg;
        }

        /// <summary>
        /// Takes the concrete type because EnergyBufferAckMsg hides GetNeededSizeInBytes and
        /// FillArray with new instead of overriding them. Called through the base type, it would
        /// allocate and write only the 11-byte header; called here, it yields 20 bytes.
        /// </summary>
        private byte[] ConvertOutgoing(EnergyBufferAckMsg msg)
        {
            var array = new byte[msg.GetNeededSizeInBytes()];
            msg.FillArray(ref array);
            return array;
        }

        /// <summary>
        /// Only energy-buffer acknowledgements are encoded here; every other type returns null,
        /// which makes UdpFramework.ConvertOutgoing try its own encoders.
        /// </summary>
        public byte[]? ConvertOutgoing(UdpFrameworkTxMsg message)
        {
            byte[]? buff = null;

            // The pattern match gives a variable of the derived static type, so the hiding methods
            // are the ones called.
            if (message is EnergyBufferAckMsg efwdMsg)
            {
                buff = ConvertOutgoing(efwdMsg);
                return buff;
            }

            return buff;
        }
    }
}
