/*
 * Reads the OS name, version and build id from the key=value lines of /etc/os-release, and three
 * kernel strings from files under /proc/sys/kernel. A field stays null when its source is missing
 * or unreadable.
 */
using System.Collections.Generic;
using System.IO;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// OS image fields from /etc/os-release and kernel fields (as uname gives them) from
    /// /proc/sys/kernel. Fields that cannot be read stay null.
    /// </summary>
    public class OsRelease
    {
        private const string OsReleasePath = "/etc/os-release";
        private const string KernelPath = "/proc/sys/kernel/";

        public string Name { get; private set; }
        public string Version { get; private set; }
        public string BuildId { get; private set; }
        public string UtsSysName { get; private set; }
        public string UtsRelease { get; private set; }
        public string UtsVersion { get; private set; }

        public static OsRelease Read()
        {
            var fields = new Dictionary<string, string>();
            if (File.Exists(OsReleasePath))
            {
                foreach (var line in File.ReadAllLines(OsReleasePath))
                {
                    var separator = line.IndexOf('=');
                    // Skips lines with no '=' or with nothing before it.
                    if (separator <= 0) continue;
                    // Keys and values are trimmed and surrounding quotes are removed, so NAME="Foo
                    // OS" gives Foo OS; a key seen twice keeps its last value.
                    fields[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim().Trim('"', '\'');
                }
            }

            return new OsRelease
            {
                Name = fields.GetValueOrDefault("NAME"),
                Version = fields.GetValueOrDefault("VERSION"),
                BuildId = fields.GetValueOrDefault("BUILD_ID"),
                UtsSysName = ReadKernel("ostype"),
                UtsRelease = ReadKernel("osrelease"),
                UtsVersion = ReadKernel("version")
            };
        }

        private static string ReadKernel(string name)
        {
            try
            {
                // Trim drops any trailing newline from the file's text.
                return File.ReadAllText(KernelPath + name).Trim();
            }
            catch (IOException)
            {
                // Only I/O and permission errors give null; other exceptions reach the caller.
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
