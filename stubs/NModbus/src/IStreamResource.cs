// Stand-in for NModbus.IO.IStreamResource of the NModbus package (not served): the byte stream a
// master talks over.
using System;

namespace NModbus.IO
{
    public interface IStreamResource : IDisposable
    {
        void DiscardInBuffer();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
