using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TalreTo;
using Xunit;

namespace AlvoNex.Tests
{
    public sealed class ClientUpdateTests : IDisposable
    {
        /// <summary>
        /// A fixed seed makes the content repeatable between runs. Callers lock it because Random
        /// is not thread-safe.
        /// </summary>
        static readonly Random Rng = new Random(7);
        readonly string dir = Path.Combine(Path.GetTempPath(), "client-update-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener listener = new HttpListener();
        readonly string baseUrl;
        readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        readonly List<KeyValuePair<string, long>> hits = new List<KeyValuePair<string, long>>();
        readonly List<string> log = new List<string>();
        readonly List<UpdateStatus> statuses = new List<UpdateStatus>();

        public ClientUpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "game"));
            // Port 0 lets the OS choose a free port, which is released before HttpListener binds
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(dir, true);
        }

        // Serves files and single "bytes=a-b" ranges, recording each request's path and body size.
        async Task Serve()
        {
            // Runs until Dispose closes the listener. GetContextAsync then throws and the loop
            // returns.
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                string path = c.Request.Url.AbsolutePath.Substring(1);
                byte[] data;
                lock (served) served.TryGetValue(path, out data);
                if (data == null) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                long from = 0, to = data.Length - 1;
                string range = c.Request.Headers["Range"];
                if (range != null)
                {
                    // Substring(6) drops "bytes=". Only a single "a-b" range is parsed, which is
                    // the form AddRange sends.
                    string[] parts = range.Substring(6).Split('-');
                    from = long.Parse(parts[0]); to = long.Parse(parts[1]);
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                }
                // Records bytes actually sent, so Served sums the body sizes per path.
                lock (hits) hits.Add(new KeyValuePair<string, long>(path, to - from + 1));
                c.Response.ContentLength64 = to - from + 1;
                c.Response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
                c.Response.Close();
            }
        }

        static byte[] Bytes(int n) { var b = new byte[n]; lock (Rng) Rng.NextBytes(b); return b; }
        static string Hex(byte[] data) { using (var sha = SHA256.Create()) return RfsDeltaIndexer.Hex(sha.ComputeHash(data)); }
        string Game(string relative) { return Path.Combine(dir, "game", relative); }
        long Served(string path) { lock (hits) return hits.Where(h => h.Key == path).Sum(h => h.Value); }

        ManifestFile Publish(string path, byte[] data, bool index = false)
        {
            // Keys carry "files/" because Run uses BaseUrl + "files".
            lock (served) served["files/" + path] = data;
            var file = new ManifestFile { Path = path, Size = data.Length, Sha256 = Hex(data) };
            if (!index) return file;
            // The index is built by the same indexer from a copy of the new data, so its announced
            // size and hash match what is served.
            string copy = Path.Combine(dir, "index-source");
            File.WriteAllBytes(copy, data);
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(RfsDeltaIndexer.Create(copy)));
            lock (served) served["files/" + path + ".delta-index.json"] = json;
            file.DeltaIndexPath = path + ".delta-index.json";
            file.DeltaIndexSize = json.Length;
            file.DeltaIndexSha256 = Hex(json);
            return file;
        }

        Task Run(bool full, params ManifestFile[] files)
        {
            return ClientFileUpdater.ApplyAsync(new UpdateManifest { Version = "1", BaseUrl = baseUrl + "files", Files = files.ToList() },
                Game(""), s => { lock (statuses) statuses.Add(s); }, l => { lock (log) log.Add(l); }, full);
        }

        // A stored (uncompressed) ZIP with entries e0, e1, ...; same-sized entries keep every offset.
        static byte[] Zip(params byte[][] entries)
        {
            var body = new MemoryStream(); var w = new BinaryWriter(body);
            var dir = new MemoryStream(); var d = new BinaryWriter(dir);
            for (int i = 0; i < entries.Length; i++)
            {
                byte[] name = Encoding.ASCII.GetBytes("e" + i), data = entries[i];
                // Standard CRC-32: reflected polynomial 0xEDB88320, initial value ~0, final
                // complement. The mask is all ones when the low bit is set.
                uint crc = ~0u;
                foreach (byte b in data) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
                int offset = (int)body.Position;
                // The local header is 30 bytes plus the two-byte name, so each entry block is 32 +
                // data. Method 0 means stored.
                w.Write(0x04034b50); w.Write((short)20); w.Write(0); w.Write(0); w.Write(~crc); w.Write(data.Length); w.Write(data.Length);
                w.Write((short)name.Length); w.Write((short)0); w.Write(name); w.Write(data);
                // Each central entry is 46 bytes plus the name, 48 in all. Three entries plus the
                // 22-byte end record give 166.
                d.Write(0x02014b50); d.Write(0x00140014); d.Write(0); d.Write(0); d.Write(~crc); d.Write(data.Length); d.Write(data.Length);
                d.Write((short)name.Length); d.Write(0); d.Write(0); d.Write(0); d.Write(offset); d.Write(name);
            }
            int start = (int)body.Position;
            w.Write(dir.ToArray());
            w.Write(0x06054b50); w.Write(0); w.Write((short)entries.Length); w.Write((short)entries.Length);
            w.Write((int)dir.Length); w.Write(start); w.Write((short)0);
            return body.ToArray();
        }

        [Fact]
        public async Task InstallsIntoEmptyFolder()
        {
            byte[] a = Bytes(200000), b = Bytes(200000);
            // A hash with spaces around it is taken trimmed, as the scan takes it.
            ManifestFile first = Publish("a.txt", a);
            // Padding the hash checks that the updater trims it.
            first.Sha256 = " " + first.Sha256 + " ";
            await Run(true, first, Publish("sub/b.bin", b));
            Assert.Equal(a, File.ReadAllBytes(Game("a.txt")));
            Assert.Equal(b, File.ReadAllBytes(Game(Path.Combine("sub", "b.bin"))));
            Assert.True(File.Exists(Game(".reforge-update-v1.json")));
            // Both files are fetched whole and nothing is reused: 200000 + 200000.
            Assert.Equal(400000, Served("files/a.txt") + Served("files/sub/b.bin"));
            List<double> percents = statuses.Select(s => s.Percent).ToList();
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Contains(percents, p => p > 0 && p < 100);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public async Task CheckKeepsIntactFilesRestoresDamagedAndRejectsBadDownload()
        {
            var files = new[] { Publish("a.txt", Bytes(1000)), Publish("b.txt", Bytes(1000)), Publish("c.txt", Bytes(1000)) };
            await Run(true, files);
            // Cleared so that only the second run's requests are counted.
            lock (hits) hits.Clear();
            File.WriteAllBytes(Game("b.txt"), Bytes(1000));
            File.Delete(Game("c.txt"));
            await Run(true, files);
            // The intact a.txt is not requested again.
            Assert.Equal(new[] { "files/b.txt", "files/c.txt" }, hits.Select(h => h.Key).OrderBy(k => k));
            Assert.Equal(served["files/b.txt"], File.ReadAllBytes(Game("b.txt")));
            Assert.Equal(served["files/c.txt"], File.ReadAllBytes(Game("c.txt")));

            byte[] old = Bytes(1000);
            File.WriteAllBytes(Game("a.txt"), old);
            // The server now serves content that no longer matches the manifest hash, so the
            // download must fail its check.
            lock (served) served["files/a.txt"] = Bytes(1000);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Run(true, files));
            Assert.Equal("Контрольная сумма не совпала: a.txt", error.Message);
            // The failed download leaves the existing file in place.
            Assert.Equal(old, File.ReadAllBytes(Game("a.txt")));
        }

        // Entry blocks are 32 + 50000 bytes; the central directory with its end record is 166.
        // The last entry changes, so its block and the directory are adjacent: one range request.
        [Theory]
        [InlineData("delta", 50198, "downloaded=50198, reused=100064, resumed=0, requests=1")]
        [InlineData("resume", 166, "downloaded=166, reused=100064, resumed=50032, requests=1")]
        [InlineData("bad index", 150262, null)]
        public async Task UpdatesArchiveByBlocks(string mode, long fetched, string summary)
        {
            // The new archive is 150096 bytes of entries plus 166 of directory, 150262 in all. The
            // first two entry blocks (2 × 50032 = 100064) are reused locally.
            byte[] e0 = Bytes(50000), e1 = Bytes(50000);
            byte[] next = Zip(e0, e1, Bytes(50000));
            File.WriteAllBytes(Game("data.rfs"), Zip(e0, e1, Bytes(50000)));
            ManifestFile file = Publish("data.rfs", next, true);
            // A wrong announced index hash makes planning fail, so the whole 150262 bytes are
            // fetched.
            if (mode == "bad index") file.DeltaIndexSha256 = new string('0', 64);
            // An interrupted run left the new archive up to, but not including, its directory.
            if (mode == "resume") File.WriteAllBytes(Game("data.rfs.download"), next.Take(next.Length - 100).ToArray());
            await Run(true, file);
            Assert.Equal(next, File.ReadAllBytes(Game("data.rfs")));
            Assert.Equal(fetched, Served("files/data.rfs"));
            if (summary == null) Assert.Contains("DELTA_PLAN_FALLBACK data.rfs: InvalidDataException", log);
            else Assert.Contains(log, l => l.StartsWith("DELTA data.rfs: " + summary));
        }

        [Fact]
        public async Task QuickCheckTrustsStateFile()
        {
            var files = new[] { Publish("data.rfs", Zip(Bytes(5000), Bytes(5000)), true), Publish("a.txt", Bytes(100)) };
            await Run(true, files);
            lock (hits) hits.Clear();
            await Run(false, files);
            // The second quick run hashes nothing and sends no request, because both files are
            // taken from the state file.
            Assert.Contains("UPDATE_SCAN hashed=0, cached=2, migrated=0, full=False", log);
            Assert.Empty(hits);
        }

        [Fact]
        public void ProgressSpansFilesAndGrowsOnFallback()
        {
            // The total of 300 grows by 300 when b's 200 bytes become a full 500: 100 + 250 = 350
            // of 600. The text shows b's own 250 of 500, which is 50%.
            var progress = new TransferProgress(300);
            progress.BeginFile(100);
            Assert.Equal(100.0 * 50 / 300, progress.Status("Загрузка", "a", 50, 100).Percent, 6);
            progress.CompleteFile();
            progress.BeginFile(200);
            progress.FallBackToFull(500);
            UpdateStatus status = progress.Status("Загрузка", "b.rfs", 250, 500);
            Assert.Equal(100.0 * 350 / 600, status.Percent, 6);
            Assert.Equal("Загрузка: b.rfs — 50%", status.Text);
            Assert.Equal("350 Б из 600 Б", status.Detail);
            Assert.Equal("25% (1 Б из 4 Б)", TransferProgress.PercentText(1, 4, true));
        }

        /// <summary>
        /// Units are Russian with a decimal comma: 1536 bytes is 1,5 КБ.
        /// </summary>
        [Theory]
        [InlineData(512, "512 Б")]
        [InlineData(1536, "1,5 КБ")]
        [InlineData(3L << 20, "3,0 МБ")]
        [InlineData(5L << 30, "5,0 ГБ")]
        public void FormatsBytesInRussianUnits(long bytes, string text)
        {
            Assert.Equal(text, TransferProgress.FormatBytes(bytes));
        }
    }
}
