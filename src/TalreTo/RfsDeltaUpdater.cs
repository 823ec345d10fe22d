/*
 * Brings a local archive to the manifest's content in two calls. PrepareAsync downloads and
 * hash-checks a JSON block index and indexes the current target to find blocks it already holds.
 * It also checks a leftover temp file for finished blocks, then returns a plan with the byte count
 * still to fetch. ApplyPreparedAsync fills the temp file block by block in index order. It leaves
 * resumed blocks as they are, copies local blocks from the target, and fetches runs of missing
 * blocks with range requests. Every block it writes must match its hash first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalreTo
{
    /// <summary>
    /// Updates an .rfs archive block by block: blocks the local archive already holds are copied,
    /// blocks left by an interrupted run are kept, and only the rest is fetched with range
    /// requests. Any mismatch throws, and the caller then downloads the whole file.
    /// </summary>
    public static class RfsDeltaUpdater
    {
        // An index at the 250000-record cap is about 25 MB of JSON.
        const long MaxIndexSize = 64L * 1024 * 1024;
        /// <summary>
        /// A single range request is capped at 16 MiB, so a long run of missing blocks is split
        /// over several requests.
        /// </summary>
        const long MaxRequestSize = 16L * 1024 * 1024;
        /// <summary>
        /// 120000 ms serves as the connect, read-write and per-read idle timeout.
        /// </summary>
        const int RequestTimeout = 120000;

        public static async Task<RfsDeltaPlan> PrepareAsync(ManifestFile file, string target,
            string temp, string indexUrl, Action<string> report)
        {
            string name = Path.GetFileName(target);
            // Dashes and surrounding whitespace are removed so the manifest hash can be compared
            // with the plain hex computed below.
            string indexHash = (file.DeltaIndexSha256 ?? "").Replace("-", "").Trim();
            // These checks run before anything is downloaded. The 64 MiB bound also makes the int
            // cast of the size below safe from overflow.
            if (file.DeltaIndexSize <= 0 || file.DeltaIndexSize > MaxIndexSize || !RfsDeltaIndexer.IsHash(indexHash))
                throw new InvalidDataException("Invalid delta index entry.");
            report("Загрузка индекса: " + name);
            byte[] data = await DownloadIndexAsync(indexUrl, (int)file.DeltaIndexSize);
            using (SHA256 sha = SHA256.Create())
                if (!RfsDeltaIndexer.Hex(sha.ComputeHash(data)).Equals(indexHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Delta index hash mismatch.");
            // MaxJsonLength is raised because the serializer's default limit is far below the
            // allowed index size.
            RfsDeltaIndex wanted = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Deserialize<RfsDeltaIndex>(Encoding.UTF8.GetString(data));
            // The index is validated against the manifest's file size and whole-file hash before
            // any block is used.
            RfsDeltaIndexer.Validate(wanted, file.Size, (file.Sha256 ?? "").Replace("-", "").Trim());

            report("Анализ архива: " + name);
            // Only the first local block with a given hash is kept, since any copy gives the same
            // bytes. Local blocks whose hash the new index lacks are never recorded.
            var wantedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RfsDeltaBlock block in wanted.Blocks) wantedHashes.Add(block.Sha256);
            var available = new Dictionary<string, RfsDeltaBlock>(StringComparer.OrdinalIgnoreCase);
            foreach (RfsDeltaBlock block in RfsDeltaIndexer.Create(target).Blocks)
                if (wantedHashes.Contains(block.Sha256) && !available.ContainsKey(block.Sha256))
                    available[block.Sha256] = block;

            var plan = new RfsDeltaPlan
            {
                Wanted = wanted,
                Available = available,
                ResumeReady = new bool[wanted.Blocks.Count],
                IndexBytes = data.Length
            };
            // A temp file from an interrupted run is either preallocated to the full size (block
            // patching) or a prefix (full download). Only blocks that would otherwise be fetched
            // are checked there, and only if they lie wholly inside it.
            FileInfo partial = new FileInfo(temp);
            // A temp file longer than the target size is not checked for resumable blocks;
            // ApplyPreparedAsync later truncates it with SetLength.
            if (partial.Exists && partial.Length <= file.Size)
            {
                report("Проверка прерванной загрузки: " + name);
                using (var input = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[RfsDeltaIndexer.MaxBlockSize];
                    for (int i = 0; i < wanted.Blocks.Count; i++)
                    {
                        RfsDeltaBlock block = wanted.Blocks[i];
                        // Locally available blocks are skipped because they will be copied anyway.
                        // A block reaching past the end of a prefix-sized temp file cannot be
                        // complete: with a 10 MB prefix, a 1 MB block at 9.5 MB is skipped.
                        if (available.ContainsKey(block.Sha256) || block.Offset + block.Length > input.Length) continue;
                        input.Position = block.Offset;
                        RfsDeltaIndexer.ReadExactly(input, buffer, block.Length);
                        // A block counts as resumable only if its bytes in the temp file hash to
                        // the index value. Zero-filled preallocated space or stale data fails this
                        // check.
                        plan.ResumeReady[i] = RfsDeltaIndexer.Hex(sha.ComputeHash(buffer, 0, block.Length))
                            .Equals(block.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            // Only blocks that are neither resumed nor available locally count, and the sum
            // becomes the total for download progress.
            long download = 0;
            for (int i = 0; i < wanted.Blocks.Count; i++)
                if (!plan.ResumeReady[i] && !available.ContainsKey(wanted.Blocks[i].Sha256))
                    download += wanted.Blocks[i].Length;
            plan.DownloadSize = download;
            return plan;
        }

        public static async Task ApplyPreparedAsync(ManifestFile file, string target, string temp,
            string url, RfsDeltaPlan plan, Action<DeltaProgress> progress, Action<string> log)
        {
            List<RfsDeltaBlock> blocks = plan.Wanted.Blocks;
            var result = new DeltaResult();
            var status = new DeltaProgress { Total = file.Size, DownloadTotal = plan.DownloadSize };
            var clock = Stopwatch.StartNew();
            // Starting at -1000 lets the first non-final report pass the 100 ms gap at once.
            long last = -1000;
            Action<bool> notify = final =>
            {
                // Archives with many small entries have many blocks, so reports are spaced at
                // least 100 ms apart, plus one at the end.
                if (progress == null || !final && clock.ElapsedMilliseconds - last < 100) return;
                last = clock.ElapsedMilliseconds;
                // A fresh copy is handed out each time, so the receiver keeps a snapshot that
                // later updates to status do not change.
                progress(new DeltaProgress
                {
                    Completed = status.Completed, Total = status.Total, Downloaded = status.Downloaded,
                    DownloadCompleted = status.DownloadCompleted, DownloadTotal = status.DownloadTotal
                });
            };
            // One buffer of the maximum block size is shared by copying, downloading and hashing;
            // write hashes and stores its first block.Length bytes.
            byte[] buffer = new byte[RfsDeltaIndexer.MaxBlockSize];
            using (var output = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var source = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // OpenOrCreate keeps the blocks marked ResumeReady; every other block is written below.
                output.SetLength(file.Size);
                // Every copied or downloaded block is hashed before it reaches the temp file, so a
                // wrong local copy or a corrupt range throws there.
                Action<RfsDeltaBlock> write = block =>
                {
                    if (!RfsDeltaIndexer.Hex(sha.ComputeHash(buffer, 0, block.Length)).Equals(block.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Delta block hash mismatch at " + block.Offset + ".");
                    output.Position = block.Offset;
                    output.Write(buffer, 0, block.Length);
                    status.Completed += block.Length;
                };
                notify(false);
                int i = 0;
                while (i < blocks.Count)
                {
                    RfsDeltaBlock block = blocks[i];
                    RfsDeltaBlock local;
                    // A resumed block is only counted; its bytes are already in place in the temp
                    // file.
                    if (plan.ResumeReady[i])
                    {
                        result.Resumed += block.Length;
                        status.Completed += block.Length;
                        i++;
                    }
                    else if (plan.Available.TryGetValue(block.Sha256, out local))
                    {
                        // The index entry and the local block must agree on length as well as hash
                        // before bytes are copied.
                        if (local.Length != block.Length) throw new InvalidDataException("Local block length mismatch.");
                        source.Position = local.Offset;
                        RfsDeltaIndexer.ReadExactly(source, buffer, block.Length);
                        write(block);
                        result.Reused += block.Length;
                        i++;
                    }
                    else
                    {
                        // Adjacent missing blocks share one range request up to MaxRequestSize.
                        int end = i + 1;
                        long length = block.Length;
                        // The first missing block is always included, whatever its size. Example:
                        // three adjacent missing 6 MiB blocks give one 12 MiB request for the
                        // first two, because adding the third would reach 18 MiB; the third starts
                        // the next request.
                        while (end < blocks.Count && !plan.ResumeReady[end] &&
                            !plan.Available.ContainsKey(blocks[end].Sha256) &&
                            length + blocks[end].Length <= MaxRequestSize)
                            length += blocks[end++].Length;
                        result.Requests++;
                        // The range starts at the first block's offset, and the callback reads the
                        // blocks one after another. This requires the blocks of a run to lie back
                        // to back in the file.
                        await FetchAsync(url, block.Offset, length, file.Size, async (request, input) =>
                        {
                            // The callback advances the outer index i itself, so when the request
                            // ends, i already points past the last block fetched.
                            for (; i < end; i++)
                            {
                                int done = 0;
                                while (done < blocks[i].Length)
                                {
                                    int read = await ReadAsync(request, input, buffer, done, blocks[i].Length - done);
                                    if (read == 0) throw new EndOfStreamException("Range response ended early.");
                                    done += read;
                                    // Downloaded counts raw bytes as they arrive.
                                    // DownloadCompleted grows only after a whole block has passed
                                    // its hash check.
                                    status.Downloaded += read;
                                }
                                write(blocks[i]);
                                result.Downloaded += blocks[i].Length;
                                status.DownloadCompleted += blocks[i].Length;
                                notify(false);
                            }
                        });
                    }
                    notify(false);
                }
                // The temp file is flushed before the streams close, so every written block is on
                // disk before the final report and the log line.
                output.Flush();
            }
            notify(true);
            if (log != null)
                log("DELTA " + Path.GetFileName(target) + ": downloaded=" + result.Downloaded +
                    ", reused=" + result.Reused + ", resumed=" + result.Resumed +
                    ", requests=" + result.Requests + ", index=" + plan.IndexBytes);
        }

        static async Task<byte[]> DownloadIndexAsync(string url, int size)
        {
            byte[] data = new byte[size];
            int done = 0;
            // Offset -1 asks for the whole file with a 200 answer; the fileSize argument plays no
            // part in that mode.
            await FetchAsync(url, -1, size, 0, async (request, input) =>
            {
                // One byte of room beyond the announced size detects an index that is longer.
                byte[] extra = new byte[1];
                while (done < size)
                {
                    int read = await ReadAsync(request, input, data, done, size - done);
                    if (read == 0) throw new EndOfStreamException("Delta index ended early.");
                    done += read;
                }
                // After exactly size bytes, any further byte means the served index differs from
                // what the manifest announced.
                if (await ReadAsync(request, input, extra, 0, 1) != 0)
                    throw new InvalidDataException("Delta index is longer than announced.");
            });
            return data;
        }

        /// <summary>
        /// Requests the whole url (offset -1, answer 200) or the range [offset, offset + length)
        /// of a file of fileSize bytes (answer 206 with that exact Content-Range), then hands the
        /// body to read.
        /// </summary>
        static async Task FetchAsync(string url, long offset, long length, long fileSize,
            Func<HttpWebRequest, Stream, Task> read)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;
            request.UserAgent = "AlvoNexLauncher/1.5";
            // Compression is disabled and the identity encoding requested, so the body bytes and
            // Content-Length match the byte range exactly.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            // The range end is inclusive: offset 100 with length 50 asks for bytes 100-149.
            if (offset >= 0) request.AddRange(offset, offset + length - 1);
            // The Timeout property does not apply to GetResponseAsync, so this token aborts the
            // request if no response arrives within 120 s. CancelAfter(Infinite) disarms it once
            // the response is in.
            using (var connectTimeout = new CancellationTokenSource(RequestTimeout))
            using (connectTimeout.Token.Register(request.Abort, false))
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                connectTimeout.CancelAfter(Timeout.Infinite);
                if (response.StatusCode != (offset >= 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK))
                    throw new InvalidDataException("Unexpected response " + (int)response.StatusCode + ".");
                // An https request redirected to plain http is refused, as in DownloadFileAsync.
                if (new Uri(url).Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                    !response.ResponseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Redirect to http refused.");
                // A missing Content-Length (-1) is accepted; the callers' read loops then detect a
                // body that ends early.
                if (response.ContentLength >= 0 && response.ContentLength != length)
                    throw new InvalidDataException("Unexpected response length.");
                // For example, offset 0 and length 1048576 of a 5000000-byte file must come back
                // as exactly "bytes 0-1048575/5000000".
                if (offset >= 0 && !string.Equals((response.Headers[HttpResponseHeader.ContentRange] ?? "").Trim(),
                    "bytes " + offset + "-" + (offset + length - 1) + "/" + fileSize, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unexpected Content-Range.");
                using (var input = response.GetResponseStream())
                    await read(request, input);
            }
        }

        /// <summary>
        /// The request timeouts do not cover asynchronous reads, so each read aborts the request
        /// after 120 s without data.
        /// </summary>
        static async Task<int> ReadAsync(HttpWebRequest request, Stream input, byte[] buffer, int offset, int count)
        {
            // Each read starts its own 120 s timer, so only a single stalled read aborts the
            // request, not a slow but steady transfer.
            using (var idleTimeout = new CancellationTokenSource(RequestTimeout))
            using (idleTimeout.Token.Register(request.Abort, false))
                return await input.ReadAsync(buffer, offset, count);
        }
    }
}
