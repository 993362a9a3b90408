/*
 * Energy-buffer acknowledgement: the 11-byte header, the acknowledged buffer timestamp as 8 bytes
 * of milliseconds since Epoch, and a one-byte count of confirmed records, 20 bytes in all. It
 * derives from UdpFrameworkTxMsg, not from the common acknowledgement, so it carries no
 * acknowledged packet number.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class EnergyBufferAckMsg : UdpFrameworkTxMsg
    {
        public DateTime EnergyBufferTimeStamp;

        public byte RecordsToConfirm;

        public EnergyBufferAckMsg(DateTime timestamp, byte recordsToConfirm) : base(UdpFrameworkMsgType.AckEnergyBuffer)
        {
            EnergyBufferTimeStamp = timestamp;
            RecordsToConfirm = recordsToConfirm;
        }

        /// <summary>
        /// Ticks is a long, so the timestamp takes 8 bytes; the byte count adds 1.
        /// </summary>
        public new int GetNeededSizeInBytes()
        {
            return base.GetNeededSizeInBytes() +
                   Marshal.SizeOf(EnergyBufferTimeStamp.Ticks) +
                   Marshal.SizeOf(RecordsToConfirm);
        }

        public new int FillArray(ref byte[] data)
        {
            int currentOffs = base.FillArray(ref data);

            var tmp = GetTimestampBytes(EnergyBufferTimeStamp);
            Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
            currentOffs += tmp.Length;

            data[currentOffs] = RecordsToConfirm;
            currentOffs++;

            return currentOffs;
        }
    }
}
