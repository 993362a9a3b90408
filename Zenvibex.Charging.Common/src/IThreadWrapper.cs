namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// A started thread that can be waited for.
    /// </summary>
    public interface IThreadWrapper
    {
        string Name { get; }
        bool Join(int timeoutMs);
        void Join();
    }
}
