/*
 * Chooses which log files go into a zipped response and serves as the file source for
 * ArchiveResponseWriterAdapter. A file in the log folder is kept only if the first ten characters
 * of its name parse as a date inside the requested range. It must also have first and last line
 * timestamps that overlap the start and end times. A null start or end leaves that side open; with
 * neither, every file whose name starts with a date is included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common 
{
    public class LogResponseWriter : ArchiveResponseWriterAdapter
    {
        private const string Time24H = "yyyy-MM-dd HH:mm:ss";
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Either may be null, meaning no bound on that side.
        /// </summary>
        private DateTime? _startTime;
        private DateTime? _endTime;

        public LogResponseWriter(DateTime? startTime, DateTime? endTime, string password = null): base(password)
        {
            _startTime = startTime;
            _endTime = endTime;
        }

        private string SafeTimeString(DateTime? time)
        {
            if (!time.HasValue) {
                return "NULL";
            }
            return time.Value.ToString(Time24H);
        }

        /// <summary>
        /// Runs lazily: the folder is listed and files are checked only as the caller enumerates.
        /// </summary>
        protected override IEnumerable<string> EnumerateFiles()
        {
            _log.Info("Enumerating log files between {0} and {1}", SafeTimeString(_startTime), SafeTimeString(_endTime));
            var filenames = Directory.GetFiles(Zenvibex.Charging.Common.Utils.GetLogPath());

            foreach (var filename in filenames) {
                var onlyFilename = Path.GetFileName(filename);
                // Names shorter than 10 characters, or without a leading date, are skipped
                // silently.
                if (onlyFilename.Length >= 10 && DateTime.TryParse(onlyFilename.Substring(0, 10), out var fileNameDate)) {
                    if (null != _startTime) {
                        // Compares against the start's calendar day, so a file named for the start
                        // day is kept even when the start is late that day. A start at 14:30 on
                        // day D keeps file D and drops D-1.
                        if (fileNameDate < _startTime.Value.Date) {
                            continue;
                        }
                    }
                    if (null != _endTime) {
                        // Compares against the full end time: file D is dropped when the end is
                        // exactly midnight of D, and kept when the end is 08:00 on D.
                        if (fileNameDate >= _endTime.Value) {
                            continue;
                        }
                    }
                    if (CheckTimeInFile(filename)) {
                        yield return filename;
                    }
                }
            }
        }

        private bool CheckTimeInFile(string filename)
        {
            // firstDt = start time of server, lastDt = end time of server;
            // Only return files that intersect this time
            // If no times given we always return true

            var firstDt = _startTime ?? DateTime.MinValue;
            var lastDt = _endTime ?? DateTime.MaxValue;
            
            if (!_startTime.HasValue && !_endTime.HasValue) {
                return true;
            }            
            try
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var file = new StreamReader(fs))
                    {
                        var line = file.ReadLine();
                        if (null == line)
                            return false;
                        // The first 19 characters hold the line's timestamp. An empty file, or a
                        // first line without a timestamp, excludes the file.
                        if (line.Length < 19 || !DateTime.TryParse(line.Substring(0, 19), out var firstLineDate)) {
                            _log.Debug("Not a properly formatted log file: {0}", filename);
                            return false;
                        }
                        // Without a start time the last line is never read and this stays
                        // MaxValue, so only the first-line test against the end time can exclude
                        // the file.
                        var lastLineDate = DateTime.MaxValue;
                        if (_startTime != null)
                        {
                            // We're interested in the last line of the file, but we don't know how long it is
                            // So just take the last 4096 chars (hopefully the last line will be complete)
                            if (file.BaseStream.Length > 4096) {
                                // The reader's buffer is dropped after the seek, so the lines read
                                // next come from the tail.
                                file.BaseStream.Seek(-4096, SeekOrigin.End);
                                file.DiscardBufferedData();
                            }
                            // Read to end so we get the last line
                            while (!file.EndOfStream)
                            {
                                // After a seek, the first line read may be a fragment; it fails to
                                // parse and is skipped. The last parsable line wins, and if none
                                // parses, lastLineDate stays MaxValue.
                                line = file.ReadLine();
                                if (null != line && line.Length >= 19 && DateTime.TryParse(line.Substring(0, 19), out var lastLineDate2)) {
                                    lastLineDate = lastLineDate2;
                                }
                            }
                        }

                        // Excludes a file that ended before the start or began after the end. With
                        // a range of 10:00 to 12:00, a file spanning 08:00 to 09:30 is dropped and
                        // one spanning 11:50 to 13:00 is kept.
                        if (lastLineDate < firstDt || (firstLineDate > lastDt)) {
                            _log.Verbose("File to zip NOT in time range: {0}.\nServer Start time: {1}. Server End time: {2}. firstLineDate: {3} lastLineDate: {4}", filename, firstDt.ToString(Time24H), lastDt.ToString(Time24H), firstLineDate.ToString(Time24H), lastLineDate.ToString(Time24H));
                            return false;
                        }
                        _log.Verbose("File to zip in time range: {0}.\nServer Start time: {1}. Server End time: {2}. First line start time: {3} lastLineDate: {4}", filename, firstDt.ToString(Time24H), lastDt.ToString(Time24H), firstLineDate.ToString(Time24H), lastLineDate.ToString(Time24H));
                        return true;
                    }
                }
            } catch(Exception exx)
            {
                // An I/O error excludes only this file rather than failing the whole listing.
                _log.Error(exx, "Trouble with file " + filename);
                // just return false at end
            }
            return false;
        }

    }
}
