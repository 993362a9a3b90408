/*
 * Holds one process-wide IThreadCreator, created lazily on the first request, with calls to swap
 * it for tests or clear it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenvibex.Charging.Common
{
  [ExcludeFromCodeCoverage]
  public static class ThreadCreatorProvider
  {
    private static readonly object _lockThis = new object();
    private static          IThreadCreator  _threadCreator = null;

    public static IThreadCreator GetThreadCreator()
    {
      // Fast path without the lock; the re-check inside the lock stops two first callers from each
      // creating an instance.
      if (_threadCreator != null) return _threadCreator;
      
      lock (_lockThis)
      {
        if(_threadCreator == null)
        {
          _threadCreator = new ThreadCreator();
        }
      }
      return _threadCreator;
    }

    public static void SetForTest(IThreadCreator threadCreator)
    {
      lock (_lockThis)
      {
        _threadCreator = threadCreator;
      }
    }
    /// <summary>
    /// The next GetThreadCreator call then builds a fresh ThreadCreator.
    /// </summary>
    public static void Reset()
    {
      lock (_lockThis)
      {
        _threadCreator = null;
      }
    }
  }
}
