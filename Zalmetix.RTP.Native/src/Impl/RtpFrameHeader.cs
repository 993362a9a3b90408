namespace Zalmetix.RTP.Native.Impl
{
    using System;
    using System.IO;
    using Msg;

#if PUBLICBUILD
    public 
#endif
    class RtpFrameHeader
    {
        /// <summary>
        /// The data length of the Frame with no data.
        /// </summary>
        public const int RTP_HEADER_LENGTH = 12;
        
        /// <summary>
        /// The Message Flag Bit (indicates this packet is a message)
        /// </summary>
        public const byte RTP_HEADER_MSG_FLAG = 0x80;

        /// <summary>
        /// The Event Flag Bit (indicates this packet is an event)
        /// </summary>
        public const byte RTP_HEADER_EVT_FLAG = 0x40;

        private readonly ushort aid;
        private readonly byte commandId;
        private readonly byte flags;
        private readonly ushort frameLength;
        private readonly uint crc32;
        private readonly byte sequenceNum;
        private readonly MsgDefinition msgFormat;
        private readonly IMsgFormatLoader msgFormatLoader;

        public RtpFrameHeader(IMsgFormatLoader msgFormatLoader, byte[] frameBytes)
        {
            this.msgFormatLoader = msgFormatLoader;

            if (frameBytes.Length < RtpFrameHeader.RTP_HEADER_LENGTH)
            {
                throw new ArgumentOutOfRangeException("Not enough bytes in array for header.");
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(frameBytes));
            this.aid = reader.ReadUInt16();
            this.commandId = reader.ReadByte();
            this.sequenceNum = reader.ReadByte();
            this.flags = reader.ReadByte();
            reader.ReadByte();
            this.frameLength = reader.ReadUInt16();
            this.crc32 = reader.ReadUInt32();
            this.msgFormat = msgFormatLoader.GetMsgDefinitionForMsgId(aid, commandId, this.FrameType);
        }

        public RtpFrameHeader(IMsgFormatLoader msgFormatLoader, MsgDefinition msgFormat, byte sequenceNum)
        {
            this.msgFormatLoader = msgFormatLoader;
            this.msgFormat = msgFormat;
            this.aid = msgFormat.AID;
            this.commandId = msgFormat.CommandID;
            this.sequenceNum = sequenceNum;
            this.flags = (byte)(this.getFlagsTypeForFrameType(msgFormat.Type) | msgFormat.KeyID);
            this.frameLength = 0;
            this.crc32 = 0;
        }

        public ushort AID
        {
            get
            {
                return this.aid;
            }
        }

        public byte CommandID
        {
            get
            {
                return this.commandId;
            }
        }

        public byte SequenceNum
        {
            get
            {
                return this.sequenceNum;
            }
        }

        public byte Flags
        {
            get
            {
                return this.flags;
            }
        }

        public byte KeyID
        {
            get
            {
                return (byte)(this.flags & 0x0F);
            }
        }

        public ushort Length
        {
            get
            {
                return this.frameLength;
            }
        }

        public uint CRC32
        {
            get
            {
                return this.crc32;
            }
        }

        public MsgType FrameType
        {
            get
            {
                return getFrameTypeForFlags(flags);
            }
        }

        public MsgDefinition Definition
        {
            get
            {
                return this.msgFormat;
            }
        }

        public Boolean Valid 
        {
            get
            {
                return (msgFormat != null);
            }
        }

        private MsgType getFrameTypeForFlags(int flags)
        {
            MsgType frameType = MsgType.COMMAND;
            if ((flags & RTP_HEADER_MSG_FLAG) != 0)
                frameType = MsgType.MESSAGE;
            if ((flags & RTP_HEADER_EVT_FLAG) != 0)
                frameType = MsgType.EVENT;
            return frameType;
        }

        private byte getFlagsTypeForFrameType(MsgType frameType)
        {
            switch (frameType)
            {
                case MsgType.COMMAND:
                    return 0;

                case MsgType.MESSAGE:
                    return RTP_HEADER_MSG_FLAG;

                case MsgType.EVENT:
                    return RTP_HEADER_MSG_FLAG | RTP_HEADER_EVT_FLAG;

                default:
                    throw new ArgumentException("Unknown frame type " + frameType);
            }
        }
    }
}
