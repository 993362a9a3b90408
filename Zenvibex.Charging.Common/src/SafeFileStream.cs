using System.IO;
using System.Text;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// File stream for flash storage. A stream that writes goes to a temporary file next to the
    /// target; on dispose the data is flushed to disk and the temporary file replaces the target,
    /// so a crash leaves either the old or the new content, never a partial file.
    /// </summary>
    public class SafeFileStream : FileStream
    {
        private readonly string _path;
        private readonly string _tempPath;
        private bool _disposed;

        public SafeFileStream(string path, FileMode mode) : this(path, mode, TempPathFor(path, mode))
        {
        }

        private SafeFileStream(string path, FileMode mode, string tempPath)
            : base(tempPath ?? path, tempPath == null ? mode : FileMode.Create, tempPath == null && mode == FileMode.Open ? FileAccess.Read : FileAccess.ReadWrite)
        {
            _path = path;
            _tempPath = tempPath;
            if (tempPath != null && (mode == FileMode.Append || mode == FileMode.OpenOrCreate) && File.Exists(path))
            {
                using (var old = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    old.CopyTo(this);
                }
                if (mode == FileMode.OpenOrCreate)
                {
                    Position = 0;
                }
            }
        }

        /// <summary>
        /// Modes that (re)write the file go through a temporary file; Open reads in place.
        /// </summary>
        private static string TempPathFor(string path, FileMode mode)
        {
            return mode == FileMode.Open ? null : path + ".tmp";
        }

        public static string ReadAllText(string path)
        {
            using (var stream = new SafeFileStream(path, FileMode.Open))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WriteAllText(string path, string contents)
        {
            using (var stream = new SafeFileStream(path, FileMode.Create))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(contents);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed || _tempPath == null)
            {
                base.Dispose(disposing);
                return;
            }
            _disposed = true;
            if (disposing)
            {
                Flush(true);
            }
            base.Dispose(disposing);
            if (disposing)
            {
                File.Move(_tempPath, _path, true);
            }
        }
    }
}
