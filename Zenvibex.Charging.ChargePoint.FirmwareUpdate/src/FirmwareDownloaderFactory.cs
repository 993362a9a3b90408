/*
 * Hands out IFirmwareDownloader instances. A test instance is returned when one has been set;
 * otherwise each call builds a new FirmwareDownloader wired to the updater from
 * FirmwareStatusUpdaterFactory and the shared privilege helper.
 */
namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    // Factory class for obtaining an IFirmwareDownloader instance.
    using Common = ChargePoint.Common;

    public static class FirmwareDownloaderFactory
    {
        public static Common.IFirmwareDownloader Create()
        {
            if (_testInstance != null)
            {
                return _testInstance;
            }

            IFirmwareStatusUpdater statusUpdater = FirmwareStatusUpdaterFactory.Create();
            Zenvibex.Charging.Common.IPrivilegeHelper privilegeHelper = Zenvibex.Charging.Common.PrivilegeHelperProvider.Instance;
            return new FirmwareDownloader(statusUpdater, privilegeHelper);
        }

        public static void SetForTest(Common.IFirmwareDownloader testInstance)
        {
            _testInstance = testInstance;
        }

        // For testing
        public static void Reset()
        {
            _testInstance = null;
        }

        /// <summary>
        /// This static field is shared by every caller and stays set until Reset clears it.
        /// </summary>
        private static Common.IFirmwareDownloader _testInstance;
    }
}
