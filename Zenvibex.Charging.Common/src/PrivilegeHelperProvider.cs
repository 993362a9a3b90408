namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Gives the privilege helper in use: the inch-priv one unless a test or fake one was set.
    /// </summary>
    public static class PrivilegeHelperProvider
    {
        private static IPrivilegeHelper _instance;
        private static readonly object _lock = new object();

        public static IPrivilegeHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ??= new InchPrivHelper();
                }
            }
        }

        public static void SetForTest(IPrivilegeHelper helper)
        {
            lock (_lock)
            {
                _instance = helper;
            }
        }
    }
}
