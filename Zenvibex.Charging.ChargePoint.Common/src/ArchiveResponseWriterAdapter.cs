using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Zenvibex.Charging.Common.Logging;
using ICSharpCode.SharpZipLib.Zip;

namespace Zenvibex.Charging.ChargePoint.Common
{
    /// <summary>
    /// Streams the files from EnumerateFiles into a zip written to the response stream.
    /// </summary>
    public abstract class ArchiveResponseWriterAdapter: IResponseWriter
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly string _password;

        protected abstract IEnumerable<string> EnumerateFiles();

        protected ArchiveResponseWriterAdapter(string password)
        {
            _password = password;
        }

        /// <summary>
        /// This must be the path prefix of every enumerated file, without a trailing separator,
        /// because the separator is skipped with the +1 below.
        /// </summary>
        protected string ArchiveDirectoryBase = "";

        public void WriteZipped(Stream outputStream)
        {
            var buffer = new byte[4096 * 64];

            using (var s = new ZipOutputStream(outputStream))
            {
                // With Zip64 off, a single entry of 4 GiB or more cannot be written.
                s.UseZip64 = UseZip64.Off;
                s.Password = _password;
                // The output stream stays open for the flush in Write and for its owner.
                s.IsStreamOwner = false;

                foreach (var filename in EnumerateFiles())
                {
                    // FileShare.ReadWrite lets files be read that a logger still has open for
                    // writing.
                    using (var sr = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Using only the filename in the ZIP archive would result in an exception if two files 
                        // from different folders are included in the download (at least in OSX).
                        // To avoid this we include the path after 'base' folder
                        var entry = string.IsNullOrEmpty(ArchiveDirectoryBase)
                            ? Path.GetFileName(filename)
                            : filename.Substring(ArchiveDirectoryBase.Length + 1);
                        // Keeping the file's own last write time gives the entry its real
                        // modification date rather than the time of the download.
                        s.PutNextEntry(new ZipEntry(entry)
                        {
                            DateTime = File.GetLastWriteTime(filename)
                        });
                        int sourceBytes;
                        while ((sourceBytes = sr.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            s.Write(buffer, 0, sourceBytes);
                        }

                        s.CloseEntry();
                        _log.Info("Zipped " + filename);
                    }
                }
            }
        }

        /// <summary>
        /// Zipping runs synchronously on the calling thread. Only the final flush is asynchronous.
        /// </summary>
        public Task Write(Stream outputStream)
        {
            WriteZipped(outputStream);
            return outputStream.FlushAsync();
        }
    }
}
