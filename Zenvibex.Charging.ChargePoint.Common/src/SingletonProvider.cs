/*
 * Lazily holds one instance per interface type, because each closed SingletonProvider<TInterface>
 * has its own static fields. The first GetInstance call decides the concrete class. Later calls
 * return that same object whatever TDefaultClass they name, until SetTestInstance replaces it or
 * Reset clears it.
 */
namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class SingletonProvider<TInterface>
        where TInterface : class
    {
        private static readonly object _lockThis = new object();
        private static TInterface _instance;

        public static TInterface GetInstance<TDefaultClass>()
            where TDefaultClass : TInterface, new()
        {
            if (_instance == null) {
                lock (_lockThis) {
                    if (_instance == null) {
                        _instance = new TDefaultClass();
                    }
                }
            }
            return _instance;
        }

        public static void SetTestInstance(TInterface instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = default;
            }
        }
    }
}
