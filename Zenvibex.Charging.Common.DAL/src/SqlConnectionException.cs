/*
 * Exception thrown by SqlConnectionFactory when opening or initialising the database fails;
 * SqlCommand reports its message.
 */
using System;

namespace Zenvibex.Charging.Common.DAL
{
    internal class SqlConnectionException : ApplicationException
    {
        public SqlConnectionException(string message) : base(message) { }
        
        public SqlConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
