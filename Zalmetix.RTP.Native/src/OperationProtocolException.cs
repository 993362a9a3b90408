using System;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
	class OperationProtocolException : Exception
	{
		public OperationProtocolException( string message ) : base( message ) { }
		public OperationProtocolException( string message, Exception innerException ) : base( message, innerException ) { }
	}
}
