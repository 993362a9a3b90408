/*
 * Uploads a compressed diagnostics log to an http or ftp location and reports progress to the
 * central system. Upload sets Status to Uploading, picks HttpUpload or FtpUpload by URI scheme,
 * and every path ends by queuing an uploaded or upload-failure diagnostic event and setting Status
 * to Uploaded or UploadFailed. The Status setter sends a DiagnosticsStatusNotification for each
 * change except to Idle, then drops the two final states straight back to Idle. All status reads
 * and writes share one lock, and a stopwatch measures time since the last assignment.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using System;
using System.IO;
using System.Net;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using System.Diagnostics;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class DiagnosticsUploadService : IDiagnosticsUploadService
    {
        private readonly object _lockThis = new();
        /// <summary>
        /// Started in the constructor and restarted by every Status assignment, so StatusDuration
        /// measures time since the last assignment.
        /// </summary>
        private readonly Stopwatch _statusStopwatch = new();

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        public DiagnosticsUploadService(IDiagnosticEventQueue diagnosticEventQueue)
        {
            _diagnosticEventQueue = diagnosticEventQueue;
            _statusStopwatch.Start();
        }

        /// <summary>
        /// Holds the enum's default value until the first assignment, and written only under
        /// _lockThis.
        /// </summary>
        private DiagnosticsStatus _status;

        public DiagnosticsStatus Status
        {
            get
            {
                lock (_lockThis)
                {
                    return _status;
                }
            }
            private set
            {
                lock (_lockThis)
                {
                    // The stopwatch restarts even when the value is unchanged, so repeated
                    // assignments reset StatusDuration.
                    _statusStopwatch.Reset();
                    _statusStopwatch.Start();
                    if (_status == value)
                    {
                        return;
                    }

                    _status = value;
                    _log.Debug("Status: " + _status.ToString());
                    if (_status == DiagnosticsStatus.Idle)
                    {
                        return;
                    }

                    // SendCurrentStatus takes the same lock again, which works because the lock is
                    // reentrant for this thread. Example: setting Uploaded sends Uploaded, then
                    // the field becomes Idle, so a later Status read returns Idle.
                    SendCurrentStatus();
                    if (_status is DiagnosticsStatus.UploadFailed or DiagnosticsStatus.Uploaded)
                    {
                        _status = DiagnosticsStatus.Idle;
                    }
                }
            }
        }

        /// <summary>
        /// How much time the service has been in its current status.
        /// </summary>
        public TimeSpan StatusDuration => _statusStopwatch.Elapsed;

        public void SendCurrentStatus()
        {
            DiagnosticsStatusNotificationCall diagnosticsStatusNotificationCall = new()
            {
                Request = new DiagnosticsStatusNotificationRequest()
            };
            // The status is copied under the lock and the call is sent outside it when called
            // directly.
            lock (_lockThis)
            {
                diagnosticsStatusNotificationCall.Request.Status = _status;
            }
            CommHandlerProvider.Instance.SendAsync(diagnosticsStatusNotificationCall);
        }

        /// <summary>
        /// Any exception from URI parsing, an unsupported scheme such as https, or the http path
        /// ends here. It queues a failure event with the exception message and sets UploadFailed.
        /// </summary>
        public void Upload(DateTime? startTime, DateTime? endTime, string location, string fileName)
        {
            try
            {
                Status = DiagnosticsStatus.Uploading;

                LogResponseWriter logWriter = new(startTime, endTime, "<DIAGNOSTICS_ARCHIVE_PASSWORD>");

                Uri uri = new(location);
                switch (uri.Scheme)
                {
                    case "http":
                        HttpUpload(logWriter, uri, fileName);
                        break;
                    case "ftp":
                        FtpUpload(logWriter, uri, fileName);
                        break;
                    default:
                        throw new ArgumentException("Invalid URI scheme: " + uri.Scheme);
                }
            }
            catch (Exception x)
            {
                _log.Error(x, "Failed to upload diagnostics");
                _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploadFailure, "Reason: " + x.Message);
                Status = DiagnosticsStatus.UploadFailed;
            }
        }

        private void HttpUpload(LogResponseWriter logWriter, Uri uri, string fileName)
        {
            bool uploaded = false;
            bool written = false;
            // The target is the location text plus "/" plus the file name, joined as strings
            // rather than resolved as a relative URI.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri + "/" + fileName);
            try
            {
                request.Method = "PUT";
                request.ContentType = "application/gzip";
                // Chunked sending lets the zipped log stream out without knowing its length first.
                request.SendChunked = true;
                using (Stream requestStream = request.GetRequestStream())
                {
                    logWriter.WriteZipped(requestStream);
                }
                written = true;
            }
            finally
            {
                // When writing threw, the request is aborted and the exception goes on to Upload's
                // catch, so nothing here sets a status or queues an event.
                if (!written)
                {
                    request.Abort();
                }
                else
                {
                    // GetResponse throws WebException for error status codes, and that exception
                    // also ends in Upload's catch.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // Only 200 OK counts as success; a 201 or 204 response is queued as a
                        // failure with its status code.
                        uploaded = response.StatusCode == HttpStatusCode.OK;
                        if (uploaded)
                        {
                            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploaded, "");
                        }
                        else
                        {
                            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploadFailure, $"Reason: HTTP {response.StatusCode}");
                        }
                    }
                }
            }
            // Reached only when the body was written and a response was read.
            Status = uploaded ? DiagnosticsStatus.Uploaded : DiagnosticsStatus.UploadFailed;
        }

        private void FtpUpload(LogResponseWriter logWriter, Uri uri, string fileName)
        {
            using (WebClient client = new())
            {
                const string tempFolder = Const.TempDir;
                string tempFolderFull = Path.GetFullPath(tempFolder);
                // The temp path is resolved to its full form and must lie inside the temp folder.
                // A name such as "../x.gz" resolves outside it and is rejected.
                string tempFile = Path.GetFullPath(Path.Combine(tempFolderFull, fileName));
                if (!tempFile.StartsWith(Path.TrimEndingDirectorySeparator(tempFolderFull) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Invalid file name: " + fileName);
                }

                // User info of the form "user:password" becomes the credentials. Any other split
                // count, such as a password holding a colon, leaves no credentials set.
                if (!string.IsNullOrEmpty(uri.UserInfo))
                {
                    string[] loginDetails = uri.UserInfo.Split(':');
                    if (loginDetails.Length == 2)
                    {
                        client.Credentials = new NetworkCredential(loginDetails[0], loginDetails[1]);
                    }
                }

                try
                {
                    // FileMode.Create overwrites any file of the same name left in the temp
                    // folder.
                    using (FileStream logFileStream = new(tempFile, FileMode.Create, FileAccess.Write))
                    {
                        logWriter.WriteZipped(logFileStream);
                    }
                }
                catch (Exception x)
                {
                    _log.Error(x, "");
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploadFailure, "Error while compressing files");
                    Status = DiagnosticsStatus.UploadFailed;
                    // A compression failure is fully handled here and returns early, so Upload's
                    // catch does not run a second time for it.
                    return;
                }

                try
                {
                    try
                    {
                        Uri uploadUri = new(uri, fileName);
                        _log.Debug("Uploading {0} -> {1}", tempFile,
                            uploadUri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped));
                        client.UploadFile(uploadUri, tempFile);

                        _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploaded, "");
                        Status = DiagnosticsStatus.Uploaded;
                    }
                    catch (Exception x)
                    {
                        _log.Error(x, "");
                        string reason = "Reason: " + x.Message;
                        _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.DiagnosticLogFileUploadFailure, reason);
                        Status = DiagnosticsStatus.UploadFailed;
                    }
                    finally
                    {
                        // The temp file is deleted after success or failure; the outer catch only
                        // logs an error from the delete itself.
                        File.Delete(tempFile);
                    }
                }
                catch (Exception x)
                {
                    _log.Error(x, "");
                }
            }
        }
    }
}
