using System;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
    class FingerPTBIR
    {
        public Int32 Length
        {
            get;
            set;
        }
        public byte Version
        {
            get;
            set;
        }
        public byte Type
        {
            get;
            set;
        }
        public short FormatOwner
        {
            get;
            set;
        }
        public short FormatID
        {
            get;
            set;
        }
        public sbyte Quality
        {
            get;
            set;
        }
        public byte Purpose
        {
            get;
            set;
        }
        public Int32 FactorMask
        {
            get;
            set;
        }
        public byte[] data
        {
            get;
            set;
        }

        public FingerPTBIR(Int32 length,
                    byte version,
                    byte type,
                    short owner,
                    short formatID,
                    sbyte quality,
                    byte purpose,
                    Int32 factorMask,
                    byte[] data )
        {
            this.Length = length;
            this.Version = version;
            this.Type = type;
            this.FormatOwner = owner;
            this.FormatID = formatID;
            this.Quality = quality;
            this.Purpose = purpose;
            this.FactorMask = factorMask;
            this.data = data;
        }
    }
}
