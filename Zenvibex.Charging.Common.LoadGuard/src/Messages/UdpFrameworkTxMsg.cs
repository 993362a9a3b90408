/*
 * Base for outgoing messages. It writes the 11-byte header every datagram shares: an 8-byte
 * millisecond timestamp, a 2-byte packet number, and the type byte at index 10. Derived classes
 * hide the size and fill methods with new and call these first, then continue writing at the
 * offset returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class UdpFrameworkTxMsg : UdpFrameworkMsg
    {
        public UdpFrameworkMsgType MsgType;

        public UdpFrameworkTxMsg(UdpFrameworkMsgType type)
        {
            MsgType = type;
        }
        
        public int GetNeededSizeInBytes()
        {
            // Marshal.SizeOf gives 8 for the long and 2 for the ushort, plus 1 for the type byte.
            return Marshal.SizeOf(PacketTimeStamp.Ticks) + Marshal.SizeOf(PacketNumber) + 1;
        }
        
        /// <summary>
        /// data must already hold at least 11 bytes. The return value is the offset where a derived
        /// class continues writing.
        /// </summary>
        public int FillArray(ref byte[] data)
        {
            int currentOffs = 0;

            var tmp = GetTimestampBytes(PacketTimeStamp);
            Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
            currentOffs += tmp.Length;

            tmp = BitConverter.GetBytes(PacketNumber);
            Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
            currentOffs += tmp.Length;

            data[currentOffs] = (byte)MsgType;
            currentOffs++;

            return currentOffs;
        }
        
        protected static byte[] GetTimestampBytes(DateTime timestamp)
        {
            // DateTime subtraction ignores Kind, so the value is counted from Epoch as if it were
            // UTC.
            return GetDurationBytes(timestamp - LoadGuardMessageConverter.Epoch);
        }

        protected static byte[] GetDurationBytes(TimeSpan duration)
        {
            // Integer division drops sub-millisecond ticks, so 15,000 ticks (1.5 ms) become 1.
            return BitConverter.GetBytes(duration.Ticks / TimeSpan.TicksPerMillisecond);
        }
    }
}
