/*
 * Runs a UDP listener on a fixed port, turns received datagrams into messages raised through
 * MessageReceived, and encodes and sends outgoing messages. Start binds the socket and arms one
 * asynchronous receive. Each completion decodes the 11-byte header, parses boot and system-about
 * payloads itself, hands other types to the injected converter, and then arms the next receive, so
 * at most one receive is pending. Outgoing messages get a locked, incrementing packet number and
 * the current UTC time, and are encoded by the converter first, then by the local overloads. The
 * last recognized sender becomes the destination of RequestSystemAbout.
 */
using Zenvibex.Charging.Common.LoadGuard.Messages;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public class UdpFramework : IUdpFramework
    {
        /// <summary>
        /// Index of the type byte, after the 8-byte timestamp and the 2-byte packet number; the
        /// converter uses it too.
        /// </summary>
        public const byte MsgTypeByte = 10;
        private readonly int _port;
        private readonly IUdpMessageConverter _messageConverter;
        /// <summary>
        /// Guards the counter so that concurrent SendMessage calls never draw the same number
        /// before a wrap.
        /// </summary>
        private readonly object _lockOutgoingMessageCounter = new object();
        private ushort _outgoingMessageCounter = 0;
        /// <summary>
        /// Written on the receive callback and read by RequestSystemAbout; null until a recognized
        /// datagram arrives.
        /// </summary>
        private EndPoint? _peer;
        private Socket? _socket;
        public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        private void OnMessageReceived(UdpFrameworkMsg message)
        {
            MessageReceived?.Invoke(this, new MessageReceivedEventArgs { Message = message });
        }

        public UdpFramework(int port, IUdpMessageConverter messageConverter)
        {
            _port = port;
            _messageConverter = messageConverter;
        }

        /// <summary>
        /// Must follow Start. Closing ends the loop, because the pending completion either returns
        /// on ObjectDisposedException or re-arms onto a closed socket, and ReceiveNextMessage
        /// swallows that failure.
        /// </summary>
        public void Stop()
        {
            _socket!.Close();
        }

        public void Start()
        {
            // IPv4 only; binding to IPAddress.Any accepts datagrams at _port on every local
            // interface.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            _socket.Bind(new IPEndPoint(IPAddress.Any, _port));
            // Arms the first receive; each completion arms the next.
            ReceiveNextMessage(_socket);
        }

        private void ReceiveNextMessage(Socket socket)
        {
            // A fresh state object and buffer for each receive, so a completed receive's bytes are
            // never reused.
            var theMsg = new UdpMsg();
            theMsg.socket = socket;
            theMsg.endpoint = new IPEndPoint(IPAddress.Any, 0);

            // A failure to begin, such as after Stop, is swallowed and schedules no callback, so
            // the loop ends here.
            try
            {
                _socket!.BeginReceiveFrom(theMsg.buffer, 0, theMsg.buffer.Length, SocketFlags.None, ref theMsg.endpoint, new AsyncCallback(DoReceiveFrom), theMsg);
            }
            catch
            {
            }
        }

        private void DoReceiveFrom(IAsyncResult ar)
        {
            var theMsg = (UdpMsg)ar.AsyncState!;
            var theSocket = theMsg.socket;
            var theBuffer = theMsg.buffer;
            var theLen = 0;

            try
            {
                theLen = _socket!.EndReceiveFrom(ar, ref theMsg.endpoint);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch
            {
                // Any other receive error skips this datagram and keeps listening.
                ReceiveNextMessage(theSocket);
                return;
            }

            // Datagrams shorter than the 11-byte header are dropped, but the loop still re-arms
            // below.
            if (theLen >= 7 + 4)
            {
                var msgPeer = theMsg.endpoint as IPEndPoint;

                // Type at index 10, millisecond timestamp at 0, packet number at 8.
                var msgType = theBuffer[MsgTypeByte];
                var packetTime = LoadGuardMessageConverter.GetTimestampFromBytes(theBuffer, 0);
                var packetNumber = BitConverter.ToUInt16(theBuffer, 8);

                UdpFrameworkMsg? msg = null;

                switch (msgType)
                {
                    case (byte)UdpFrameworkMsgType.Boot:
                        msg = parseBootMsg(theBuffer, theLen, msgPeer!.Address);
                        break;
                    case (byte)UdpFrameworkMsgType.SystemAbout:
                        msg = parseSystemAboutMsg(theBuffer, theLen, msgPeer!.Address);
                        break;
                    default:
                        // Measurement types and unknown types go to the converter, which returns
                        // null for types it does not handle.
                        msg = _messageConverter.ConvertIncoming(msgType, theBuffer, theLen);
                        break;
                }

                // Null means an unknown type, a datagram that is too short, or a type mismatch;
                // such datagrams are dropped without notice.
                if (msg != null)
                {
                    msg.Peer = theMsg.endpoint as IPEndPoint;
                    // Any recognized message from any sender overwrites the target of
                    // RequestSystemAbout.
                    _peer = theMsg.endpoint;
                    msg.PacketTimeStamp = packetTime;
                    msg.PacketNumber = packetNumber;
                    // Handlers run synchronously on this callback, so the next receive is armed
                    // only after they return.
                    OnMessageReceived(msg);
                }
            }

            ReceiveNextMessage(theSocket);
        }

        private ClientInfo? parseClientInfo(byte[] data, int msgLen)
        {
            // The shared details span bytes 11 to 46, so 47 bytes are needed.
            if (msgLen < 7 + 40 || data == null)
                return null;

            // Shared by boot and system-about parsing; any other type is refused.
            if (data[MsgTypeByte] != (byte)UdpFrameworkMsgType.Boot && data[MsgTypeByte] != (byte)UdpFrameworkMsgType.SystemAbout)
                return null;

            var info = new ClientInfo();
            // Offsets: uptime 11, serial 19, 2-byte versions at 27, 29 and 31, MAC 33 to 38,
            // calibration 39.
            info.Uptime = BitConverter.ToInt64(data, 7 + 4);
            info.SerialNumber = BitConverter.ToUInt64(data, 7 + 12);
            info.HwVersion = BitConverter.ToUInt16(data, 7 + 20);
            info.BlVersion = BitConverter.ToUInt16(data, 7 + 22);
            info.SwVersion = BitConverter.ToUInt16(data, 7 + 24);

            Array.Copy(data, 7 + 26, info.Mac, 0, 6);
            info.CalibrationTimeStamp = BitConverter.ToUInt64(data, 7 + 32);

            return info;
        }

        private BootMsg? parseBootMsg(byte[] data, int msgLen, IPAddress ipAddress)
        {
            // Boot adds the serial at bytes 47 to 54, so it needs 55 bytes.
            if (msgLen < 7 + 48 || data == null)
                return null;

            var info = parseClientInfo(data, msgLen);

            if (info == null)
                return null;

            info.IpAddress = ipAddress;

            return new BootMsg
            {
                ClientInfo = info,
                ChargePointSerialNumber = BitConverter.ToUInt64(data, 7 + 40)
            };
        }

        private SystemAboutMsg? parseSystemAboutMsg(byte[] data, int msgLen, IPAddress ipAddress)
        {
            // System-about carries only the shared details, so 47 bytes suffice.
            if (msgLen < 7 + 40 || data == null)
                return null;

            var info = parseClientInfo(data, msgLen);

            if (info == null)
                return null;

            info.IpAddress = ipAddress;

            return new SystemAboutMsg
            {
                ClientInfo = info
            };
        }

        /// <summary>
        /// Each overload takes a concrete type because the message classes hide
        /// GetNeededSizeInBytes and FillArray with new, so the static type decides which layout is
        /// written. This one yields the 11-byte header.
        /// </summary>
        private byte[] ConvertOutgoing(SystemAboutRequestMsg msg)
        {
            var array = new byte[msg.GetNeededSizeInBytes()];
            msg.FillArray(ref array);
            return array;
        }

        private byte[] ConvertOutgoing(BootAckMsg msg)
        {
            var array = new byte[msg.GetNeededSizeInBytes()];
            msg.FillArray(ref array);
            return array;
        }

        private byte[] ConvertOutgoing(UdpFrameworkAckMsg msg)
        {
            var array = new byte[msg.GetNeededSizeInBytes()];
            msg.FillArray(ref array);
            return array;
        }

        public byte[]? ConvertOutgoing(UdpFrameworkTxMsg message)
        {
            // The injected converter goes first, so it can take over any type.
            byte[]? buff = _messageConverter.ConvertOutgoing(message);

            if (buff != null)
                return buff;

            if (message is SystemAboutRequestMsg caMsg)
            {
                buff = ConvertOutgoing(caMsg);
                return buff;
            }

            // BootAckMsg must be tested before UdpFrameworkAckMsg, because it is one. The base
            // branch would write 21 bytes without the serial.
            if (message is BootAckMsg bapMsg)
            {
                buff = ConvertOutgoing(bapMsg);
                return buff;
            }

            if (message is UdpFrameworkAckMsg apMsg)
            {
                buff = ConvertOutgoing(apMsg);
                return buff;
            }

            // Null for any other type, and SendMessage then throws.
            return buff;
        }

        public void SendMessage(UdpFrameworkTxMsg message)
        {
            ushort packetNumber;

            // The post-increment hands out 0 first and, in an unchecked context, wraps from 65535
            // back to 0. The number is used up even if encoding fails below.
            lock (_lockOutgoingMessageCounter)
            {
                packetNumber = _outgoingMessageCounter++;
            }

            message.PacketNumber = packetNumber;
            message.PacketTimeStamp = DateTime.UtcNow;
            var buff = ConvertOutgoing(message);

            if (buff == null)
            {
                throw new ApplicationException("Could not convert to Ack message: " + JsonHelper.Serialize(message));
            }

            // An empty encoding from the converter sends nothing.
            if (buff.Length > 0)
            {
                try
                {
                    // Fire-and-forget: there is no completion callback, and an immediate error,
                    // such as a null Peer, is swallowed, so the caller gets no sign of failure.
                    _socket!.BeginSendTo(buff, 0, buff.Length, SocketFlags.None, message.Peer, null, null);
                }
                catch
                {
                }
            }
        }

        public void RequestSystemAbout()
        {
            var msg = new SystemAboutRequestMsg();
            // Before any recognized datagram arrives, _peer is null, so nothing goes out.
            msg.Peer = _peer as IPEndPoint;

            SendMessage(msg);
        }
    }
}
