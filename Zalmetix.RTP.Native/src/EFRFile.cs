using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD // internal SDK currently does not support pushing firmware so hide this class
    public
#endif
    class EFRfile
    {
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct EFR_HEADER
        {
            public byte headerVersion;      // EFR header version, 00H.
            public byte hardwareVersion;    // Hardware version.
            public UInt16 applicationID;    // Application number, 0200H.
            public UInt32 creationDate;     // Date and Time of EFR file being created.
            public UInt32 appSize;          // Includes the size of this EFR header and the EFR application itself
            public UInt32 reserved;         // an unsigned long value.
        }

        public const int EFR_HEADER_SIZE = 16;

        EFR_HEADER efrHeader;
        FileStream file;

        private T ReadStruct<T>(FileStream fs)
        {
            byte[] _bytes = new byte[Marshal.SizeOf(typeof(T))];
            fs.Read(_bytes, 0, Marshal.SizeOf(typeof(T)));
            GCHandle _handle = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
            T _struct = (T)Marshal.PtrToStructure(_handle.AddrOfPinnedObject(), typeof(T));
            _handle.Free();
            return _struct;
        }

#if PUBLICBUILD // internal SDK currently does not support pushing firmware so hide this class
        public
#endif
        EFRfile(FileStream fs)
        {
            try
            {
                file = fs;
                efrHeader = ReadStruct<EFR_HEADER>(file);

            }
            catch (System.Exception)
            {
            }
        }

        public EFR_HEADER getHeader()
        {
            return efrHeader;
        }
    }
}
