/*
 * A stopwatch interface that reports elapsed time in milliseconds.
 */
namespace Zenvibex.Charging.ChargePoint.Common.Time
{
    public interface IStopwatch
    {
        void Reset();
        void Start();
        void Stop();

        long ElapsedMilliseconds { get; }
    }
}
