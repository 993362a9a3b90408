using System;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
    class OperationTimeoutException : Exception
    {
        public OperationTimeoutException(string message) : base(message) { }
    }
}
