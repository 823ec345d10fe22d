/*
 * Builds and checks a per-block SHA-256 index of a file. Create reads the file once and cuts it
 * into blocks of at most 4 MiB. When ZipBoundaries can parse the file as a single-disk, non-ZIP64
 * archive, block edges also fall on each entry's start and on the central directory. Otherwise the
 * whole file is one segment. Validate applies the same limits to a supplied index and compares it
 * against a known size and hash. The remaining classes only carry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TalreTo
{
    public sealed class RfsDeltaBlock
    {
        public long Offset { get; set; }
        public int Length { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class RfsDeltaIndex
    {
        public int Format { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public List<RfsDeltaBlock> Blocks { get; set; }
    }

    public static class RfsDeltaIndexer
    {
        /// <summary>
        /// Create uses this as its buffer size and Validate rejects longer blocks, so the two must
        /// agree.
        /// </summary>
        public const int MaxBlockSize = 4 * 1024 * 1024;

        public static RfsDeltaIndex Create(string path)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                List<long> boundaries;
                // Only format errors and short reads fall back to one segment; other I/O errors
                // escape. An empty file takes this fallback and gets zero blocks.
                try { boundaries = ZipBoundaries(input); }
                catch (Exception error) when (error is InvalidDataException || error is EndOfStreamException) { boundaries = new List<long> { 0, input.Length }; }
                RfsDeltaIndex index = new RfsDeltaIndex { Format = 1, Size = input.Length, Blocks = new List<RfsDeltaBlock>() };
                byte[] data = new byte[MaxBlockSize];
                // ZipBoundaries leaves the position wherever it stopped, and block offsets are
                // read from the position, so this reset is required.
                input.Position = 0;
                using (SHA256 file = SHA256.Create())
                using (SHA256 blockSha = SHA256.Create())
                {
                    // Each segment is cut into full blocks plus a shorter tail, so no block spans
                    // a boundary; a 10 MiB segment gives 4, 4 and 2 MiB.
                    for (int segment = 0; segment + 1 < boundaries.Count; segment++)
                    {
                        long remaining = boundaries[segment + 1] - boundaries[segment];
                        while (remaining > 0)
                        {
                            long offset = input.Position;
                            int count = (int)Math.Min(remaining, MaxBlockSize);
                            ReadExactly(input, data, count);
                            // Segments run contiguously from 0 to the end, so this yields the hash
                            // of the whole file.
                            file.TransformBlock(data, 0, count, data, 0);
                            index.Blocks.Add(new RfsDeltaBlock { Offset = offset, Length = count, Sha256 = Hex(blockSha.ComputeHash(data, 0, count)) });
                            remaining -= count;
                            // Same cap Validate enforces; checked after adding, so the 250001st
                            // block fails.
                            if (index.Blocks.Count > 250000) throw new InvalidDataException("Too many RFS records.");
                        }
                    }
                    file.TransformFinalBlock(new byte[0], 0, 0);
                    index.Sha256 = Hex(file.Hash);
                }
                return index;
            }
        }

        private static List<long> ZipBoundaries(FileStream stream)
        {
            if (stream.Length < 22) throw new InvalidDataException("Not ZIP.");
            // The 22-byte end record may be followed by a comment of up to 65535 bytes, so it must
            // start within this tail.
            int tailLength = (int)Math.Min(stream.Length, 65535 + 22);
            byte[] tail = new byte[tailLength];
            stream.Position = stream.Length - tailLength;
            ReadExactly(stream, tail, tail.Length);
            int eocd = -1;
            // A signature only counts when its comment length reaches exactly the file end.
            for (int i = tail.Length - 22; i >= 0; i--)
            {
                if (BitConverter.ToUInt32(tail, i) == 0x06054b50 && i + 22 + BitConverter.ToUInt16(tail, i + 20) == tail.Length)
                {
                    eocd = i; break;
                }
            }
            // Non-zero disk numbers mean a multi-disk archive.
            if (eocd < 0 || BitConverter.ToUInt16(tail, eocd + 4) != 0 || BitConverter.ToUInt16(tail, eocd + 6) != 0) throw new InvalidDataException("Unsupported ZIP.");
            int count = BitConverter.ToUInt16(tail, eocd + 10); long dir = BitConverter.ToUInt32(tail, eocd + 16); long dirLength = BitConverter.ToUInt32(tail, eocd + 12);
            // Escape values signal ZIP64. The directory must end where the end record starts: in a
            // 1000-byte file with no comment, eocd is 978, so dir plus its length must be 978.
            if (count == 0xffff || dir == 0xffffffff || dir + dirLength != stream.Length - tailLength + eocd || BitConverter.ToUInt16(tail, eocd + 8) != count) throw new InvalidDataException("Unsupported ZIP directory.");
            // The set keeps edges sorted and unique.
            SortedSet<long> boundaries = new SortedSet<long> { 0, dir, stream.Length };
            stream.Position = dir; byte[] header = new byte[46];
            for (int i = 0; i < count; i++)
            {
                ReadExactly(stream, header, header.Length);
                if (BitConverter.ToUInt32(header, 0) != 0x02014b50 || BitConverter.ToUInt16(header, 34) != 0) throw new InvalidDataException("Invalid ZIP record.");
                long local = BitConverter.ToUInt32(header, 42);
                // Each entry offset must lie before the directory and not repeat; 0 passes because
                // it is already in the set.
                if (local >= dir || !boundaries.Add(local) && local != 0) throw new InvalidDataException("Invalid ZIP offset.");
                // Skips the name, extra field and comment to reach the next header.
                stream.Position += BitConverter.ToUInt16(header, 28) + BitConverter.ToUInt16(header, 30) + BitConverter.ToUInt16(header, 32);
                if (stream.Position > dir + dirLength) throw new InvalidDataException("Invalid ZIP directory length.");
            }
            // The headers must fill the stated directory length exactly.
            if (stream.Position != dir + dirLength) throw new InvalidDataException("Invalid ZIP directory.");
            return new List<long>(boundaries);
        }

        /// <summary>
        /// Loops until length bytes arrive; an early end becomes EndOfStreamException, which Create
        /// treats as not a ZIP.
        /// </summary>
        public static void ReadExactly(Stream stream, byte[] buffer, int length)
        {
            int n = 0;
            while (n < length)
            {
                int r = stream.Read(buffer, n, length - n);
                if (r == 0) throw new EndOfStreamException();
                n += r;
            }
        }

        public static string Hex(byte[] bytes)
        {
            // Gives uppercase hex without separators, 64 characters for a SHA-256.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        public static void Validate(RfsDeltaIndex index, long size, string sha256)
        {
            // Hashes compare case-insensitively, matching IsHash, which accepts either case.
            if (index == null || index.Format != 1 || index.Size != size || !string.Equals(index.Sha256, sha256, StringComparison.OrdinalIgnoreCase) || index.Blocks == null || index.Blocks.Count > 250000) throw new InvalidDataException("Invalid delta index.");
            long expected = 0;
            foreach (RfsDeltaBlock block in index.Blocks)
            {
                // Blocks must be contiguous from 0, each 1 to MaxBlockSize bytes. Comparing
                // against size minus expected keeps the running total from passing size.
                if (block == null || block.Offset != expected || block.Length <= 0 || block.Length > MaxBlockSize || !IsHash(block.Sha256) || block.Length > size - expected) throw new InvalidDataException("Invalid delta block.");
                expected += block.Length;
            }
            // Rejects an index whose blocks stop short of the end.
            if (expected != size) throw new InvalidDataException("Delta index does not cover the file.");
        }
    }

    public sealed class DeltaProgress
    {
        public long Completed { get; set; }
        public long Total { get; set; }
        public long Downloaded { get; set; }
        public long DownloadCompleted { get; set; }
        public long DownloadTotal { get; set; }
    }

    public sealed class DeltaResult
    {
        public long Downloaded { get; set; }
        public long Reused { get; set; }
        public long Resumed { get; set; }
        public int Requests { get; set; }
    }

    public sealed class RfsDeltaPlan
    {
        internal RfsDeltaIndex Wanted;
        internal Dictionary<string, RfsDeltaBlock> Available;
        internal bool[] ResumeReady;
        public long DownloadSize { get; internal set; }
        internal long IndexBytes;
    }
}
