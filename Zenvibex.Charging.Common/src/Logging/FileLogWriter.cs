/*
 * Appends lines to a per-application file under log/zenvibex, named by the date the writer was
 * created, so one writer keeps using the same file past midnight. Writes are serialized by a lock.
 * At most once a minute, before a write, the free space on the drive is checked. Lines are dropped
 * while that space is under 1 MiB or after a write fails with an IOException, until a later check
 * finds enough space.
 */
using System;
using System.IO;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Appends lines to log/zenvibex/{date}_{application}.log, dated by the writer's start as the
    /// log download (ChargePoint.Common's LogResponseWriter) expects. When the flash is nearly full, lines are
    /// dropped and the flash-full callback gets the remaining free bytes.
    /// </summary>
    internal class FileLogWriter : ILogWriter
    {
        private const string LogDirectory = "log/zenvibex";
        private const long MinFreeBytes = 1024 * 1024;
        private static readonly TimeSpan FreeSpaceCheckInterval = TimeSpan.FromMinutes(1);

        private readonly object _lock = new object();
        private readonly Action<int> _reportFlashFull;
        private readonly string _path;
        private StreamWriter _writer;
        private DateTime _nextFreeSpaceCheck = DateTime.MinValue;
        private bool _flashFull;

        public FileLogWriter(string application, LoggingLevel loggingLevel, Action<int> reportFlashFull)
        {
            LoggingLevel = loggingLevel;
            _reportFlashFull = reportFlashFull;
            Directory.CreateDirectory(LogDirectory);
            _path = Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + "_" + application + ".log");
            // FileShare.ReadWrite lets other processes read the file while it is open, and
            // AutoFlush pushes each line to the file as it is written.
            _writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public LoggingLevel LoggingLevel { get; set; }

        public void CloseLogger(string reason)
        {
            lock (_lock)
            {
                if (_writer == null) return;
                // The closing line bypasses the free-space check; once the writer is null, Write
                // and CloseLogger do nothing.
                _writer.WriteLine(LogUtil.GetLogLine("Log", "INFO", "Log closed: " + reason, null));
                _writer.Dispose();
                _writer = null;
            }
        }

        public void Write(string line)
        {
            lock (_lock)
            {
                if (_writer == null) return;
                if (DateTime.UtcNow >= _nextFreeSpaceCheck)
                {
                    _nextFreeSpaceCheck = DateTime.UtcNow + FreeSpaceCheckInterval;
                    CheckFreeSpace();
                }
                if (_flashFull) return;
                try
                {
                    _writer.WriteLine(line);
                }
                catch (IOException)
                {
                    _flashFull = true;
                    _reportFlashFull?.Invoke(0);
                }
            }
        }

        private void CheckFreeSpace()
        {
            long free;
            try
            {
                free = new DriveInfo(Path.GetFullPath(_path)).AvailableFreeSpace;
            }
            catch
            {
                // If the free space cannot be read, the previous flash-full state is kept.
                return;
            }
            _flashFull = free < MinFreeBytes;
            if (_flashFull)
            {
                // The cast cannot overflow, because free is below 1 MiB here.
                _reportFlashFull?.Invoke((int)free);
            }
        }
    }
}
