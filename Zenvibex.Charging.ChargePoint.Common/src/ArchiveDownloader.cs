/*
 * Copies a byte stream to a file and unpacks or inspects ZIP archives with SharpZipLib. Download
 * reads the source in 64 KiB chunks until a given byte count is reached or, with length -1, until
 * the source ends. ExtractZipFile and CheckForMissingFiles each open the archive through a file
 * stream and apply an optional password before walking its entries. Both report their outcome as a
 * bool, logging and swallowing any exception. Extraction writes file entries beneath the output
 * folder and aborts on any entry whose resolved path leaves it.
 */
using System;
using System.IO;
using Zenvibex.Charging.Common;
using ICSharpCode.SharpZipLib.Zip;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class ArchiveDownloader
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// length is the exact number of bytes to copy, or -1 to copy until the source reports end
        /// of stream. append adds to an existing file instead of truncating it.
        /// </summary>
        public static void Download(Stream istream, int length, string outPath, bool append = false)
        {
            var buffer = new byte[64 * 1024];
            var len = 0;

            using(var ostream = new FileStream(outPath, append ? FileMode.Append : FileMode.Create))
            {
                // With a fixed length the loop ends once len reaches it. With -1 only the
                // end-of-stream return inside the loop stops it.
                while(len < length || -1 == length) 
                {
                    // Never asks for more than remains, so the copy stops exactly at the limit
                    // without consuming bytes past it. For example, length 100000 reads 65536
                    // bytes and then 34464.
                    var bytesasked = -1 == length ? buffer.Length : Math.Min(buffer.Length, length - len);
                    var bytesread = istream.Read(buffer, 0, bytesasked);
                    // End of stream is a normal finish only in the unbounded mode.
                    if (0 == bytesread && -1 == length)
                        return;
                    // With a fixed length, a source that ends early (Read returns 0) raises
                    // IOException, and the partly written file stays on disk.
                    if (bytesread <= 0)
                        throw new IOException("Error reading TCP stream: " + bytesread);
                    len += bytesread;
                    ostream.Write(buffer, 0, bytesread);
                    // Flushing each chunk keeps the file on disk current with what has been read
                    // so far.
                    ostream.Flush();
                }
            }
        }

        /// <summary>
        /// Returns true only after all entries have been walked. Returns false when partOfFileName
        /// matches no entry name or when any exception occurs, among other early exits.
        /// partOfFileName is a case-sensitive substring test on every entry name, directory entries
        /// included.
        /// </summary>
        public static bool ExtractZipFile(string zipFilename, string password, string outFolder, string partOfFileName = null)
        {
            ZipFile zf = null;
            FileStream fs = null;
            Stream s = null;
            try {
                fs = File.OpenRead(zipFilename);
                zf = new ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    if (zf.TestArchive(true))
                        return false;
                    zf.Password = password;
                }
                if (partOfFileName != null)
                {
                    var found = false;
                    // This scan only confirms the name is present, and it runs before anything is
                    // written, so nothing is extracted when the name is missing.
                    foreach (object e in zf)  
                    {
                        if (((ZipEntry)e).Name.Contains(partOfFileName))
                        {
                            found = true;
                        }
                    }
                    if (!found) {
                        _log.Error("Missing file *" + partOfFileName + "* in " + zipFilename);
                        return false;
                    }
                }
                // count is a double so that doneCount/count is a fraction for the percent format;
                // entry 3 of 8 logs 37.5%.
                double count = zf.Count;
                long doneCount = 0;
                foreach (ZipEntry e in zf) 
                {
                    // Directory entries are counted too, so the percentage is relative to all
                    // entries.
                    doneCount++;
                    if (e.IsFile)
                    {
                        string entryFileName = e.Name;

                        byte[] buffer = new byte[4096];
                        s = zf.GetInputStream(e);

                        // Entry names come from the archive, so a name containing .. or an
                        // absolute path can resolve outside outFolder. The check runs before any
                        // directory or file is created. Its exception ends extraction with false,
                        // but files already written stay.
                        var fullZipToPath = Path.Combine(outFolder, entryFileName);
                        if (!IsInsideFolder(outFolder, fullZipToPath))
                            throw new IOException("Zip entry " + entryFileName + " resolves outside of " + outFolder);
                        var directoryName = Path.GetDirectoryName(fullZipToPath);
                        // Creates missing parent folders for entries stored in subdirectories,
                        // because File.Create below needs them to exist.
                        if (directoryName?.Length > 0)
                            if (!Directory.Exists(directoryName))
                                Directory.CreateDirectory(directoryName);

                        _log.Debug("{1:##.0%} done: extracting to {0}", fullZipToPath, doneCount/count );

                        // The "using" will close the stream even if an exception occurs.
                        using (FileStream streamWriter = File.Create(fullZipToPath))
                        {
                            // Copies through the 4096-byte buffer. File.Create overwrites an
                            // existing file of the same name.
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(s, streamWriter, buffer);
                        }
                    }
                }
                return true;
            } catch(Exception exx)
            {
                _log.Error(exx, "");
                return false;
            }
            finally
            {
                if (zf != null) {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream

                    zf.Close(); // Ensure we release resources

                }
                fs?.Close();
                s?.Close();
            }
        }


        /// <summary>
        /// Resolves both paths to absolute form, collapsing .. segments, then runs an ordinal,
        /// case-sensitive prefix test. The added trailing separator stops a sibling such as out2
        /// from passing as inside out. An empty base folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true only if every required name matches at least one entry. Matching is a
        /// case-insensitive substring test.
        /// </summary>
        public static bool CheckForMissingFiles(string zipFilename, string password, System.Collections.Generic.IList<string> requiredFileNames)
        {
            ZipFile zf = null;
            FileStream fs = null;

            try {
                fs = File.OpenRead(zipFilename);
                zf = new ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    if (zf.TestArchive(true))
                        return false;
                    zf.Password = password;
                }

                // foundReq marks which required names have been matched, and foundCount rises once
                // per name, so all are found when it equals reqCount. An empty list is satisfied
                // as long as the archive opens.
                var reqCount = requiredFileNames.Count;
                var foundCount = 0;
                var foundReq = new bool[reqCount];

                foreach (ZipEntry e in zf)
                {
                    // Directory entries are skipped, so a required name that matches only a folder
                    // does not count.
                    if (e.IsFile)
                    {
                        string entryFileName = e.Name;

                        for (var i = 0; i < reqCount; i++) 
                        {
                            // Each required name counts once, however many entries it matches.
                            if (!foundReq[i] && entryFileName.ToLower().Contains(requiredFileNames[i].ToLower()))
                            {
                                foundReq[i] = true;
                                foundCount++;
                            }
                        }
                    }
                }

                // The exception is caught below, so a missing name is logged twice and reported as
                // false.
                if (reqCount > foundCount) {
                    _log.Error("At least one of required files is missing in zip file");
                    throw new Exception("At least one of required files is missing in zip file");
                }

                return true;
            } catch(Exception exx)
            {
                _log.Error(exx, "");
                return false;
            }
            finally
            {
                if (zf != null) {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream

                    zf.Close(); // Ensure we release resources

                }

                fs?.Close();
            }
        }
    }
}
