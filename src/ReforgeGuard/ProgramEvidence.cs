using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ReforgeGuard
{
// What the guard saw about one denied memory writer of a protected client. The launcher sends the
// whole object to the portal, so every field is a public property for JavaScriptSerializer.
public sealed class ProgramEvidence
{
	public int ProtectedPid { get; set; }
	public long ProtectedStartedTicks { get; set; }
	public int OwnerPid { get; set; }
	public long OwnerStartedTicks { get; set; }
	public string ProcessPath { get; set; }
	public string ProcessName { get; set; }
	public string ProcessHash { get; set; }
	public string Publisher { get; set; }
	public string SignatureKind { get; set; }
	public int SignatureStatus { get; set; }
	public string Decision { get; set; }
	public string Reason { get; set; }
	public string ObservedUtc { get; set; }
	public uint AccessMask { get; set; }
	private static bool Text(string value, int limit, bool required)
	{
		if (value == null) return !required;
		return value.Length <= limit && (!required || value.Length != 0) &&
			!value.Any(char.IsControl);
	}
	public bool IsValid()
	{
		DateTime observed;
		if (ProtectedPid <= 0 || ProtectedStartedTicks <= 0 || OwnerPid <= 0 ||
				OwnerStartedTicks <= 0 || ProcessHash == null || ProcessHash.Length != 64 ||
				!ProcessHash.All(Uri.IsHexDigit) || !Text(ProcessPath, 1024, true) ||
				!Text(Publisher, 256, false) || !Text(SignatureKind, 16, false) ||
				Decision != "Denied" || !Text(Reason, 64, true) || !Text(ObservedUtc, 40, true) ||
				!DateTime.TryParseExact(ObservedUtc, "o", CultureInfo.InvariantCulture,
					DateTimeStyles.RoundtripKind, out observed))
			return false;
		try
		{
			return Path.IsPathRooted(ProcessPath) && ProcessName == Path.GetFileName(ProcessPath) &&
				ProcessName.Length != 0;
		}
		// A path with characters no file system accepts is not evidence.
		catch (ArgumentException) { return false; }
	}
}
// Durable program evidence, one receipt per protected process instance, kept until the launcher
// has reported it. Stored through MemoryWriterReport's durable write, as JSON.
public static class ProgramEvidenceReceipt
{
	private const int MaxLength = 65536;
	private static string DirectoryName
	{
		get { return Path.Combine(GuardService.Home, "ProgramEvidence"); }
	}
	private static string ReceiptPath(int pid, long started)
	{
		return Path.Combine(DirectoryName, pid + "-" + started + ".json");
	}
	public static bool Store(ProgramEvidence evidence)
	{
		// The first receipt for a process instance is kept and counts as stored.
		return evidence != null && evidence.IsValid() && MemoryWriterReport.StoreOnce(DirectoryName,
			ReceiptPath(evidence.ProtectedPid, evidence.ProtectedStartedTicks),
			new JavaScriptSerializer().Serialize(evidence));
	}
	public static ProgramEvidence Read(int pid, long started)
	{
		try
		{
			using (var stream = new FileStream(ReceiptPath(pid, started), FileMode.Open,
				FileAccess.Read, FileShare.Read | FileShare.Delete))
			{
				// Valid evidence is a few kilobytes; a larger file reads as absent.
				if (stream.Length <= 0 || stream.Length > MaxLength) return null;
				using (var reader = new StreamReader(stream))
				{
					var evidence = new JavaScriptSerializer { MaxJsonLength = MaxLength }
						.Deserialize<ProgramEvidence>(reader.ReadToEnd());
					// A receipt must describe the process instance its name says.
					return evidence != null && evidence.IsValid() && evidence.ProtectedPid == pid &&
						evidence.ProtectedStartedTicks == started ? evidence : null;
				}
			}
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
		catch (ArgumentException) { return null; }
		catch (InvalidOperationException) { return null; }
	}
	public static void Acknowledge(int pid, long started)
	{
		MemoryWriterReport.Remove(ReceiptPath(pid, started));
	}
}
}
