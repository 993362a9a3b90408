/*
 * Tests firmware install and its status across a simulated restart, using a recording privilege
 * helper in place of the real installer. In the first test, a one-request HTTP listener serves a
 * 4096-byte image. The download runs fitupdate once on the saved image and then deletes the image.
 * It leaves the overall status at InstallVerificationInProgress, and a fresh status updater then
 * reports Installed. In the second test, a saved Installing status makes uploads return Busy
 * without touching the helper. An IntegrityError from the helper gives InvalidImage, a stored
 * InstallVerificationFailed status, and InstallationFailed after the restart.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.FirmwareUpdate;
using Zenvibex.Charging.Common;

namespace Drivers.Tests
{
    [Collection("cwd")]
    public class FirmwareTests
    {
        /// <summary>
        /// The downloaded image is stored here; the test expects it to be gone after installation.
        /// </summary>
        private const string Image = "/tmp/zenvibex/update.itb";

        [Fact]
        public void DownloadsOverHttpInstallsAndReportsInstalledAfterRestart()
        {
            using var cwd = new TempCwd();
            TestSettings.Create();
            Directory.CreateDirectory("/tmp/zenvibex");
            // The callback reads the image when the helper runs, and the expected call record ends
            // with 4096, the size the server sends.
            var helper = new RecordingPrivilegeHelper { OnFitUpdate = path => File.ReadAllBytes(path).Length.ToString() };
            // The downloader made by FirmwareDownloaderFactory below is expected to use this
            // recording helper.
            PrivilegeHelperProvider.SetForTest(helper);
            // Port 0 picks a free port; releasing it lets HttpListener bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // Answers exactly one request with 4096 zero bytes and an explicit Content-Length,
            // then closes the response.
            var serve = Task.Run(() =>
            {
                var context = http.GetContext();
                context.Response.ContentLength64 = 4096;
                context.Response.OutputStream.Write(new byte[4096]);
                context.Response.Close();
            });

            // The call returns only after download and install have run, so the assertions that
            // follow can check files and status at once.
            var result = FirmwareDownloaderFactory.Create().DownloadFirmware($"http://127.0.0.1:{port}/fw.itb");

            Assert.Equal(DownloadFirmwareResult.Success, result);
            Assert.Equal(new[] { "fitupdate " + Image + " 4096" }, helper.Calls);
            Assert.False(File.Exists(Image));
            // Verification is still pending until a new updater checks the board after the
            // restart.
            Assert.Equal(SwInstallationStatusEnum.InstallVerificationInProgress, OverallInstallStatusProvider.OverallStatus.Status);

            // After the restart a new updater reads the saved state.
            var updater = FirmwareStatusUpdaterFactory.Create();
            // The Board stub supplies fixed identity values; after this check, the saved state
            // must read as Installed and no install may be in progress.
            updater.CheckForUpgrade(new Board());
            Assert.Equal(FirmwareStatus.Installed, updater.GetCurrentStatus());
            Assert.False(OverallInstallStatusProvider.OverallStatus.InstallationInProgress);
        }

        [Fact]
        public void RefusesWhileAnInstallIsRunningAndReportsAFailedInstall()
        {
            using var cwd = new TempCwd();
            TestSettings.Create();
            Directory.CreateDirectory("/tmp/zenvibex");
            // The helper reports an integrity error for every install, so any upload that reaches
            // it fails.
            var helper = new RecordingPrivilegeHelper { Result = FitUpdateResult.IntegrityError };
            // Built directly with the helper, so it does not rely on PrivilegeHelperProvider.
            var downloader = new FirmwareDownloader(FirmwareStatusUpdaterFactory.Create(), helper);

            // A saved Installing status counts as an install in progress, so the upload is refused
            // with Busy before the helper is called.
            OverallInstallStatusProvider.Save(new OverallInstallStatus { Status = SwInstallationStatusEnum.Installing });
            Assert.Equal(DownloadFirmwareResult.Busy, downloader.UploadFirmware(new MemoryStream(new byte[10])));
            Assert.Empty(helper.Calls);

            // A failed earlier install does not block uploads; the helper's IntegrityError becomes
            // InvalidImage and the status becomes InstallVerificationFailed.
            OverallInstallStatusProvider.Save(new OverallInstallStatus { Status = SwInstallationStatusEnum.InstallationFailed });
            Assert.Equal(DownloadFirmwareResult.InvalidImage, downloader.UploadFirmware(new MemoryStream(new byte[10])));
            Assert.Equal(SwInstallationStatusEnum.InstallVerificationFailed, OverallInstallStatusProvider.OverallStatus.Status);
            Assert.False(OverallInstallStatusProvider.OverallStatus.InstallationInProgress);

            // After the restart the failed install is not reported as installed.
            var updater = FirmwareStatusUpdaterFactory.Create();
            updater.CheckForUpgrade(new Board());
            Assert.Equal(FirmwareStatus.InstallationFailed, updater.GetCurrentStatus());
        }

        /// <summary>
        /// A stub board with fixed answers and setters that do nothing, enough for CheckForUpgrade.
        /// </summary>
        private class Board : Zenvibex.Charging.ChargePoint.Drivers.IBoardInfo
        {
            public string GetDriverVersion() => "1";
            public string GetSerialNumber() => "1";
            public void SetSerialNumber(string serialNumber) { }
            public string GetModelName() => "G-Test";
            public void SetModelName(string modelName) { }
            public string GetProductType() => "INCH";
            public string GetHardwareVersion() => "1";
        }
    }
}
