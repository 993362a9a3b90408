using System;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD // internal SDK need to distinguish between RTp & non-RTP errors 
    public 
#endif
    class OperationTerminalException : Exception
    {
        private byte code;

        public OperationTerminalException(string message, byte code) : base(message)
        {
            this.code = code;
        }

        public byte Code { get { return code; } }
    }
}
