/*
 * Serves the charge point's database as a zip download and replaces it from an uploaded zip. The
 * backup is produced by a nested writer that lists just the database file, and lists nothing when
 * that file does not exist. Restore works in a scratch folder under the temp directory: it empties
 * the folder, saves the body there as data.zip, extracts the database, copies it over the live
 * path and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Backup and restore of the charge point's database.
    /// </summary>
    internal class Data : RequestHandler
    {
        /// <summary>
        /// Entry name that restore extracts and copies from the uploaded zip; an archive the
        /// extraction step rejects is answered with 1011.
        /// </summary>
        private const string DbFileName = "ChargePoint.db";

        public HttpResponse GetBackup(HttpRequest request, Query query)
        {
            return new HttpResponse
            {
                Status = HttpStatus.Ok,
                Mime = "application/zip",
                FileName = "data.zip",
                Writer = new DataResponseWriter()
            };
        }

        /// <summary>
        /// The body is a zip holding ChargePoint.db, which replaces the database; it is used after
        /// the next restart.
        /// </summary>
        public HttpResponse PostRestore(HttpRequest request, Query query)
        {
            var uploadDir = Path.Combine(Const.TempDir, "dataUpload");
            var zipFile = Path.Combine(uploadDir, "data.zip");
            try
            {
                // A refused or failed restore returns before the delete below, so its leftovers
                // are removed here on the next call.
                if (Directory.Exists(uploadDir))
                {
                    Directory.Delete(uploadDir, true);
                }
                Directory.CreateDirectory(uploadDir);
                ArchiveDownloader.Download(request.ContentStream, request.ContentLength, zipFile, false);
                if (!ArchiveDownloader.ExtractZipFile(zipFile, null, uploadDir, DbFileName))
                {
                    return BuildErrorResponse(1011, "Wrong content or error in zip file!");
                }
                // Overwrites the live database file; any exception from here or the steps above
                // answers 1012 with the exception's message.
                File.Copy(Path.Combine(uploadDir, DbFileName), Const.ChargePointDbPath, true);
                Directory.Delete(uploadDir, true);
            }
            catch (Exception e)
            {
                return BuildErrorResponse(1012, "Restore failed: {0}", e.Message);
            }
            return BuildSuccessResponse(0);
        }

        private class DataResponseWriter : ArchiveResponseWriterAdapter
        {
            public DataResponseWriter() : base(null)
            {
            }

            protected override IEnumerable<string> EnumerateFiles()
            {
                if (File.Exists(Const.ChargePointDbPath))
                {
                    yield return Const.ChargePointDbPath;
                }
            }
        }
    }
}
