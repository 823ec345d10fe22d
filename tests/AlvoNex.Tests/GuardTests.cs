using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ReforgeGuard;
using Xunit;

namespace AlvoNex.Tests
{
    // Under Mono ProgramFiles is "", so GuardService.Home is relative to each test's own folder.
    public sealed class GuardTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder as the current directory, so the relative Home of one test
        /// never sees receipts left by another.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "guard-" + Guid.NewGuid().ToString("N"));
        readonly string originalDirectory = Environment.CurrentDirectory;

        public GuardTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // The old directory is restored before the folder is deleted, so later tests do not
            // run in a removed directory.
            Environment.CurrentDirectory = originalDirectory;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// BitConverter writes in host byte order. The image assumes little-endian, as PE does.
        /// </summary>
        static void Put(byte[] b, int offset, uint value) => BitConverter.GetBytes(value).CopyTo(b, offset);

        // A PE32 with one section at RVA 0x1000 (file 0x200): anchor bytes at 0x1000-0x10A0, a
        // relocated address at 0x1104, one import whose IAT slot is 0x1200, then the strings.
        static byte[] Image(int indicators)
        {
            var b = new byte[0x800];
            // This converts an RVA to a file offset: the section maps RVA 0x1000 to file 0x200, so
            // RVA 0x1104 lands at 0x304.
            const int s = -0xE00;
            b[0] = (byte)'M'; b[1] = (byte)'Z'; Put(b, 0x3C, 0x40);
            Put(b, 0x40, 0x4550); Put(b, 0x46, 1); Put(b, 0x54, 0xE0); Put(b, 0x58, 0x10B);
            Put(b, 0x74, 0x400000); Put(b, 0x90, 0x2000); Put(b, 0x94, 0x200);
            Put(b, 0xC0, 0x1300); Put(b, 0xE0, 0x1380); Put(b, 0xE4, 12);
            Put(b, 0x140, 0x600); Put(b, 0x144, 0x1000); Put(b, 0x148, 0x600); Put(b, 0x14C, 0x200);
            var noise = new byte[0xA0];
            // The fixed seed gives the same anchor bytes on every call. That lets anchors hashed
            // from Image(0) match Image(n) for any n.
            new Random(7).NextBytes(noise);
            noise.CopyTo(b, 0x1000 + s);
            // 0x401234 is ImageBase 0x400000 plus 0x1234. Canonical must subtract the base and
            // yield 0x1234.
            Put(b, 0x1104 + s, 0x401234); Put(b, 0x1200 + s, 0x1360); Put(b, 0x1280 + s, 0x1360);
            Put(b, 0x1300 + s, 0x1280); Put(b, 0x130C + s, 0x1340); Put(b, 0x1310 + s, 0x1200);
            Put(b, 0x1380 + s, 0x1000); Put(b, 0x1384 + s, 12); Put(b, 0x1388 + s, 0x3104);
            Encoding.ASCII.GetBytes("ReadProcessMemory\0WriteProcessMemory\0OpenProcess\0" +
                string.Concat(Enumerable.Range(0, indicators).Select(i => "IND" + i + "\0"))).CopyTo(b, 0x1400 + s);
            return b;
        }

        /// <summary>
        /// There are 5 anchors with Threshold 5, and 8 indicators with IndicatorThreshold 8. With
        /// anchors, 4 strings are enough and 3 are not. Without anchors, all 8 strings are needed.
        /// </summary>
        [Theory]
        [InlineData(true, 4, "R2BOT_TEST")]
        [InlineData(true, 3, null)]
        [InlineData(false, 8, "R2BOT_TEST")]
        [InlineData(false, 4, null)]
        public void Classify_needs_anchors_and_four_strings_or_all_strings_and_the_api_trio(bool anchors, int strings, string code)
        {
            var pe = new Pe(Image(0));
            var family = new Family
            {
                Code = "R2BOT_TEST", Threshold = 5, IndicatorThreshold = 8,
                Indicators = Enumerable.Range(0, 8).Select(i => "IND" + i).ToArray(),
                Anchors = Enumerable.Range(0, 5).Select(i => (uint)(0x1000 + 32 * i))
                    .Select(rva => new Block { Rva = rva, Length = 32, Hash = Hashing.Bytes(pe.Canonical(rva, 32)) }).ToArray()
            };
            var image = Image(strings);
            // File offset 0x200 is RVA 0x1000, the first anchor's first byte. Flipping it leaves 4
            // of 5 anchors, below Threshold 5.
            if (!anchors) image[0x200] ^= 0xFF;
            Assert.Equal(code, Detection.Match(image, new Policy { Families = new[] { family } }));
        }

        [Fact]
        public void Classify_rejects_a_policy_without_a_valid_signature()
        {
            // The policy files go beside the test assembly, where GuardService reads them, and are
            // deleted in finally so no other test picks them up.
            string policy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guard-policy."), file = Path.Combine(dir, "x.exe");
            File.WriteAllBytes(file, Image(8));
            File.WriteAllText(policy + "json", "{\"Version\":1,\"Families\":[]}");
            // A signature of 384 zero bytes does not verify, so Main exits with 1.
            File.WriteAllBytes(policy + "sig", new byte[384]);
            try { Assert.Equal(1, GuardService.Main(new[] { "--classify", file })); }
            finally { File.Delete(policy + "json"); File.Delete(policy + "sig"); }
        }

        [Fact]
        public void Canonical_bytes_subtract_the_base_and_zero_the_iat()
        {
            var pe = new Pe(Image(0));
            // The range 0x1100 length 0x110 covers the relocated address at offset 4 (RVA 0x1104)
            // and the IAT slot at offset 0x100 (RVA 0x1200).
            var canonical = pe.Canonical(0x1100, 0x110);
            Assert.Equal(new[] { 0x1234u, 0u }, new[] { BitConverter.ToUInt32(canonical, 4), BitConverter.ToUInt32(canonical, 0x100) });
            // The same bytes loaded at another base with a bound import normalise identically.
            var loaded = (byte[])canonical.Clone();
            // This mimics a load at base 0x10000000: the relocation is shifted by that base, and
            // the IAT holds a bound address.
            Put(loaded, 4, 0x10001234); Put(loaded, 0x100, 0x77001000);
            pe.Normalize(loaded, 0x1100, 0x10000000);
            Assert.Equal(canonical, loaded);
        }

        [Theory]
        [InlineData("Block", 1, "MODULE_POLICY_MODE")]
        [InlineData("Audit", 2, "MODULE_POLICY_PIN")]
        [InlineData("Enforce", 0, "MODULE_POLICY_EMPTY")]
        [InlineData("Enforce", 1, null)]
        public void Module_policy_validation(string mode, int pins, string error)
        {
            // Take(pins) gives 0, 1 or 2 pins. The second pin, "abc", is not 64 characters, which
            // triggers MODULE_POLICY_PIN.
            var policy = new ModuleTrustPolicy { Mode = mode, AllowedHashes = new[] { new string('a', 64), "abc" }.Take(pins).ToArray() };
            Assert.Equal(error, Record.Exception(policy.Validate)?.Message);
        }

        [Theory]
        [InlineData("V\u0001", "t.exe", "Application", 64, "MEMORY_WRITER_PUBLISHERS")]
        [InlineData("V", "bin/t.exe", "Application", 64, "MEMORY_WRITER_RULE")]
        [InlineData("V", "t.exe", "Anywhere", 64, "MEMORY_WRITER_RULE")]
        [InlineData("V", "t.exe", "Application", 63, "MEMORY_WRITER_RULE")]
        [InlineData("V", "t.exe", "WindowsSystem", 64, null)]
        public void Memory_writer_policy_validation(string publisher, string file, string location, int pin, string error)
        {
            // Each case spoils one field of an otherwise valid rule: a control character, a path
            // with a folder, an unknown location, or a 63-character pin.
            var policy = new MemoryWriterPolicy { AllowedPublishers = new[] { publisher }, AllowedPrograms = new[] { new MemoryWriterRule
                { Publisher = "V", FileNames = new[] { file }, Location = location, RootCertificates = new[] { new string('f', pin) } } } };
            Assert.Equal(error, Record.Exception(policy.Validate)?.Message);
        }

        [Theory]
        [InlineData("reviewed", "Approved", "REVIEWED_HASH")]
        [InlineData("empty", "Unknown", "FILE_SIZE")]
        [InlineData("missing", "Unknown", "FILE_UNAVAILABLE")]
        public void Memory_writer_trust_decides_before_reading_a_signature(string kind, string decision, string reason)
        {
            var path = Path.Combine(dir, "writer.exe");
            if (kind != "missing") File.WriteAllBytes(path, kind == "empty" ? new byte[0] : Image(0));
            // The reviewed hash is passed in upper case. The policy is empty, so every decision
            // here comes from the hash list or the file itself.
            var result = new MemoryWriterTrust(new MemoryWriterPolicy(), new[] { Hashing.Bytes(Image(0)).ToUpperInvariant() }).Check(path);
            Assert.Equal(new[] { decision, reason }, new[] { result.Decision, result.Reason });
        }

        /// <summary>
        /// ProcessPath is absolute and its file name equals ProcessName.
        /// Receipt_refuses_invalid_evidence breaks one of these fields at a time.
        /// </summary>
        static ProgramEvidence Evidence(string hash) => new ProgramEvidence
        {
            ProtectedPid = 77, ProtectedStartedTicks = Started, OwnerPid = 4242, OwnerStartedTicks = Started - 5,
            ProcessPath = Path.Combine(Path.GetTempPath(), "writer.exe"), ProcessName = "writer.exe", ProcessHash = hash,
            SignatureStatus = unchecked((int)0x800B0100), Decision = "Denied", Reason = "UNSIGNED_IMAGE",
            ObservedUtc = DateTime.UtcNow.ToString("o"), AccessMask = 0x38
        };

        [Fact]
        public void Receipts_and_reports_keep_the_first_until_acknowledged()
        {
            Assert.True(ProgramEvidenceReceipt.Store(Evidence(new string('a', 64))));
            // The second Store still returns true, but Read keeps returning the first evidence
            // until it is acknowledged.
            Assert.True(ProgramEvidenceReceipt.Store(Evidence(new string('b', 64))));
            var read = ProgramEvidenceReceipt.Read(77, Started);
            Assert.Equal(new object[] { new string('a', 64), 0x38u }, new object[] { read.ProcessHash, read.AccessMask });
            ProgramEvidenceReceipt.Acknowledge(77, Started);
            Assert.Null(ProgramEvidenceReceipt.Read(77, Started));

            Assert.True(MemoryWriterReport.Store(79, Started, new string('c', 64)));
            Assert.True(MemoryWriterReport.Store(79, Started, new string('d', 64)));
            Assert.Equal(new string('c', 64), MemoryWriterReport.Read(79, Started));
            MemoryWriterReport.Acknowledge(79, Started);
            Assert.Null(MemoryWriterReport.Read(79, Started));
        }

        [Theory]
        [InlineData("hash")]
        [InlineData("name")]
        [InlineData("relative")]
        [InlineData("decision")]
        [InlineData("observed")]
        [InlineData("owner")]
        public void Receipt_refuses_invalid_evidence(string flaw)
        {
            // 'g' is not a hex digit, so the hash is malformed.
            var evidence = Evidence(flaw == "hash" ? new string('g', 64) : new string('a', 64));
            if (flaw == "name") evidence.ProcessName = "other.exe";
            if (flaw == "relative") evidence.ProcessPath = "writer.exe";
            if (flaw == "decision") evidence.Decision = "Approved";
            if (flaw == "observed") evidence.ObservedUtc = "yesterday";
            if (flaw == "owner") evidence.OwnerPid = 0;
            Assert.False(ProgramEvidenceReceipt.Store(evidence));
            // A refused Store leaves nothing behind, and this test's own Home holds no older
            // receipt.
            Assert.Null(ProgramEvidenceReceipt.Read(77, Started));
        }

        [Theory]
        [InlineData("Enforce", 3u)]
        [InlineData("Audit", 0u)]
        public void Module_admission_approves_allowed_hashes_and_reports_others_once(string mode, uint code)
        {
            string allowed = Path.Combine(dir, "allowed.dll"), unknown = Path.Combine(dir, "unknown.dll");
            File.WriteAllText(allowed, "a"); File.WriteAllText(unknown, "u");
            var reports = new List<ModuleTrustResult>();
            var admission = new ModuleAdmission(new ModuleTrustPolicy { Mode = mode, AllowedHashes = new[] { Hashing.FileHash(allowed).ToUpperInvariant() } });
            // Only the allowed file is checked here, so the result is 0 and nothing is reported.
            Assert.Equal(0u, admission.Check(new[] { allowed }, reports.Add));
            Assert.Equal(code, admission.Check(new[] { allowed, unknown }, reports.Add));
            Assert.Equal(code, admission.Check(new[] { allowed, unknown }, reports.Add));
            // The unknown file is reported once, even though two checks saw it. Enforce returns 3
            // for it, and Audit returns 0.
            Assert.Equal(new[] { unknown + " Denied NOT_ALLOWED" }, reports.Select(r => r.Path + " " + r.Decision + " " + r.Reason));
        }

        const long Started = 638700000000000000;
        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Only pid 4000 with exactly Started has a session. Its ClientHash equals the client hash
        /// every request here is built with.
        /// </summary>
        static GuardService.LeaseSession Find(int pid, long started) =>
            pid == 4000 && started == Started ? new GuardService.LeaseSession { ClientHash = new byte[32] } : null;

        [Fact]
        public void Lease_answers_a_verified_session_with_an_authenticated_proof()
        {
            var request = GuardLeaseWire.Request(new byte[32], Key, 4000, Started);
            var reply = GuardService.Lease(Key, request, Find);
            // The reply is 168 bytes: 136 signed bytes followed by a 32-byte tag over the request
            // and those bytes.
            var signed = reply.Take(136).ToArray();
            Assert.Equal(168, reply.Length);
            Assert.Equal(GuardLeaseWire.Authenticate(Key, GuardLeaseWire.BuildId, request, signed), reply.Skip(136));
            // The signed part carries the session's pid at offset 72 and its start ticks right
            // after, at 76.
            Assert.Equal(new[] { 4000, Started }, new[] { BitConverter.ToInt32(signed, 72), BitConverter.ToInt64(signed, 76) });
            Assert.Throws<ArgumentException>(() => GuardService.Lease(null, request, Find));
        }

        [Theory]
        [InlineData("tag", 4000, Started)]
        [InlineData("session", 4001, Started)]
        [InlineData("started", 4000, Started + 1)]
        public void Lease_refuses_a_wrong_tag_or_an_unverified_session(string flaw, int pid, long started)
        {
            var request = GuardLeaseWire.Request(new byte[32], Key, pid, started);
            // Changing one byte of the request breaks its tag. Lease answers that with null, the
            // same as an unknown session, and does not throw.
            if (flaw == "tag") request[7] = (byte)'2';
            Assert.Null(GuardService.Lease(Key, request, Find));
        }
    }
}
