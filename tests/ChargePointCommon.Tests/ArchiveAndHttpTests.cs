/*
 * Checks three parts of the charge point's common library against real files and a real socket.
 * The first zips logs for a time range with a password. The second extracts a settings archive
 * only when it holds a named file, and keeps entries inside the target folder. The third carries
 * an HTTP request and response both ways through HttpListener. Each test runs with a fresh temp
 * folder as the current directory: the constructor sets it, and Dispose restores the old one and
 * deletes the folder. Because the current directory belongs to the whole process, the class joins
 * a collection that runs without parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;

namespace ChargePointCommon.Tests
{
    /// <summary>
    /// Other test classes that change the current directory can join this collection by the name
    /// CurrentDirectory, so xUnit runs them one at a time.
    /// </summary>
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }

    [Collection("CurrentDirectory")]
    public class ArchiveAndHttpTests : IDisposable
    {
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path.
        /// Relative paths such as log/zenvibex or backup.zip then resolve into it, and tests cannot
        /// see each other's files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("cpcommon").FullName;

        public ArchiveAndHttpTests() => Directory.SetCurrentDirectory(_dir);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDir);
            // The old directory is restored first, because on Windows a folder that is the
            // process's current directory cannot be deleted. The recursive delete then removes the
            // logs, zips and extraction folders.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Zips every file under one folder, recursively, by overriding EnumerateFiles and setting
        /// ArchiveDirectoryBase. The extraction test expects entry paths relative to that folder,
        /// so src/config/EvsesSettings.json comes out as config/EvsesSettings.json.
        /// </summary>
        private class FolderWriter : ArchiveResponseWriterAdapter
        {
            private readonly string _folder;
            public FolderWriter(string folder) : base(null) { _folder = folder; ArchiveDirectoryBase = folder; }
            protected override IEnumerable<string> EnumerateFiles() => Directory.GetFiles(_folder, "*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Writes one line per minute, each with a timestamp prefix and 60 filler characters,
        /// starting at from. For example, 200 lines from 08:00 end at 11:19. The path is relative,
        /// so log/zenvibex must already exist under the current directory.
        /// </summary>
        private static void WriteLog(string name, DateTime from, int lines)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < lines; i++)
                sb.AppendLine($"{from.AddMinutes(i):yyyy-MM-dd HH:mm:ss} INFO line {i} {new string('x', 60)}");
            File.WriteAllText(Path.Combine("log/zenvibex", name), sb.ToString());
        }

        [Fact]
        public void LogDownloadZipsOnlyFilesInTheRangeWithThePassword()
        {
            Directory.CreateDirectory("log/zenvibex");
            WriteLog("2026-01-03.log", new DateTime(2026, 1, 3, 8, 0, 0), 200);
            WriteLog("2026-01-04.log", new DateTime(2026, 1, 4, 0, 0, 0), 200);
            WriteLog("2026-01-05.log", new DateTime(2026, 1, 5, 0, 0, 0), 200);
            File.WriteAllText("log/zenvibex/notes.txt", "no date");

            var output = new MemoryStream();
            // The range starts at 12:00 on the 4th. The log named for the 4th holds lines from
            // 00:00 to 03:19 only, and the log named for the 3rd ends earlier still. The test
            // therefore expects both to be left out, along with notes.txt, which has no date.
            new LogResponseWriter(new DateTime(2026, 1, 4, 12, 0, 0), null, "secret").Write(output).Wait();

            // The zip is read back from a copy of the buffer, and no password is given. Only the
            // entry names and the encryption flag are checked; the contents are never decrypted.
            using var zip = new ZipFile(new MemoryStream(output.ToArray()));
            var entries = zip.Cast<ZipEntry>().ToList();
            Assert.Equal(new[] { "2026-01-05.log" }, entries.Select(e => e.Name));
            Assert.True(entries[0].IsCrypted);
        }

        [Fact]
        public void SettingsArchiveIsExtractedOnlyWithTheRequiredFile()
        {
            Directory.CreateDirectory("src/config");
            File.WriteAllText("src/config/EvsesSettings.json", "{}");
            using (var zipFile = File.Create("backup.zip"))
                new FolderWriter(Path.GetFullPath("src")).Write(zipFile).Wait();

            // GuiSettings is not in the archive, so extraction must report false and must not even
            // create out1. EvsesSettings is present, so out2 receives config/EvsesSettings.json
            // with its content unchanged.
            Assert.False(ArchiveDownloader.ExtractZipFile("backup.zip", null, "out1", "GuiSettings"));
            Assert.False(Directory.Exists("out1"));
            Assert.True(ArchiveDownloader.ExtractZipFile("backup.zip", null, "out2", "EvsesSettings"));
            Assert.Equal("{}", File.ReadAllText("out2/config/EvsesSettings.json"));

            // The single entry climbs one folder up with "../". Extracting it into out3 would
            // write escaped.txt into the current directory, so the test expects a false result and
            // no such file.
            using (var evil = new ZipOutputStream(File.Create("evil.zip")))
            {
                evil.PutNextEntry(new ZipEntry("../escaped.txt"));
                evil.Write(new byte[] { 1 }, 0, 1);
            }
            Assert.False(ArchiveDownloader.ExtractZipFile("evil.zip", null, "out3"));
            Assert.False(File.Exists("escaped.txt"));
        }

        [Fact]
        public async Task RequestAndResponseTravelThroughHttpListener()
        {
            // Binding port 0 lets the OS pick a free loopback port. The probe reads the number and
            // releases the port, so the HttpListener prefix can name a concrete port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // PostAsync is started but not awaited. The server side below has to receive the
            // request and write its response before this task can complete.
            var call = client.PostAsync($"http://127.0.0.1:{port}/api/evUser?auth=abc",
                new StringContent("name=x", Encoding.UTF8, "application/x-www-form-urlencoded"));

            // WaitAsync caps the wait at 5 s, so a request that never arrives fails the test
            // instead of hanging it.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5));
            var request = HttpRequest.CreateFrom(context.Request);
            // Path keeps the query string, and ContentLength 6 is the byte count of "name=x" in
            // UTF-8.
            Assert.Equal("/api/evUser?auth=abc", request.Path);
            Assert.Equal("application/x-www-form-urlencoded", request.Mime);
            Assert.Equal(Zenvibex.Charging.ChargePoint.Common.Http.HttpMethod.Post, request.Method);
            Assert.Equal(6, request.ContentLength);
            Assert.Equal("name=x", request.ReadContentAsString());

            await new HttpResponse { Status = HttpStatus.BadRequest, Mime = "application/json", Content = Encoding.UTF8.GetBytes("{\"errorCode\":1}") }
                .WriteTo(context.Response);
            // Closing the response ends it on the wire, which lets the client's pending PostAsync
            // finish with status 400 and the JSON body.
            context.Response.Close();

            var response = await call;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("{\"errorCode\":1}", await response.Content.ReadAsStringAsync());
        }
    }
}
