/*
 * Gets a firmware image from a caller-supplied stream or from an ftp, ftps, http or https URL,
 * writes it to one fixed temporary path, passes that path to the privilege helper's FIT update,
 * and deletes the file afterwards. Each step reports through the injected status updater, and that
 * status also gates new attempts: both entry points refuse while an earlier update is downloading,
 * installing or awaiting verification. Download picks the transport by URI scheme. The FTP and
 * HTTP helpers record Downloaded on success, and DownloadFailed for the failures they catch before
 * rethrowing, so the public methods see a failed transfer as an exception. DelayedRestart
 * separately waits for charging sessions to end and then asks the charge point to stop for the
 * firmware restart.
 */
using System;
using System.IO;
using System.Net;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    public class FirmwareDownloader : IFirmwareDownloader
    {
        /// <summary>
        /// This is the only route by which this class reads or changes the shared installation
        /// status.
        /// </summary>
        private readonly IFirmwareStatusUpdater _statusUpdater;
        /// <summary>
        /// Runs the FIT update on the downloaded image (see UpgradeImage).
        /// </summary>
        private readonly IPrivilegeHelper _privilegeHelper;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public FirmwareDownloader(IFirmwareStatusUpdater statusUpdater, IPrivilegeHelper privilegeHelper)
        {
            _statusUpdater = statusUpdater;
            _privilegeHelper = privilegeHelper;
        }

        /// <summary>
        /// Takes the image from a stream instead of a URL. On this path the status never passes
        /// through Downloading or Downloaded; it goes straight from the pre-check state to
        /// InstallVerificationInProgress, or to DownloadFailed if the copy throws.
        /// </summary>
        public DownloadFirmwareResult UploadFirmware(Stream istream)
        {
            var status = _statusUpdater.GetOverallInstallationStatus();
            // Only these five states are rejected. Idle and the terminal states such as
            // DownloadFailed, InvalidFile or InstallationComplete fall through, so a new attempt
            // is allowed after a failure. After a successful run the status stays
            // InstallVerificationInProgress, so a second call before the restart returns
            // InvalidOperation.
            switch (status) 
            {
                case SwInstallationStatusEnum.Downloading:
                case SwInstallationStatusEnum.Downloaded:
                case SwInstallationStatusEnum.Installing:
                case SwInstallationStatusEnum.InstallationScheduled:
                case SwInstallationStatusEnum.InstallVerificationInProgress:
                    _log.Warn("DownloadFirmware will not execute because overall installation status is {0}", status);
                    return DownloadFirmwareResult.InvalidOperation;
            }

            // Asks the comm handler to delete firmware status notifications before this attempt
            // starts producing its own.
            _statusUpdater.BeginInstallation();

            try
            {
                try
                {
                    // Length -1 and append=false are passed for a stream of unknown size. The
                    // target is the same fixed path that UpgradeImage installs from and the
                    // finally block deletes.
                    ArchiveDownloader.Download(istream, -1, "/tmp/zenvibex/update.itb", false);
                }
                catch (Exception e)
                {
                    _log.Error(e, "Failed to upload firmware");
                    // This early return still runs the finally block, so a partly written file is
                    // removed.
                    _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.DownloadFailed, "Exception while uploading.");
                    return DownloadFirmwareResult.FileError;
                }

                // Success is not reported here; the caller sees Success while the overall status
                // stays InstallVerificationInProgress until CheckForUpgrade marks it complete
                // after a restart.
                _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.InstallVerificationInProgress, "");

                // Control reaches this point only after the whole image has been written.
                DownloadFirmwareResult updateResult = UpgradeImage();

                if (updateResult != DownloadFirmwareResult.Success)
                {
                    // The result is translated to an installation status by the updater. For
                    // example, VerificationFailed becomes InstallVerificationFailed and
                    // SysCallFailed becomes InvalidFile. Success is left out here so the status
                    // stays InstallVerificationInProgress.
                    _statusUpdater.UpdateOverallStatus(updateResult, updateResult.ToString());
                }

                return updateResult;
            }
            finally
            {
                // Make sure the file is deleted.
                try
                {
                    // Runs on every return path. File.Delete does not throw for a missing file,
                    // and any other error is swallowed, so a file can remain here only if this
                    // delete failed or an earlier attempt never reached it.
                    File.Delete("/tmp/zenvibex/update.itb");
                }
                catch
                {
                    // Just ignore
                }
            }
        }

        public static void DelayedRestart()
        {
            // Queues the wait on a pool thread and returns at once. The caller is not told when,
            // or whether, the stop event is enqueued.
            new ThreadCreator().QueueOnThreadPool("FirmwareUpdate-DelayedRestart", () =>
            {
                // Wait until all sessions are stopped.
                while(true)
                {
                    // Check all Evses
                    bool allIdle = true;
                    // A fresh snapshot is taken on every pass. An empty EVSE list leaves allIdle
                    // true, so the stop event is enqueued on the first pass.
                    foreach (EvseInfo evse in EventThreadStateSnapshotProvider.Get().Evses)
                    {
                        // Only these five states hold up the restart. Every other EVSE state
                        // counts as idle.
                        switch (evse.State)
                        {
                            case EvseState.Preparing:
                            case EvseState.Charging:
                            case EvseState.SuspendedEv:
                            case EvseState.SuspendedEvse:
                            case EvseState.Finishing:
                                allIdle = false;
                                break;
                        }
                    }

                    // There is no time limit: the loop keeps polling until a pass finds no busy
                    // EVSE, then enqueues exactly one stop event and ends the thread.
                    if (allIdle == true)
                    {
                        // all sessions stopped
                        InternalEventQueueAccessProvider.Get().Enqueue(new ChargePointStoppingInternalEvent(
                            ChargePointStopReason.RestartToUpdateFirmware));
                        return;
                    }
                    else
                    {
                        // Polls every 10 seconds while any session is active.
                        System.Threading.Thread.Sleep(10000);
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as UploadFirmware, but the image is fetched from a URL. On the HTTP and FTP
        /// paths the status moves through Downloading and Downloaded before
        /// InstallVerificationInProgress.
        /// </summary>
        public DownloadFirmwareResult DownloadFirmware(string uriString)
        {
            var status = _statusUpdater.GetOverallInstallationStatus();
            switch (status) 
            {
                case SwInstallationStatusEnum.Downloading:
                case SwInstallationStatusEnum.Downloaded:
                case SwInstallationStatusEnum.Installing:
                case SwInstallationStatusEnum.InstallationScheduled:
                case SwInstallationStatusEnum.InstallVerificationInProgress:
                    _log.Warn("DownloadFirmware will not execute because overall installation status is {0}", status);
                    return DownloadFirmwareResult.InvalidOperation;
            }

            _statusUpdater.BeginInstallation();

            // Parsed before the try block. A malformed string therefore throws to the caller after
            // BeginInstallation, with no DownloadFailed status set and no delete attempted.
            var uri = new Uri(uriString);
            try
            {
                try
                {
                    Download(uri, "/tmp/zenvibex/update.itb");
                }
                catch (Exception e)
                {
                    // The URL is logged without its user info, so credentials embedded in it do
                    // not reach the log.
                    _log.Error(e, "Failed to download firmware: {0}", WithoutUserInfo(uri));
                    // The helpers usually set DownloadFailed already. In that case this call is
                    // ignored because the status is unchanged, and the helper's more specific
                    // reason is the one that is kept.
                    _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.DownloadFailed, "Exception while downloading.");
                    return DownloadFirmwareResult.FileError;
                }

                _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.InstallVerificationInProgress, "");

                DownloadFirmwareResult updateResult = UpgradeImage();

                if (updateResult != DownloadFirmwareResult.Success)
                {
                    _statusUpdater.UpdateOverallStatus(updateResult, updateResult.ToString());
                }

                return updateResult;
            }
            finally
            {
                // Make sure the file is deleted.
                try
                {
                    File.Delete("/tmp/zenvibex/update.itb");
                }
                catch
                {
                    // Just ignore
                }
            }
        }

        /// <summary>
        /// Sets Downloading before the scheme is checked, so even an unsupported URL briefly shows
        /// as Downloading before it becomes DownloadFailed.
        /// </summary>
        private void Download(Uri uri, string outPath)
        {
            _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.Downloading, "");
            switch (uri.Scheme)
            {
                case "ftp":
                case "ftps":
                    DownloadViaFtp(uri, outPath);
                    break;
                case "http":
                case "https":
                    DownloadViaHttp(uri, outPath);
                    break;
                default:

                    var error = "Unsupported protocol in URL (" + uri.Scheme + ").";
                    _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.DownloadFailed, error);

                    // DownloadFirmware catches this exception and returns FileError.
                    throw new ArgumentException(error);
            }
        }

        private void DownloadViaFtp(Uri uri, string outPath)
        {
            try
            {
                GetUsernamePassword(uri, out string username, out string password);
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
                // Sets a 3000 ms timeout on the request.
                request.Timeout = 3000;

                // Credentials are attached only if the URL gives a user name or a password.
                // Otherwise the request's defaults are left in place.
                if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
                {
                    request.Credentials = new NetworkCredential(username, password);
                }
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        // FileMode.Create truncates any existing file, so FTP always downloads
                        // from the start and never resumes.
                        using (var outstream = new FileStream(outPath, FileMode.Create))
                        {
                            stream.CopyTo(outstream);
                            _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.Downloaded, "");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Records the exception message as the failure reason, then rethrows so
                // DownloadFirmware returns FileError.
                _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.DownloadFailed, e.Message);
                _log.Error(e, "Download: failed due to exception");
                throw;
            }
        }

        /// <summary>
        /// Splits user info at ':' into name and password. For example, "u:p" gives ("u", "p"), "u"
        /// gives ("u", "") and no user info gives ("", "").
        /// </summary>
        private static void GetUsernamePassword(Uri uri, out string userName, out string password)
        {
            userName = "";
            password = "";
            // A null URI, or user info that is empty or whitespace only, leaves both outputs as
            // empty strings.
            if ((uri == null) || (string.IsNullOrEmpty(uri.UserInfo)
                                || (uri.UserInfo.Trim().Length == 0)))
            {
                return;
            }
            string[] sArr = uri.UserInfo.Split(':');
            if (sArr.Length > 0)
            {
                userName = sArr[0];
            }
            if (sArr.Length > 1)
            {
                password = sArr[1];
            }
        }

        private static string WithoutUserInfo(Uri uri)
        {
            return uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);
        }

        private void DownloadViaHttp(Uri uri, string outPath)
        {
            var fileInfo = new FileInfo(outPath);
            // A file already at the target path is treated as a partial download to resume.
            long existingSize = (fileInfo.Exists) ? fileInfo.Length : 0;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            if (existingSize != 0)
            {
                // Asks for the rest of the file. With 4096 bytes already on disk, the header reads
                // "Range: bytes=4096-".
                request.Headers.Add(string.Format("Range: bytes={0}-", existingSize));
                _log.Info("Download: Resuming download of {0}. Previously downloaded {1} bytes.", WithoutUserInfo(uri), existingSize);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        // Append only when the server answered 206 to the range request. A 200
                        // response passes false, meaning the whole body is sent instead of the
                        // remainder.
                        bool appendMode = response.StatusCode == HttpStatusCode.PartialContent;
                        // ContentLength is narrowed to int, and it is -1 when the server sends no
                        // length.
                        ArchiveDownloader.Download(stream, (int)response.ContentLength, outPath, appendMode);

                        _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.Downloaded, "");
                    }
                }
            }
            catch(WebException ex) 
            {
                var reason = ex.Status.ToString();

                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    // A 416 answer to the range request is taken to mean the file on disk is
                    // already complete. The method returns normally, so DownloadFirmware goes on
                    // to install that file.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        _log.Warn("Download: Got RequestedRangeNotSatisfiable, assuming file is fully downloaded already.");
                        _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.Downloaded, "Got RequestedRangeNotSatisfiable, assuming file is fully downloaded already.");
                        return;
                    }

                    // Appends the HTTP details to the transport status, for example "ProtocolError
                    // NotFound 404 - Not Found".
                    reason += " " + response.StatusCode + " " + ((int)response.StatusCode) + " - " + response.StatusDescription;
                }

                _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.DownloadFailed, reason);

                _log.Error("Download: failed due to {0}", reason);
                // Only WebException is handled here. Any other exception propagates without this
                // status update, and DownloadFirmware then records DownloadFailed itself.
                throw;
            }
        }

        private DownloadFirmwareResult UpgradeImage()
        {
            try
            {
                // Installs from the same fixed path the download methods write to.
                FitUpdateResult updateResult = _privilegeHelper.FitUpdate("/tmp/zenvibex/update.itb");

                // Permission, OS and setuid errors all become SysCallFailed, an integrity error
                // becomes VerificationFailed, and any other non-success value becomes
                // InstallationFailed.
                switch (updateResult)
                {
                    case FitUpdateResult.Success:
                        return DownloadFirmwareResult.Success;
                    case FitUpdateResult.NoPermission:
                    case FitUpdateResult.OsError:
                    case FitUpdateResult.SetuidError:
                        return DownloadFirmwareResult.SysCallFailed;
                    case FitUpdateResult.IntegrityError:
                        return DownloadFirmwareResult.VerificationFailed;
                    default:
                        return DownloadFirmwareResult.InstallationFailed;
                }
            }
            catch(Exception e)
            {
                // This path sets InstallationFailed itself. The caller then maps
                // InstallationFailed to the same status, so its second update is ignored.
                _log.Warn("FIT update failed: {0}", e.Message);
                _statusUpdater.UpdateOverallStatus(SwInstallationStatusEnum.InstallationFailed, "FIT update failed");
                return DownloadFirmwareResult.InstallationFailed;
            }
        }
    }
}
