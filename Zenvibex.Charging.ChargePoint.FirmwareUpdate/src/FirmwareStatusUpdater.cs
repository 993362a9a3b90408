/*
 * Keeps the charge point's persisted firmware installation state and passes each change on to the
 * central system and the diagnostic event queue. The state lives in
 * OverallInstallStatusProvider.OverallStatus. UpdateOverallStatus is the only method here that
 * saves it: it ignores repeats, recomputes the in-progress flag and start time, saves, and then
 * sends whatever OCPP notification and diagnostic event the new status calls for. The
 * DownloadFirmwareResult overload maps downloader results onto statuses. CheckForUpgrade, given
 * the board info, completes an update that was still in progress, and rewrites model names that
 * start with '0' or '1'.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    internal class FirmwareStatusUpdater : IFirmwareStatusUpdater
    {
        private readonly ICommHandler _commHandler;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public FirmwareStatusUpdater(ICommHandler commHandler, IDiagnosticEventQueue diagnosticEventQueue)
        {
            _commHandler = commHandler;
            _diagnosticEventQueue = diagnosticEventQueue;
        }

        public FirmwareStatus GetCurrentStatus()
        {
            // Gives the OCPP view of the stored status, for example InstallVerificationInProgress
            // is reported as Installing.
            return ToFirmwareStatus(OverallInstallStatusProvider.OverallStatus.Status);
        }

        public SwInstallationStatusEnum GetOverallInstallationStatus()
        {
            return OverallInstallStatusProvider.OverallStatus.Status;
        }

        public void BeginInstallation()
        {
            // Only deletes notifications through the comm handler. The stored status is not
            // changed here.
            _commHandler.DeleteFirmwareStatusNotifications();
        }

        public void UpdateOverallStatus(SwInstallationStatusEnum status, string reason)
        {
            try
            {
                OverallInstallStatus overallInstallStatus = OverallInstallStatusProvider.OverallStatus;

                SwInstallationStatusEnum oldStatus = overallInstallStatus.Status;
                // Setting the same status twice is a no-op: nothing is saved, sent or enqueued,
                // and the reason is discarded.
                if (oldStatus == status)
                    return;

                // Set new status
                overallInstallStatus.Status = status;

                // Update install flag
                SetInstallationInProgress(overallInstallStatus);

                // Saved before anything is sent. If the save throws, no notification or diagnostic
                // event goes out.
                OverallInstallStatusProvider.Save(overallInstallStatus);

                _log.Debug("Firmware installation status changed to {0}", overallInstallStatus.Status);

                // Takes the old status so the notification can be skipped when the OCPP status
                // does not change.
                SendOcppFirmwareStatusNotification(status, oldStatus);
                SendDiagnosticEvent(status, reason);
            }
            catch (System.Exception e)
            {
                // Every error is logged and swallowed, so callers never learn that an update
                // failed.
                _log.Error(e, "Error when trying to update overall status to {0} {1}", status, reason);
            }
        }

        public void UpdateOverallStatus(DownloadFirmwareResult result, string reason)
        {
            SwInstallationStatusEnum newStatus;
            // FileError and InstallationFailed both fall to the default case and become
            // InstallationFailed.
            switch (result)
            {
                case DownloadFirmwareResult.InvalidOperation:
                    newStatus = SwInstallationStatusEnum.InstallVerificationInProgress;
                    break;
                case DownloadFirmwareResult.Success:
                    newStatus = SwInstallationStatusEnum.InstallationComplete;
                    break;
                case DownloadFirmwareResult.SysCallFailed:
                    newStatus = SwInstallationStatusEnum.InvalidFile;
                    break;
                case DownloadFirmwareResult.VerificationFailed:
                    newStatus = SwInstallationStatusEnum.InstallVerificationFailed;
                    break;
                default:
                    newStatus = SwInstallationStatusEnum.InstallationFailed;
                    break;
            }

            UpdateOverallStatus(newStatus, reason);
        }

        // Used only to apply current status as a fix.
        // Example: We did not receive MessageCompleted up to charger Restart.
        //  we need to update to the central system.
        public void SendCurrentStatus()
        {
            // Unlike SendOcppFirmwareStatusNotification, this sends unconditionally, even when the
            // status is Idle or unchanged.
            var status = ToFirmwareStatus(OverallInstallStatusProvider.OverallStatus.Status);
            _commHandler.SendAsync(new FirmwareStatusNotificationCall()
            {
                Request = new FirmwareStatusNotificationRequest()
                {
                    Status = status
                }
            });
        }

        public void CheckForUpgrade(IBoardInfo boardInfo)
        {
            try
            {
                //Only care about the upgrade result.
                OverallInstallStatus overallInstallStatus = OverallInstallStatusProvider.OverallStatus;
                // This is true for any status that left the in-progress flag set, such as
                // Downloading, not only InstallVerificationInProgress. All such cases end below as
                // InstallationComplete.
                bool wasUpdating = overallInstallStatus.InstallationInProgress || overallInstallStatus.Status == SwInstallationStatusEnum.InstallVerificationInProgress;

                // Windows charger check
                string curModel = boardInfo.GetModelName();
                // The length check keeps an empty model name from indexing out of range. For
                // example, "1ABC" counts as a match and "G1AB" does not.
                bool isWinCharger = curModel.Length > 0 && (curModel[0] == '0' || curModel[0] == '1');

                // With no update pending and no matching model name, nothing is logged or changed.
                if (!wasUpdating && !isWinCharger)
                {
                    return;
                }

                if (isWinCharger)
                {
                    try
                    {
                        // Replaces only the first character, for example "0XYZ" becomes "GXYZ". A
                        // failure here is logged but does not stop completion.
                        curModel = "G" + curModel.Substring(1);
                        boardInfo.SetModelName(curModel);
                    }
                    catch (System.Exception e)
                    {
                        _log.Error(e, "Failed to update model after win2linux upgrade");
                    }
                }

                _log.Info("CheckFirmwareUpdateStatus InstallationInProgress: {0} Status: {1} Started: {2}", overallInstallStatus.InstallationInProgress, overallInstallStatus.Status, overallInstallStatus.StartedLocalTime);

                // This also runs for a matching model with no update pending. If the status is
                // already InstallationComplete, the call is a no-op.
                UpdateOverallStatus(SwInstallationStatusEnum.InstallationComplete, "");
            }
            catch (System.Exception e)
            {
                // Any error while reading the state or board info is logged and swallowed.
                _log.Error(e, "");
            }
        }

        private static void SetInstallationInProgress(OverallInstallStatus overallInstallStatus)
        {
            // setting it to false for states below, other text or firmware status which repeats consecutively, (including 'Downloading', 'Installing', 'verification' and any states that repeats) the installation shall be in status progress for reboot handling.
            if (overallInstallStatus.Status == SwInstallationStatusEnum.Idle ||
                overallInstallStatus.Status == SwInstallationStatusEnum.DownloadFailed ||
                overallInstallStatus.Status == SwInstallationStatusEnum.InvalidFile ||
                overallInstallStatus.Status == SwInstallationStatusEnum.InstallationFailed ||
                overallInstallStatus.Status == SwInstallationStatusEnum.InstallVerificationFailed ||
                overallInstallStatus.Status == SwInstallationStatusEnum.PartialUploadFailure ||
                overallInstallStatus.Status == SwInstallationStatusEnum.InstallationComplete)
            {
                overallInstallStatus.InstallationInProgress = false;
                return;
            }

            // Any other status marks the installation as in progress. The start time is stamped
            // only on the false-to-true change. For example, Downloading sets the flag and the
            // time, Downloaded keeps both, and InstallationComplete clears the flag.
            bool wasInstalling = overallInstallStatus.InstallationInProgress;
            overallInstallStatus.InstallationInProgress = true;
            if (!wasInstalling)
            {
                overallInstallStatus.StartedLocalTime = System.DateTime.Now;
            }
        }

        private void SendDiagnosticEvent(SwInstallationStatusEnum status, string reason)
        {
            // Idle, Downloading, Installing, InstallationScheduled and
            // InstallVerificationInProgress produce no event. The three download-failure statuses
            // share one event type and differ only in their reason prefix.
            switch (status)
            {
                case SwInstallationStatusEnum.DownloadFailed:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_DownloadFailed, "Reason: " + reason);
                    break;
                case SwInstallationStatusEnum.InvalidFile:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_DownloadFailed, "File error: " + reason);
                    break;
                case SwInstallationStatusEnum.InstallVerificationFailed:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_DownloadFailed, "Invalid version: " + reason);
                    break;
                case SwInstallationStatusEnum.Downloaded:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_DownloadStart, reason);
                    break;
                case SwInstallationStatusEnum.InstallationComplete:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_InstallSuccess, reason);
                    break;
                case SwInstallationStatusEnum.PartialUploadFailure:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_InstallFailed, "Partial failure. Reason: " + reason);
                    break;
                case SwInstallationStatusEnum.InstallationFailed:
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.BETAFW_InstallFailed, "Reason: " + reason);
                    break;
                default:
                    break;
            }
        }

        private void SendOcppFirmwareStatusNotification(SwInstallationStatusEnum status, SwInstallationStatusEnum oldStatus)
        {
            FirmwareStatus oldFirmwareStatus = ToFirmwareStatus(oldStatus);
            FirmwareStatus newFirmwareStatus = ToFirmwareStatus(status);

            // Statuses that map to the same OCPP value send only once. For example, Installing
            // followed by InstallVerificationInProgress are both Installing, so the second sends
            // nothing. A change to Idle is never sent.
            if (newFirmwareStatus != FirmwareStatus.Idle && newFirmwareStatus != oldFirmwareStatus)
            {
                _commHandler.SendAsync(new FirmwareStatusNotificationCall()
                {
                    Request = new FirmwareStatusNotificationRequest()
                    {
                        Status = newFirmwareStatus
                    }
                });
            }
        }

        private static FirmwareStatus ToFirmwareStatus(SwInstallationStatusEnum status)
        {
            switch (status)
            {
                case SwInstallationStatusEnum.Idle:
                    return FirmwareStatus.Idle;
                case SwInstallationStatusEnum.Downloading:
                    return FirmwareStatus.Downloading;
                case SwInstallationStatusEnum.Downloaded:
                    return FirmwareStatus.Downloaded;
                case SwInstallationStatusEnum.DownloadFailed:
                case SwInstallationStatusEnum.InvalidFile:
                    return FirmwareStatus.DownloadFailed;
                case SwInstallationStatusEnum.Installing:
                case SwInstallationStatusEnum.InstallationScheduled:
                case SwInstallationStatusEnum.InstallVerificationInProgress:
                    return FirmwareStatus.Installing;
                case SwInstallationStatusEnum.InstallationComplete:
                    return FirmwareStatus.Installed;
                case SwInstallationStatusEnum.InstallationFailed:
                case SwInstallationStatusEnum.InstallVerificationFailed:
                case SwInstallationStatusEnum.PartialUploadFailure:
                    return FirmwareStatus.InstallationFailed;
                // An unknown value is logged and treated as Idle, so
                // SendOcppFirmwareStatusNotification sends nothing for it.
                default:
                    _log.Error("Could not translate {0} to FirmwareStatus", status);
                    return FirmwareStatus.Idle;
            }
        }
    }
}
