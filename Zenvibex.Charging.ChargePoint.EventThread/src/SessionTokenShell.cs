using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// Helper class for preventing race conditions
    /// When an object is retrieved from the shell, the shell gives up ownership 
    /// </summary>
    public class SessionTokenShell
    {
        private SessionToken? _token;

        /// <summary>
        /// Put object into the shell
        /// </summary>
        /// <param name="token">Thing to be put</param>
        public void Put(SessionToken token)
        {
            // Put overwrites any token that has not yet been taken, and that token is lost.
            Interlocked.Exchange(ref _token, token);
        }

        /// <summary>
        /// Takes the token from the shell
        /// </summary>
        /// <returns>returns the current contents of the shell, 
        /// is null if shell is empty</returns>
        public SessionToken? Take()
        {
            // Reading and clearing happen atomically, so when two threads race only one of them
            // gets the token.
            return Interlocked.Exchange(ref _token, null);
        }
    }
}
