/*
 * Detects other processes that hold handles able to read, write or operate on a protected
 * process's memory, and decides which of them to report. Observe enumerates the system handle
 * table and returns one evidence entry per matching handle. UnsignedMemoryWriterAudit.Confirm
 * takes those snapshots on each poll and confirms a writer only after two sightings. It judges
 * each writer's image either by its own signature check or through MemoryWriterTrust, which
 * applies a MemoryWriterPolicy of reviewed hashes, publishers and program rules.
 * MemoryWriterReport persists confirmed findings as one file per process id and start time,
 * written once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ReforgeGuard
{
public static class MemoryAccessAudit
{
	[DllImport("ntdll.dll")]
	private static extern int NtQueryInformationProcess(IntPtr process, int cls,
		out BasicProcessInfo info, int length, out int needed);
	[DllImport("ntdll.dll")]
	private static extern int NtQuerySystemInformation(int cls, IntPtr data, int size, out int needed);
	/// <summary>
	/// Decides whether a handle owner needs no report. The launcher itself, a process in another
	/// session, a system-folder conhost whose parent is targetPid, and an image whose hash matches
	/// the service, the client or the reader list are all trusted. Every other owner is not.
	/// </summary>
	public static bool IsTrusted(int owner, int session, Policy policy, int targetPid = 0)
	{
		// GetProcessById throws ArgumentException when the process has exited, so a vanished owner
		// counts as trusted. Any other failure, including an overflow in ParentPid, returns false.
		if (owner == Process.GetCurrentProcess().Id) return true;
		try
		{
			using (var process = Process.GetProcessById(owner))
			{
				if (process.SessionId != session) return true;
				var path = process.MainModule.FileName;
				if (targetPid > 0 &&
						string.Equals(path, Path.Combine(Environment.GetFolderPath(
							Environment.SpecialFolder.System), "conhost.exe"),
							StringComparison.OrdinalIgnoreCase) &&
						ParentPid(owner) == targetPid) return true;
				var hash = Hashing.FileHash(path);
				return hash == policy.ServiceHash ||
					hash == policy.Client.Hash ||
					(policy.TrustedMemoryReaders ?? Array.Empty<string>()).Contains(
						hash, StringComparer.OrdinalIgnoreCase);
			}
		}
		catch (ArgumentException) { return true; }
		catch (InvalidOperationException) { return true; }
		catch { return false; }
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct BasicProcessInfo
	{
		public IntPtr Reserved, Peb, Reserved2, Reserved3, Pid, Parent;
	}
	/// <summary>
	/// Returns the parent process id reported by NtQueryInformationProcess class 0, or 0 when the
	/// process cannot be opened or the query fails. The checked cast throws rather than truncating
	/// an out-of-range value.
	/// </summary>
	private static int ParentPid(int pid)
	{
		var process = Native.OpenProcess(0x1000, false, pid);
		if (process == IntPtr.Zero) return 0;
		try
		{
			BasicProcessInfo info;
			int needed;
			return NtQueryInformationProcess(process, 0, out info,
				Marshal.SizeOf(typeof(BasicProcessInfo)), out needed) >= 0 ?
				checked((int)info.Parent.ToInt64()) : 0;
		}
		finally { Native.CloseHandle(process); }
	}
	/// <summary>
	/// Opens the launcher's own handle to the target. It then finds that handle in the system
	/// handle table to learn the target's object value, and collects every other owner's handle to
	/// the same object. Returns an empty array on any failure or on a 32-bit process.
	/// </summary>
	public static MemoryAccessEvidence[] Observe(int targetPid)
	{
		var found = new List<MemoryAccessEvidence>();
		// SystemExtendedHandleInformation (64) entries are read with the 64-bit layout.
		if (IntPtr.Size != 8) return found.ToArray();
		var handle = Native.OpenProcess(0x1000, false, targetPid);
		if (handle == IntPtr.Zero) return found.ToArray();
		var buffer = IntPtr.Zero;
		try
		{
			// Starts at 1 MiB and grows only on the length-mismatch status, up to 64 MiB. For
			// example, needed = 3,000,000 gives max(2 MiB, 3,065,536) = 3,065,536 bytes on the
			// next try.
			int size = 1 << 20;
			while (true)
			{
				buffer = Marshal.AllocHGlobal(size);
				int needed, status = NtQuerySystemInformation(64, buffer, size, out needed);
				if (status >= 0) break;
				Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero;
				if (status != unchecked((int)0xC0000004) || size >= 64 << 20) return found.ToArray();
				size = Math.Min(64 << 20, Math.Max(size * 2, needed + 65536));
			}
			// The buffer begins with a 16-byte header whose first field is the entry count,
			// followed by 40-byte entries. The bound keeps every entry read inside the allocated
			// buffer. A 1 MiB buffer allows at most 26,214 entries.
			var count = Marshal.ReadInt64(buffer);
			if (count < 0 || count > (size - 16) / 40) return found.ToArray();
			int launcher = Process.GetCurrentProcess().Id;
			long target = 0;
			// Each entry is read with the object value at offset 0, the owning process id at 8 and
			// the handle value at 16. The launcher's own entry for its handle gives the object
			// value that identifies the target.
			for (long i = 0; i < count; i++)
			{
				var entry = IntPtr.Add(buffer, 16 + checked((int)i * 40));
				if (Marshal.ReadInt64(entry, 8) == launcher &&
						Marshal.ReadInt64(entry, 16) == handle.ToInt64())
				{ target = Marshal.ReadInt64(entry); break; }
			}
			if (target == 0) return found.ToArray();
			// Excludes the launcher, the target itself, process ids 0 to 4 and ids that cannot fit
			// in an int. A single owner may yield several entries when it holds several handles.
			for (long i = 0; i < count; i++)
			{
				var entry = IntPtr.Add(buffer, 16 + checked((int)i * 40));
				long owner = Marshal.ReadInt64(entry, 8);
				uint access = (uint)Marshal.ReadInt32(entry, 24);
				// Memory operation, read and write open rights.
				if (Marshal.ReadInt64(entry) == target && owner != launcher &&
						owner != targetPid && owner > 4 && owner <= int.MaxValue &&
						(access & 0x38u) != 0)
					found.Add(new MemoryAccessEvidence{OwnerPid = checked((int)owner), Access = access});
			}
		}
		catch { }
		finally
		{
			if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
			Native.CloseHandle(handle);
		}
		return found.ToArray();
	}
}

/// <summary>
/// Confirms processes holding write access to the protected process across successive polls. It
/// keeps per-owner state between calls, so one instance must be reused for each poll.
/// </summary>
public sealed class UnsignedMemoryWriterAudit
{
	private const uint ProcessVmWrite = 0x0020;
	private const int NoSignature = unchecked((int)0x800B0100);
	private readonly HashSet<string> trustedHashes;
	private readonly MemoryWriterTrust trust;
	/// <summary>
	/// Keyed by owner pid; each entry is only trusted while its recorded start time matches the
	/// live process, which guards against pid reuse.
	/// </summary>
	private readonly Dictionary<int, Writer> writers = new Dictionary<int, Writer>();
	public UnsignedMemoryWriterAudit(IEnumerable<string> trustedHashes,
		MemoryWriterPolicy policy = null)
	{
		this.trustedHashes = new HashSet<string>(trustedHashes ?? Array.Empty<string>(),
			StringComparer.OrdinalIgnoreCase);
		if (policy != null)
			trust = new MemoryWriterTrust(policy, this.trustedHashes);
	}
	/// <summary>
	/// Returns the owners confirmed as unsigned or denied on this call. An owner must appear in two
	/// snapshots no more than 15 seconds apart, so now must be a Stopwatch timestamp. A persistence
	/// callback that returns false leaves the owner unreported, so the next poll retries it.
	/// </summary>
	public List<int> Confirm(IEnumerable<MemoryAccessEvidence> snapshot, long now,
		Func<int, string, bool> persist = null, Action<int, ModuleTrustResult> audit = null,
		Func<ProgramEvidence, bool> persistEvidence = null,
		int protectedPid = 0, long protectedStarted = 0)
	{
		// Materialises the snapshot once, because it is enumerated again below to build each
		// owner's access mask.
		snapshot = snapshot.ToArray();
		var current = new HashSet<int>(snapshot.Where(entry =>
			(entry.Access & ProcessVmWrite) != 0).Select(entry => entry.OwnerPid));
		// Forgets owners that no longer hold write access, so a later reappearance needs a fresh
		// pair of sightings.
		foreach (var gone in writers.Keys.Where(owner => !current.Contains(owner)).ToArray())
			writers.Remove(gone);
		var unsigned = new List<int>();
		foreach (var owner in current)
		{
			try
			{
				using (var process = Process.GetProcessById(owner))
				{
					var started = process.StartTime.ToUniversalTime();
					Writer observed;
					// A gap longer than this poll window restarts the observation.
					if (!writers.TryGetValue(owner, out observed) || observed.Started != started ||
							now - observed.ObservedAt > 15 * Stopwatch.Frequency)
					{
						// First sighting, restarted process or stale entry: record it and wait for
						// the next poll before judging the image.
						writers[owner] = new Writer {Started = started, ObservedAt = now};
						continue;
					}
					// Writer is a class, so updating the fetched entry updates the dictionary
					// entry as well.
					observed.ObservedAt = now;
					if (observed.Reported) continue;
					string hash;
					ModuleTrustResult evidence = null;
					bool? isUnsigned;
					if (trust != null)
					{
						var image = trust.Check(process.MainModule.FileName);
						evidence = image;
						hash = image.Hash;
						// The audit callback fires only when hash, decision or reason change.
						// Approved writers are rechecked every poll without repeating the
						// callback.
						var signal = image.Hash + "|" + image.Decision + "|" + image.Reason;
						if (observed.LastAudit != signal)
						{
							if (audit != null) audit(owner, image);
							observed.LastAudit = signal;
						}
						// Unknown from the policy check means undecided, mapped to null so the
						// owner is skipped and retried on the next poll.
						isUnsigned = image.Decision == "Unknown" ? (bool?)null :
							image.Decision == "Denied";
					}
					else isUnsigned = IsUnsigned(process.MainModule.FileName, out hash);
					// A process that exited during the check is not reported.
					if (isUnsigned == null || process.HasExited) continue;
					if (isUnsigned == true && persistEvidence != null)
					{
						var programEvidence = new ProgramEvidence
						{
							ProtectedPid = protectedPid,
							ProtectedStartedTicks = protectedStarted,
							OwnerPid = owner, OwnerStartedTicks = started.Ticks,
							ProcessPath = evidence?.Path ?? process.MainModule.FileName,
							ProcessHash = hash,
							Publisher = evidence?.Publisher,
							SignatureKind = evidence?.SignatureKind,
							SignatureStatus = evidence?.SignatureStatus ?? NoSignature,
							Decision = "Denied",
							Reason = evidence?.Reason ?? "UNSIGNED_IMAGE",
							ObservedUtc = DateTime.UtcNow.ToString("o"),
							AccessMask = snapshot.Where(entry => entry.OwnerPid == owner)
								.Aggregate(0u, (mask, entry) => mask | entry.Access)
						};
						// Structured evidence is preferred. If it fails IsValid, the plain pid and
						// hash store is used instead, and a false result from either skips the
						// report.
						programEvidence.ProcessName = Path.GetFileName(programEvidence.ProcessPath);
						if (programEvidence.IsValid()
								? persistEvidence(programEvidence)
								: persist != null && persist(owner, hash)) { }
						else continue;
					}
					// A refused persistence withholds the report.
					else if (isUnsigned == true && persist != null && !persist(owner, hash)) continue;
					// Without a writer policy, trusted writers are cached as already reported,
					// preventing repeated image hashing and signature work on every interval.
					observed.Reported = isUnsigned == true || trust == null;
					if (isUnsigned == true) unsigned.Add(owner);
				}
			}
			catch (ArgumentException) { writers.Remove(owner); }
			catch (InvalidOperationException) { writers.Remove(owner); }
			catch (System.ComponentModel.Win32Exception) { writers.Remove(owner); }
		}
		return unsigned;
	}
	/// <summary>
	/// Returns true only for an image with no signature at all, false for signed or trusted-hash
	/// images, and null when the file cannot be read, is empty or exceeds 256 MiB. Hashes here are
	/// uppercase hex without dashes; the set lookup ignores case.
	/// </summary>
	private bool? IsUnsigned(string path, out string imageHash)
	{
		imageHash = null;
		try
		{
		using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			if (stream.Length <= 0 || stream.Length > 256 << 20) return null;
			// Hashes first only when trusted hashes exist, so a trusted image skips the signature
			// read. The stream is rewound before ModuleSignature.Read consumes it.
			if (trustedHashes.Count != 0)
			{
				using (var sha = System.Security.Cryptography.SHA256.Create())
					imageHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
				if (trustedHashes.Contains(imageHash)) return false;
				stream.Position = 0;
			}
			var evidence = new ModuleTrustResult();
			ModuleSignature.Read(stream, path, evidence);
			// Only an image without any signature counts as unsigned.
			if (evidence.SignatureStatus != NoSignature) return false;
			if (imageHash == null)
			{
				stream.Position = 0;
				using (var sha = System.Security.Cryptography.SHA256.Create())
					imageHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
			}
			return true;
		}
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
		catch (System.Security.Cryptography.CryptographicException) { return null; }
	}
	/// <summary>
	/// Per-owner poll state: process start time, last sighting timestamp, whether a final decision
	/// was reached, and the last audit signal sent.
	/// </summary>
	private sealed class Writer
	{
		public DateTime Started;
		public long ObservedAt;
		public bool Reported;
		public string LastAudit;
	}
}
// Signer policy for same-user process-memory writers. A writer is approved by a
// reviewed hash, a trusted publisher, or a reviewed publisher, root and program tuple.
public sealed class MemoryWriterRule
{
	public string Publisher { get; set; }
	public string[] FileNames { get; set; }
	/// <summary>
	/// An empty list means the original file name is not checked.
	/// </summary>
	public string[] OriginalNames { get; set; } = Array.Empty<string>();
	public string ProductName { get; set; }
	/// <summary>
	/// Each pin must be 64 hex characters, checked by MemoryWriterPolicy.Validate.
	/// </summary>
	public string[] RootCertificates { get; set; }
	// Application matches any path; WindowsSystem and Defender restrict the
	// install directory.
	public string Location { get; set; } = "Application";
}
public sealed class MemoryWriterPolicy
{
	public bool AllowMicrosoftWindows { get; set; }
	public string[] AllowedPublishers { get; set; } = Array.Empty<string>();
	public MemoryWriterRule[] AllowedPrograms { get; set; } = Array.Empty<MemoryWriterRule>();
	/// <summary>
	/// Throws InvalidDataException with a code naming the failing section. It caps publishers and
	/// rules at 64 each and requires every rule to have a publisher, bare file names and at least
	/// one root pin.
	/// </summary>
	public void Validate()
	{
		if (AllowedPublishers == null || AllowedPublishers.Length > 64 ||
				AllowedPublishers.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 200 ||
					name.Any(char.IsControl)))
			throw new InvalidDataException("MEMORY_WRITER_PUBLISHERS");
		if (AllowedPrograms == null || AllowedPrograms.Length > 64)
			throw new InvalidDataException("MEMORY_WRITER_POLICY");
		foreach (var rule in AllowedPrograms)
		if (rule == null || string.IsNullOrWhiteSpace(rule.Publisher) ||
				rule.Publisher.Length > 200 || rule.FileNames == null ||
				rule.FileNames.Length == 0 || rule.FileNames.Length > 32 ||
				rule.FileNames.Any(name => string.IsNullOrWhiteSpace(name) ||
					name != Path.GetFileName(name) || name.Length > 100) ||
				rule.OriginalNames == null || rule.OriginalNames.Length > 32 ||
				rule.OriginalNames.Any(name => string.IsNullOrWhiteSpace(name) ||
					name.Length > 100) || rule.RootCertificates == null ||
				rule.RootCertificates.Length == 0 || rule.RootCertificates.Length > 16 ||
				rule.RootCertificates.Any(pin => pin == null || pin.Length != 64 ||
					pin.Any(c => !Uri.IsHexDigit(c))) ||
				(rule.Location != "Application" && rule.Location != "WindowsSystem" &&
					rule.Location != "Defender"))
			throw new InvalidDataException("MEMORY_WRITER_RULE");
	}
}
public sealed class MemoryWriterTrust
{
	private readonly MemoryWriterPolicy policy;
	private readonly HashSet<string> approvedHashes;
	/// <summary>
	/// Validates the policy up front, so Check can rely on non-null arrays and a known Location
	/// value.
	/// </summary>
	public MemoryWriterTrust(MemoryWriterPolicy policy, IEnumerable<string> approvedHashes)
	{
		policy.Validate();
		this.policy = policy;
		this.approvedHashes = new HashSet<string>(approvedHashes ?? Array.Empty<string>(),
			StringComparer.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Appends a separator so a directory named Platform does not match a sibling such as
	/// PlatformX. The path itself is expected to be already full.
	/// </summary>
	private static bool Under(string path, string directory)
	{
		var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) +
			Path.DirectorySeparatorChar;
		return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Any location other than Application or WindowsSystem falls through to the Defender
	/// directories; Validate admits only Defender as the third value.
	/// </summary>
	private static bool LocationMatches(string path, string location)
	{
		if (location == "Application") return true;
		var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
		if (location == "WindowsSystem")
			return string.Equals(Path.GetDirectoryName(path), Path.Combine(windows, "System32"),
					StringComparison.OrdinalIgnoreCase) ||
				string.Equals(Path.GetDirectoryName(path), Path.Combine(windows, "SysWOW64"),
					StringComparison.OrdinalIgnoreCase);
		return Under(path, Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.CommonApplicationData), "Microsoft",
				"Windows Defender", "Platform")) ||
			Under(path, Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.ProgramFiles), "Windows Defender"));
	}
	/// <summary>
	/// Decides in a fixed order: size, reviewed hash, signature status, the Microsoft Windows
	/// publisher switch, allowed publishers, program rules, then denial. File errors and incomplete
	/// signature checks return Decision Unknown, which Confirm treats as undecided.
	/// </summary>
	public ModuleTrustResult Check(string path)
	{
		var result = new ModuleTrustResult { Path = path, Decision = "Unknown", Reason = "FILE_UNAVAILABLE" };
		try
		{
			path = Path.GetFullPath(path);
			result.Path = path;
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (stream.Length == 0 || stream.Length > 256 << 20)
				{
					result.Reason = "FILE_SIZE";
					return result;
				}
				// Hashes here are lowercase hex, matched case-insensitively against approved
				// hashes.
				using (var sha = System.Security.Cryptography.SHA256.Create())
					result.Hash = BitConverter.ToString(sha.ComputeHash(stream))
						.Replace("-", "").ToLowerInvariant();
				if (approvedHashes.Contains(result.Hash))
				{
					result.Decision = "Approved";
					result.Reason = "REVIEWED_HASH";
					return result;
				}
				stream.Position = 0;
				ModuleSignature.Read(stream, path, result);
				if (result.SignatureStatus != 0)
				{
					unchecked
					{
						var status = (uint)result.SignatureStatus;
						// This fixed set of statuses, which includes the unsigned status, gives a
						// firm denial. Any other nonzero status leaves the decision Unknown.
						if (status == 0x800B0100 || status == 0x800B010C ||
								status == 0x80096010 || status == 0x800B0109 ||
								status == 0x800B0111)
						{
							result.Decision = "Denied";
							result.Reason = "SIGNATURE_REJECTED";
							return result;
						}
						// Other failures remain advisory rather than becoming writer exceptions.
						result.Reason = "SIGNATURE_CHECK_INCOMPLETE";
						return result;
					}
				}
				if (policy.AllowMicrosoftWindows &&
						(string.Equals(result.Publisher, "Microsoft Windows", StringComparison.OrdinalIgnoreCase) ||
						string.Equals(result.Publisher, "Microsoft Windows Publisher", StringComparison.OrdinalIgnoreCase)))
				{
					result.Decision = "Approved";
					result.Reason = "TRUSTED_MICROSOFT_WINDOWS";
					return result;
				}
				if (policy.AllowedPublishers.Contains(result.Publisher,
						StringComparer.OrdinalIgnoreCase))
				{
					result.Decision = "Approved";
					result.Reason = "TRUSTED_PUBLISHER";
					return result;
				}
				var metadata = FileVersionInfo.GetVersionInfo(path);
				// Strips a trailing .mui and then the extension. For example, "notepad.exe.mui"
				// becomes "notepad.exe" and then "notepad", compared with the rule's original
				// names.
				var original = metadata.OriginalFilename ?? "";
				if (original.EndsWith(".mui", StringComparison.OrdinalIgnoreCase))
					original = original.Substring(0, original.Length - 4);
				original = Path.GetFileNameWithoutExtension(original);
				// A rule approves only when every condition holds: publisher, pinned root, file
				// name, original name if listed, exact product name if set, and install location.
				foreach (var rule in policy.AllowedPrograms)
					if (string.Equals(rule.Publisher, result.Publisher, StringComparison.OrdinalIgnoreCase) &&
							rule.RootCertificates.Contains(result.RootCertificate, StringComparer.OrdinalIgnoreCase) &&
							rule.FileNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase) &&
							(rule.OriginalNames.Length == 0 || rule.OriginalNames.Contains(original, StringComparer.OrdinalIgnoreCase)) &&
							(rule.ProductName == null || string.Equals(rule.ProductName, metadata.ProductName, StringComparison.Ordinal)) &&
							LocationMatches(path, rule.Location))
					{
						result.Decision = "Approved";
						result.Reason = "REVIEWED_SIGNER_AND_ROLE";
						return result;
					}
				result.Decision = "Denied";
				result.Reason = "PROGRAM_NOT_ALLOWED";
				return result;
			}
		}
		catch (IOException) { return result; }
		catch (UnauthorizedAccessException) { return result; }
		catch (System.ComponentModel.Win32Exception) { result.Reason = "VERSION_INFO_UNAVAILABLE"; return result; }
		catch (System.Security.Cryptography.CryptographicException) { result.Reason = "SIGNATURE_CHECK_INCOMPLETE"; return result; }
	}
}
// Durable writer evidence. The hash is the image of the observed process.
public static class MemoryWriterReport
{
	/// <summary>
	/// Stored under this code so reports can be recognised later.
	/// </summary>
	public const string DetectionCode = "R2BOT_UNAPPROVED_MEMORY_WRITER_V2";
	private static string DirectoryName
	{
		get { return Path.Combine(GuardService.Home, "MemoryWriterReports"); }
	}
	/// <summary>
	/// One file per process id and start ticks, so a reused pid never collides with an earlier
	/// report.
	/// </summary>
	private static string ReportPath(int pid, long started)
	{
		return Path.Combine(DirectoryName, pid + "-" + started + ".sha256");
	}
	public static bool Store(int pid, long started, string imageHash)
	{
		return StoreOnce(DirectoryName, ReportPath(pid, started), imageHash);
	}
	// The durable write shared with ProgramEvidenceReceipt.
	internal static bool StoreOnce(string directory, string path, string text)
	{
		string temporaryPath = null;
		try
		{
			Directory.CreateDirectory(directory);
			if (File.Exists(path)) return true;
			temporaryPath = Path.Combine(directory,
				Guid.NewGuid().ToString("N") + ".tmp");
			File.WriteAllText(temporaryPath, text);
			File.Move(temporaryPath, path);
			return true;
		}
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
		finally
		{
			// After a successful move the temporary file no longer exists, and deleting a missing
			// file does not throw. After a failure, this removes the leftover.
			if (temporaryPath != null)
				try { File.Delete(temporaryPath); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
		}
	}
	/// <summary>
	/// Returns the stored hash only when the file is exactly 64 bytes of hex, otherwise null.
	/// FileShare.Delete lets Acknowledge remove it while it is open.
	/// </summary>
	public static string Read(int pid, long started)
	{
		try
		{
			using (var stream = new FileStream(ReportPath(pid, started), FileMode.Open,
				FileAccess.Read, FileShare.Read | FileShare.Delete))
			{
				if (stream.Length != 64) return null;
				using (var reader = new StreamReader(stream))
				{
					var value = reader.ReadToEnd();
					return value.Length == 64 && value.All(Uri.IsHexDigit) ? value : null;
				}
			}
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}
	public static void Acknowledge(int pid, long started)
	{
		Remove(ReportPath(pid, started));
	}
	internal static void Remove(string path)
	{
		try { File.Delete(path); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
public sealed class ModuleTrustPolicy
{
	/// <summary>
	/// Audit or Enforce; Validate rejects anything else.
	/// </summary>
	public string Mode { get; set; } = "Audit";
	public string[] AllowedHashes { get; set; } = new string[0];
	public string[] AllowedSignerCertificates { get; set; } = new string[0];
	/// <summary>
	/// Both lists may hold up to 2,048 pins of 64 hex characters each. Enforce additionally needs
	/// at least one allowed hash.
	/// </summary>
	public void Validate()
	{
		if (Mode != "Audit" && Mode != "Enforce")
			throw new InvalidDataException("MODULE_POLICY_MODE");
		foreach (var set in new[] { AllowedHashes, AllowedSignerCertificates })
			if (set == null || set.Length > 2048 || set.Any(s =>
				s == null || s.Length != 64 || s.Any(c => !Uri.IsHexDigit(c))))
				throw new InvalidDataException("MODULE_POLICY_PIN");
		if (Mode == "Enforce" && AllowedHashes.Length == 0)
			throw new InvalidDataException("MODULE_POLICY_EMPTY");
	}
}
/// <summary>
/// Filled in stages by MemoryWriterTrust.Check and ModuleSignature.Read. Decision is Unknown,
/// Approved or Denied, and Reason holds the matching code.
/// </summary>
public sealed class ModuleTrustResult
{
	public string Path { get; set; }
	public string Hash { get; set; }
	public string Decision { get; set; }
	public string Reason { get; set; }
	public string SignerCertificate { get; set; }
	public string Publisher { get; set; }
	public string SignatureKind { get; set; }
	/// <summary>
	/// Zero means the signature verified. Nonzero values are compared as unsigned HRESULT-style
	/// codes in Check.
	/// </summary>
	public int SignatureStatus { get; set; }
	public string RootCertificate { get; set; }
}
}
