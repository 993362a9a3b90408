/*
 * Writes a response to a given stream asynchronously.
 */
using System.IO;
using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public interface IResponseWriter
    {
        Task Write(Stream outputStream);
    }
}
