/*
 * Downloads and verifies the game client files listed in an update manifest, and keeps an
 * anti-cheat lease alive for a running game process. ClientFileUpdater holds a lock file in the
 * game directory while it works. It checks each manifest entry against saved stamps or a fresh
 * SHA-256, then plans a block delta for existing .rfs archives or a full download for everything
 * else. Each result is verified in a temp file and swapped in, and the new stamps are saved
 * through ClientUpdateState. GuardLeaseClient repeats a server challenge, a proof from the local
 * guard service over a named pipe, and a report for as long as the game process with the given id
 * and start time is alive.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalreTo
{
    public static class ClientFileUpdater
    {
        /// <summary>
        /// Overload with full verification: every existing file of the right size is rehashed, and
        /// neither the stamp cache nor legacy archive migration is used.
        /// </summary>
        public static async Task ApplyAsync(UpdateManifest manifest,
            string gameDir, Action<UpdateStatus> report, Action<string> log)
        {
            await ApplyAsync(manifest, gameDir, report, log, true);
        }

        /// <summary>
        /// Making gameDir absolute here means SafeTarget, the state path and the lock path all
        /// compare in the same form. previous only has an effect when fullVerification is false and
        /// no state file exists yet.
        /// </summary>
        public static async Task ApplyAsync(UpdateManifest manifest,
            string gameDir, Action<UpdateStatus> report, Action<string> log,
            bool fullVerification, UpdateManifest previous = null)
        {
            if (manifest == null || manifest.Files == null)
                throw new InvalidDataException("Некорректный манифест обновления.");
            // ServicePointManager.SecurityProtocol is process-wide, so this also affects every
            // later HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(gameDir);
            gameDir = Path.GetFullPath(gameDir);
            // With FileShare.None, a second updater on the same directory fails with an
            // IOException instead of interleaving with this one. The lock lasts until
            // ApplyLockedAsync finishes, and the lock file is not deleted afterwards.
            using (new FileStream(Path.Combine(gameDir, ClientUpdateState.LockName),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                await ApplyLockedAsync(manifest, gameDir, report, log, fullVerification, previous);
        }

        static async Task ApplyLockedAsync(UpdateManifest manifest, string gameDir,
            Action<UpdateStatus> report, Action<string> log,
            bool fullVerification, UpdateManifest previous)
        {
            string statePath = Path.Combine(gameDir, ClientUpdateState.FileName);
            var state = ClientUpdateState.Load(statePath);
            var next = new Dictionary<string, ClientUpdateState.Stamp>(StringComparer.OrdinalIgnoreCase);
            var legacyArchives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // First quick check without a state file: .rfs archives from the previous manifest
            // that are not PreserveExisting are remembered with their hash. An archive whose hash
            // is unchanged in the new manifest can then be accepted without rehashing.
            if (!fullVerification && !File.Exists(statePath) && previous?.Files != null)
                foreach (var file in previous.Files)
                    if (file?.Path != null &&
                        file.Path.EndsWith(".rfs", StringComparison.OrdinalIgnoreCase) &&
                        !file.PreserveExisting)
                        legacyArchives[file.Path.Replace('/', '\\')] = NormalizeHash(file.Sha256);
            // These counters only feed the UPDATE_SCAN log line. hashed counts the files that went
            // through a full SHA-256 pass.
            int cached = 0, migrated = 0, hashed = 0;
            var pending = new List<Pending>();
            // Duplicates are detected after full-path resolution, so "data/a.rfs" and "DATA\a.rfs"
            // count as the same target.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // Entries with a null or blank path are skipped silently rather than treated as
                // errors.
                var relative = (file.Path ?? "").Replace('/', Path.DirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(relative)) continue;
                var target = SafeTarget(gameDir, relative);
                string expectedHash = NormalizeHash(file.Sha256);
                // Duplicate targets, negative sizes, hashes refused by IsHash, and entries that
                // would overwrite the state or lock file all abort the whole update before any
                // download starts.
                if (!paths.Add(target) ||
                    file.Size < 0 || !RfsDeltaIndexer.IsHash(expectedHash) ||
                    target.Equals(statePath, StringComparison.OrdinalIgnoreCase) ||
                    target.Equals(Path.Combine(gameDir, ClientUpdateState.LockName),
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Некорректные данные файла: " + relative);
                // The stamp records length and UTC creation and write ticks together with the
                // expected hash. A null stamp means the file is absent.
                var stamp = ClientUpdateState.Stamp.Read(target, expectedHash);
                bool exists = stamp != null;
                // A PreserveExisting file that already exists is kept whatever its size or hash.
                // It is only downloaded when missing, and it gets no state entry.
                if (exists && file.PreserveExisting) continue;
                // On a size mismatch the hash check is skipped and the file goes straight to the
                // pending list with Exists set.
                if (exists && stamp.Length == file.Size)
                {
                    // The fast paths apply only to quick checks, and never to .exe, .dll or
                    // guard-policy.* files, which are always rehashed.
                    if (!fullVerification && !IsLaunchBinary(relative))
                    {
                        ClientUpdateState.Stamp recorded;
                        // A cache hit needs length, both timestamps and the hash to match. If the
                        // manifest hash changes, for example, stamp.Hash carries the new expected
                        // hash, Matches fails, and the file is rehashed.
                        if (state.TryGetValue(relative, out recorded) && stamp.Matches(recorded))
                        {
                            next[relative] = stamp;
                            ++cached;
                            continue;
                        }
                        string legacyHash;
                        // A legacy hit only counts if the old manifest hash equals the new one,
                        // which shows the archive was not changed by this release.
                        if (legacyArchives.TryGetValue(relative, out legacyHash) &&
                            expectedHash.Equals(legacyHash, StringComparison.OrdinalIgnoreCase))
                        {
                            next[relative] = stamp;
                            ++migrated;
                            continue;
                        }
                    }
                    ++hashed;
                    // After a matching hash, the stamp is read again and compared. A file that was
                    // modified while it was being hashed is therefore not accepted. Either failure
                    // falls through to a download with Exists true.
                    if ((await HashAsync(target, (done, size) => report(new UpdateStatus
                    {
                        Text = "Проверка: " + relative + " — " +
                            TransferProgress.PercentText(done, size, true),
                        Detail = "Определяем объём необходимых загрузок"
                    }))).Equals(expectedHash, StringComparison.OrdinalIgnoreCase) &&
                        stamp.Matches(ClientUpdateState.Stamp.Read(target, expectedHash)))
                    {
                        next[relative] = stamp;
                        continue;
                    }
                }
                // A per-file Url takes precedence. Otherwise the URL is built from BaseUrl, and
                // JoinUrl returns "" for a blank BaseUrl, which the next check turns into an
                // error.
                var url = string.IsNullOrWhiteSpace(file.Url) ? JoinUrl(manifest.BaseUrl, file.Path) : file.Url;
                if (string.IsNullOrWhiteSpace(url))
                    throw new InvalidDataException("Не указан URL файла: " + relative);
                pending.Add(new Pending { File = file, Relative = relative, Target = target, Url = url, Exists = exists });
            }
            long total = 0;
            foreach (var p in pending)
            {
                // A delta is only planned for an existing .rfs archive that has a delta index. A
                // planning failure is logged by exception type only, and the file falls back to a
                // full download.
                if (p.Exists && p.Relative.EndsWith(".rfs", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(p.File.DeltaIndexPath))
                    try
                    {
                        // When planning succeeds, the plan's DownloadSize replaces the file size
                        // in the byte total.
                        p.Delta = await Task.Run(() => RfsDeltaUpdater.PrepareAsync(
                            p.File, p.Target, p.Target + ".download",
                            JoinUrl(manifest.BaseUrl, p.File.DeltaIndexPath),
                            text => report(new UpdateStatus { Text = text, Detail = "Определяем объём необходимых загрузок" })));
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log("DELTA_PLAN_FALLBACK " + p.Relative + ": " + ex.GetType().Name);
                    }
                // checked makes an overflowing sum of sizes throw OverflowException instead of
                // wrapping to a wrong total.
                total = checked(total + (p.Delta == null ? p.File.Size : p.Delta.DownloadSize));
            }
            var progress = new TransferProgress(total);
            if (log != null) log(string.Format("UPDATE_SCAN hashed={0}, cached={1}, migrated={2}, full={3}",
                hashed, cached, migrated, fullVerification));
            if (log != null) log("DOWNLOAD_PLAN files=" + pending.Count + ", bytes=" + total);
            foreach (var p in pending)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p.Target));
                var temp = p.Target + ".download";
                // The file starts with its planned size. If the delta later fails, FallBackToFull
                // switches the expected byte count to the full size.
                progress.BeginFile(p.Delta == null ? p.File.Size : p.Delta.DownloadSize);
                bool usedDelta = false;
                if (p.Delta != null)
                    try
                    {
                        // A plan whose DownloadTotal is 0 fetches no blocks, so the status label
                        // switches from block download to archive assembly.
                        await Task.Run(() => RfsDeltaUpdater.ApplyPreparedAsync(
                            p.File, p.Target, temp, p.Url, p.Delta,
                            status => report(progress.Status(status.DownloadTotal == 0
                                    ? "Сборка архива"
                                    : "Загрузка блоков",
                                p.Relative, status.DownloadCompleted, status.DownloadTotal)), log));
                        usedDelta = true;
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log("DELTA_FALLBACK " + p.Relative + ": " + ex.GetType().Name);
                        progress.FallBackToFull(p.File.Size);
                    }
                // This full download is also the fallback after a failed delta. DownloadFileAsync
                // opens temp with FileMode.Create, so any partial delta output is overwritten.
                if (!usedDelta)
                {
                    await DownloadFileAsync(p.Url, temp, p.File.Size, (done, size) =>
                        report(progress.Status("Загрузка", p.Relative, done, size)));
                    if (log != null) log("FULL " + p.Relative + ": bytes=" + new FileInfo(temp).Length);
                }
                // Reports the file as complete against whichever size applied before the
                // verification hash starts.
                report(progress.Status("Проверка загрузки", p.Relative,
                    p.Delta != null && usedDelta ? p.Delta.DownloadSize : p.File.Size,
                    p.Delta != null && usedDelta ? p.Delta.DownloadSize : p.File.Size));
                // The temp file is hashed against the manifest on both routes, so delta output is
                // verified too. A mismatch aborts the whole update: files already replaced stay in
                // place, and the state is not saved.
                if (!(await HashAsync(temp, null)).Equals(NormalizeHash(p.File.Sha256),
                    StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp); throw new InvalidDataException("Контрольная сумма не совпала: " + p.Relative);
                }
                ReplaceFile(temp, p.Target);
                // The stamp is read after the replacement so it reflects the final file's
                // metadata, which the next quick check compares against.
                next[p.Relative] = ClientUpdateState.Stamp.Read(p.Target, NormalizeHash(p.File.Sha256));
                progress.CompleteFile();
            }
            // Only files accepted or replaced in this run are saved. Entries for files dropped
            // from the manifest, and for kept PreserveExisting files, leave the state.
            ClientUpdateState.Save(statePath, next);
            report(new UpdateStatus
            {
                Text = pending.Count == 0 ? "Клиент актуален" : "Клиент обновлён",
                Detail = fullVerification ? "Проверка завершена" : "",
                Percent = 100
            });
        }

        /// <summary>
        /// Strips dashes and surrounding whitespace, so "AB-CD " becomes "ABCD", and null becomes
        /// "". Case is left as is because callers compare case-insensitively.
        /// </summary>
        static string NormalizeHash(string value)
        {
            return (value ?? "").Replace("-", "").Trim();
        }

        /// <summary>
        /// A matching file is always rehashed during quick checks.
        /// </summary>
        static bool IsLaunchBinary(string path)
        {
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(path).StartsWith("guard-policy.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exists marks a file that was present but failed the checks, which is a precondition for
        /// a delta. A null Delta means a full download.
        /// </summary>
        sealed class Pending
        {
            public ManifestFile File;
            public string Relative;
            public string Target;
            public string Url;
            public bool Exists;
            public RfsDeltaPlan Delta;
        }

        /// <summary>
        /// Streams url to destination and enforces the expected size both from Content-Length and
        /// from the bytes actually received.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string destination,
            long expected, Action<long, long> progress)
        {
            if (expected < 0)
                throw new InvalidDataException("Некорректный размер загрузки.");
            // The awaited calls below are bounded by token sources that call request.Abort after
            // 120 s.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            request.UserAgent = "AlvoNexLauncher/1.5";
            // Compression is turned off so the bytes received can be compared directly with the
            // manifest size.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            using (var connectTimeout = new CancellationTokenSource(120000))
            using (connectTimeout.Token.Register(request.Abort, false))
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                // Stops the connection timer once headers have arrived. From here on, each body
                // read has its own idle timer.
                connectTimeout.CancelAfter(Timeout.Infinite);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new InvalidDataException("Неожиданный ответ загрузки.");
                // Refuses a redirect from an https URL to a non-https one.
                if (new Uri(url).Scheme.Equals(Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase) &&
                    !response.ResponseUri.Scheme.Equals(Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Недопустимое перенаправление загрузки.");
                // A ContentLength of -1 means the length is unknown. In that case only the counted
                // bytes are checked.
                if (response.ContentLength >= 0 && response.ContentLength != expected)
                    throw new InvalidDataException("Размер файла не совпадает с манифестом.");
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(destination, FileMode.Create,
                    FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    // Starting last at -1000 lets the first chunk report immediately. After that,
                    // reports come at most once per 100 ms, plus once when done reaches expected.
                    long done = 0, last = -1000;
                    var clock = Stopwatch.StartNew();
                    if (progress != null) progress(0, expected);
                    while (true)
                    {
                        int read;
                        // Each read gets a fresh 120 s timer. A stalled stream aborts the request,
                        // which makes ReadAsync throw.
                        using (var idleTimeout = new CancellationTokenSource(120000))
                        using (idleTimeout.Token.Register(request.Abort, false))
                            read = await input.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) break;
                        // The overrun is checked before writing, so the file never grows past
                        // expected. For example, with expected 100 and done 90, a read of 20
                        // throws.
                        if (read > expected - done)
                            throw new InvalidDataException("Загруженный файл длиннее манифеста.");
                        await output.WriteAsync(buffer, 0, read);
                        done += read;
                        if (progress != null &&
                            (clock.ElapsedMilliseconds - last >= 100 || done == expected))
                        {
                            last = clock.ElapsedMilliseconds;
                            progress(done, expected);
                        }
                    }
                    // A stream that ends early fails here, and the partial temp file is left for
                    // the next attempt to overwrite.
                    if (done != expected)
                        throw new EndOfStreamException("Загрузка файла прервалась до завершения.");
                    await output.FlushAsync();
                    if (progress != null) progress(done, expected);
                }
            }
        }

        /// <summary>
        /// Reads in 1 MiB blocks on a pool thread and returns hex from RfsDeltaIndexer.Hex.
        /// Progress is throttled to 100 ms, with a final report at full length.
        /// </summary>
        static Task<string> HashAsync(string path, Action<long, long> progress)
        {
            return Task.Run(() =>
            {
                using (var input = File.OpenRead(path))
                using (var hash = SHA256.Create())
                {
                    var buffer = new byte[1024 * 1024];
                    long last = -1000;
                    var clock = Stopwatch.StartNew();
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        hash.TransformBlock(buffer, 0, read, buffer, 0);
                        if (progress != null && clock.ElapsedMilliseconds - last >= 100)
                        {
                            last = clock.ElapsedMilliseconds;
                            progress(input.Position, input.Length);
                        }
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    if (progress != null) progress(input.Length, input.Length);
                    return RfsDeltaIndexer.Hex(hash.Hash);
                }
            });
        }

        /// <summary>
        /// The prefix keeps a trailing separator, so a root of C:\Game does not admit C:\Game2\x.
        /// ".." segments are resolved by GetFullPath before the check.
        /// </summary>
        static string SafeTarget(string root, string relative)
        {
            var target = Path.GetFullPath(Path.Combine(root, relative));
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Недопустимый путь в манифесте.");
            return target;
        }

        static string JoinUrl(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(root)) return "";
            return root.TrimEnd('/') + "/" + (path ?? "").Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// An existing target is replaced with its previous copy kept as target.old, and any
        /// earlier .old is deleted first. A new target is simply moved into place.
        /// </summary>
        static void ReplaceFile(string temp, string target)
        {
            if (File.Exists(target))
            {
                var old = target + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Replace(temp, target, old);
            }
            else File.Move(temp, target);
        }
    }

    /// <summary>
    /// Saves per-file stamps as JSON keyed by the manifest-relative path, compared
    /// case-insensitively.
    /// </summary>
    static class ClientUpdateState
    {
        internal const string FileName = ".reforge-update-v1.json";
        internal const string LockName = ".reforge-update.lock";

        /// <summary>
        /// Hash is the manifest hash the file was verified against. It is not computed from the
        /// file here.
        /// </summary>
        internal sealed class Stamp
        {
            public string Hash { get; set; }
            public long Length { get; set; }
            public long Modified { get; set; }
            public long Created { get; set; }

            internal static Stamp Read(string path, string hash)
            {
                var file = new FileInfo(path);
                if (!file.Exists) return null;
                return new Stamp
                {
                    Hash = hash,
                    Length = file.Length,
                    Modified = file.LastWriteTimeUtc.Ticks,
                    Created = file.CreationTimeUtc.Ticks
                };
            }

            internal bool Matches(Stamp other)
            {
                return other != null && Length == other.Length &&
                    Modified == other.Modified && Created == other.Created &&
                    string.Equals(Hash, other.Hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The 4 MiB limit matches the size cap that Load checks before parsing.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        }

        /// <summary>
        /// A missing, oversized, unreadable or malformed state file all yield an empty dictionary,
        /// which makes every file be rehashed. The result is rewrapped so lookups ignore case.
        /// </summary>
        internal static Dictionary<string, Stamp> Load(string path)
        {
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length <= 4 * 1024 * 1024)
                {
                    var loaded = Serializer().Deserialize<Dictionary<string, Stamp>>(File.ReadAllText(path));
                    if (loaded != null)
                        return new Dictionary<string, Stamp>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception exception) when (exception is IOException ||
                exception is UnauthorizedAccessException || exception is ArgumentException ||
                exception is InvalidOperationException) { }
            return new Dictionary<string, Stamp>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes to a uniquely named temp file first, then replaces or moves it, so the state file
        /// is never left half-written. finally removes the temp file if the swap failed.
        /// </summary>
        internal static void Save(string path, Dictionary<string, Stamp> entries)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Serializer().Serialize(entries));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Redirects are off, calls time out after 7 s, and any response body over 4096 bytes makes the
    /// request fail.
    /// </summary>
    static class GuardLeaseClient
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(7),
            MaxResponseContentBufferSize = 4096
        };

        /// <summary>
        /// Response shapes for the challenge and report endpoints. A missing field deserializes as
        /// null or false.
        /// </summary>
        sealed class Challenge { public string Nonce { get; set; } }
        sealed class Acknowledgment { public bool Success { get; set; } }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceStatusEx(IntPtr service, int level, [Out] byte[] status, int size, out int required);
        [DllImport("advapi32.dll")]
        static extern bool CloseServiceHandle(IntPtr handle);

        static bool IsService(Microsoft.Win32.SafeHandles.SafePipeHandle pipe)
        {
            uint serverPid;
            // The pipe's server process must be the running AlvoNexGuard service. Offset 4 of
            // SERVICE_STATUS_PROCESS is the current state, where 4 means running, and offset 28 is
            // the process id. Another process that creates the same pipe name is therefore
            // refused.
            if (!GetNamedPipeServerProcessId(pipe, out serverPid) || serverPid == 0)
                return false;
            // 0x0001 is SC_MANAGER_CONNECT and 0x0004 is SERVICE_QUERY_STATUS, so only status
            // queries are requested.
            var manager = OpenSCManager(null, null, 0x0001);
            if (manager == IntPtr.Zero) return false;
            try
            {
                var service = OpenService(manager, ReforgeGuard.GuardService.ServiceId, 0x0004);
                if (service == IntPtr.Zero) return false;
                try
                {
                    // 36 bytes is the size of SERVICE_STATUS_PROCESS, which info level 0 returns.
                    var status = new byte[36];
                    int required;
                    return QueryServiceStatusEx(service, 0, status, status.Length, out required) &&
                        BitConverter.ToInt32(status, 4) == 4 && BitConverter.ToUInt32(status, 28) == serverPid;
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }

        /// <summary>
        /// Returns null if the pipe server is not the service, if the write or any read takes
        /// longer than 1 s, or if the pipe closes before ReplySize bytes arrive. A failed Connect
        /// throws TimeoutException, which Send catches.
        /// </summary>
        static byte[] RequestProof(byte[] request)
        {
            using (var pipe = new NamedPipeClientStream(".", ReforgeGuard.GuardLeaseWire.Pipe,
                PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                pipe.Connect(1000);
                if (!IsService(pipe.SafePipeHandle)) return null;
                if (!pipe.WriteAsync(request, 0, request.Length).Wait(1000)) return null;
                var response = new byte[ReforgeGuard.GuardLeaseWire.ReplySize];
                int offset = 0;
                while (offset < response.Length)
                {
                    var read = pipe.ReadAsync(response, offset, response.Length - offset);
                    if (!read.Wait(1000) || read.Result == 0) return null;
                    offset += read.Result;
                }
                return response;
            }
        }

        /// <summary>
        /// A non-success status returns default(T), which is null for these classes. Request and
        /// response JSON are capped at 4096 characters.
        /// </summary>
        static async Task<T> Post<T>(Uri address, Dictionary<string, string> body)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
            using (var request = new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json"))
            using (var response = await Http.PostAsync(address, request)
                .ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) return default(T);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return serializer.Deserialize<T>(text);
            }
        }

        /// <summary>
        /// Sends the challenge with the token and requires a 32-byte base64 nonce. It then gets a
        /// pipe proof over the hash, nonce, pid and start ticks and reports everything back. Any
        /// listed exception counts as failure.
        /// </summary>
        static async Task<bool> Send(Uri auth, string token, byte[] hash, int pid, long started)
        {
            try
            {
                var body = new Dictionary<string, string> { { "token", token } };
                var challenge = await Post<Challenge>(new Uri(auth,
                    "/api/v1/anticheat/lease/challenge"), body).ConfigureAwait(false);
                if (string.IsNullOrEmpty(challenge?.Nonce)) return false;
                var nonce = Convert.FromBase64String(challenge.Nonce);
                if (nonce.Length != 32) return false;
                var proof = RequestProof(ReforgeGuard.GuardLeaseWire.Request(hash, nonce, pid, started));
                if (proof == null) return false;
                body["nonce"] = challenge.Nonce;
                body["proof"] = Convert.ToBase64String(proof);
                body["build"] = ReforgeGuard.GuardLeaseWire.BuildId;
                body["pid"] = pid.ToString(CultureInfo.InvariantCulture);
                body["started"] = started.ToString(CultureInfo.InvariantCulture);
                var acknowledgment = await Post<Acknowledgment>(new Uri(auth,
                    "/api/v1/anticheat/lease/report"), body).ConfigureAwait(false);
                return acknowledgment?.Success == true;
            }
            catch (Exception exception) when (exception is IOException||
                exception is HttpRequestException || exception is System.TimeoutException ||
                exception is TaskCanceledException || exception is FormatException ||
                exception is InvalidOperationException || exception is AggregateException ||
                exception is ArgumentException || exception is UnauthorizedAccessException ||
                exception is System.ComponentModel.Win32Exception) { return false; }
        }

        /// <summary>
        /// Returns false right away for a non-https URL or an empty token. Otherwise it loops until
        /// the game process is gone and then returns true.
        /// </summary>
        public static async Task<bool> Maintain(string url, string token, int pid, long started)
        {
            Uri auth;
            if (!Uri.TryCreate(url, UriKind.Absolute, out auth) ||
                auth.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(token)) return false;
            var hash = ReforgeGuard.GuardLeaseWire.TicketHash(token);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // The process is looked up again each round and disposed after the delay.
                using (var game = FindGame(pid, started))
                {
                    if (game == null) return true;
                    var sent = clock.ElapsedMilliseconds;
                    // After a success, the next send starts 10 s after this one began, waiting at
                    // least 1 s. A send that took 3 s waits 7 s; one that took 9.5 s waits 1 s. A
                    // failure retries after 5 s.
                    await Task.Delay(await Send(auth, token, hash, pid, started)
                        .ConfigureAwait(false) ? (int)Math.Max(1000, sent + 10000L -
                            clock.ElapsedMilliseconds) : 5000).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Matching the start ticks as well as the pid stops a reused pid from being taken for the
        /// game. An access error also returns null, which ends the lease loop.
        /// </summary>
        static Process FindGame(int pid, long started)
        {
            Process game = null;
            try
            {
                game = Process.GetProcessById(pid);
                if (!game.HasExited && game.StartTime.ToUniversalTime().Ticks == started)
                    return game;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            if (game != null) game.Dispose();
            return null;
        }
    }
}
