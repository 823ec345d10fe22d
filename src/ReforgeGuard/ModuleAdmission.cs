using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace ReforgeGuard
{
// Decides, per client session, whether every module loaded in the game client is allowed by the
// policy's module trust rules.
public sealed class ModuleAdmission
{
	private readonly ModuleTrustPolicy policy;
	private readonly HashSet<string> allowedHashes;
	private readonly HashSet<string> allowedSigners;
	// Verdicts are keyed by path, size and last write time, so a rewritten file is judged again.
	private readonly Dictionary<string, ModuleTrustResult> verdicts =
		new Dictionary<string, ModuleTrustResult>(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	public ModuleAdmission(ModuleTrustPolicy policy)
	{
		this.policy = policy;
		allowedHashes = new HashSet<string>(policy.AllowedHashes, StringComparer.OrdinalIgnoreCase);
		allowedSigners = new HashSet<string>(policy.AllowedSignerCertificates,
			StringComparer.OrdinalIgnoreCase);
	}
	public uint Check(int pid, Action<ModuleTrustResult> report)
	{
		return Check(Native.Modules(pid).Select(module => module.path), report);
	}
	internal uint Check(IEnumerable<string> paths, Action<ModuleTrustResult> report)
	{
		bool denied = false;
		foreach (var path in paths)
		{
			var result = Verdict(path);
			if (result.Decision == "Approved") continue;
			denied = true;
			// Each unapproved module is reported once per session, not on every heartbeat.
			if (reported.Add(path) && report != null) report(result);
		}
		// Code 3 rejects the client only in Enforce mode; Audit mode only reports.
		return denied && policy.Mode == "Enforce" ? 3u : 0u;
	}
	private ModuleTrustResult Verdict(string path)
	{
		var result = new ModuleTrustResult { Path = path, Decision = "Denied", Reason = "FILE_UNAVAILABLE" };
		try
		{
			var file = new FileInfo(path);
			var key = path + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
			ModuleTrustResult cached;
			if (verdicts.TryGetValue(key, out cached)) return cached;
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete))
			{
				using (var sha = SHA256.Create())
					result.Hash = BitConverter.ToString(sha.ComputeHash(stream))
						.Replace("-", "").ToLowerInvariant();
				if (allowedHashes.Contains(result.Hash))
				{
					result.Decision = "Approved";
					result.Reason = "ALLOWED_HASH";
				}
				else
				{
					result.Reason = "NOT_ALLOWED";
					// The signature is read only when the policy names signers, and only a
					// fully valid signature can approve.
					if (allowedSigners.Count != 0)
					{
						stream.Position = 0;
						ModuleSignature.Read(stream, path, result);
						if (result.SignatureStatus == 0 && result.SignerCertificate != null &&
								allowedSigners.Contains(result.SignerCertificate))
						{
							result.Decision = "Approved";
							result.Reason = "ALLOWED_SIGNER";
						}
					}
				}
			}
			// Only settled verdicts are cached; a file that could not be read is tried again.
			verdicts[key] = result;
			return result;
		}
		catch (IOException) { return result; }
		catch (UnauthorizedAccessException) { return result; }
		catch (CryptographicException) { result.Reason = "SIGNATURE_CHECK_INCOMPLETE"; return result; }
	}
}
// Authenticode check of one image through WinVerifyTrust: an embedded signature, or else the
// system catalogs that sign Windows' own files.
public static class ModuleSignature
{
	private const int NoSignature = unchecked((int)0x800B0100);
	private const int ChoiceFile = 1, ChoiceCatalog = 2;
	private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
	[StructLayout(LayoutKind.Sequential)]
	private struct TrustData
	{
		public int Size;
		public IntPtr PolicyCallbackData, SipClientData;
		public int UiChoice, RevocationChecks, UnionChoice;
		public IntPtr Info;
		public int StateAction;
		public IntPtr StateData, UrlReference;
		public int ProvFlags, UiContext;
		public IntPtr SignatureSettings;
	}
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class TrustFile
	{
		public int Size = Marshal.SizeOf(typeof(TrustFile));
		public string Path;
		public IntPtr File, KnownSubject;
	}
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class CatalogMember
	{
		public int Size = Marshal.SizeOf(typeof(CatalogMember));
		public int CatalogVersion;
		public string CatalogPath, MemberTag, MemberPath;
		public IntPtr MemberFile, CalculatedHash;
		public int CalculatedHashSize;
		public IntPtr CatalogContext, Admin;
	}
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct CatalogInfo
	{
		public int Size;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string File;
	}
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, int signer,
		bool counterSigner, int counterSignerIndex);
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, int certificate);
	[DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem,
		string hashAlgorithm, IntPtr strongHashPolicy, int flags);
	[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
	private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin,
		SafeFileHandle file, ref int size, byte[] hash, int flags);
	[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
	private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash,
		int size, int flags, IntPtr previous);
	[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
	private static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CatalogInfo info,
		int flags);
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog,
		int flags);
	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern bool CryptCATAdminReleaseContext(IntPtr admin, int flags);
	public static void Read(Stream stream, string path, ModuleTrustResult result)
	{
		var handle = ((FileStream)stream).SafeFileHandle;
		result.SignatureStatus = Verify(ChoiceFile,
			new TrustFile { Path = path, File = handle.DangerousGetHandle() }, result);
		if (result.SignatureStatus != NoSignature)
		{
			result.SignatureKind = "Embedded";
			return;
		}
		// Windows' own programs carry no embedded signature; their hashes are listed in
		// signed system catalogs, newer ones by SHA-256 and older ones by SHA-1.
		foreach (var algorithm in new[] { "SHA256", "SHA1" })
		{
			IntPtr admin;
			if (!CryptCATAdminAcquireContext2(out admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
				continue;
			try
			{
				var hash = new byte[64];
				int size = hash.Length;
				if (!CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref size, hash, 0)) continue;
				var catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
				if (catalog == IntPtr.Zero) continue;
				try
				{
					var info = new CatalogInfo { Size = Marshal.SizeOf(typeof(CatalogInfo)) };
					if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) continue;
					result.SignatureStatus = Verify(ChoiceCatalog, new CatalogMember
					{
						CatalogPath = info.File,
						// The member tag is the file hash as uppercase hex.
						MemberTag = BitConverter.ToString(hash, 0, size).Replace("-", ""),
						MemberPath = path, MemberFile = handle.DangerousGetHandle(), Admin = admin
					}, result);
					result.SignatureKind = "Catalog";
					return;
				}
				finally { CryptCATAdminReleaseCatalogContext(admin, catalog, 0); }
			}
			finally { CryptCATAdminReleaseContext(admin, 0); }
		}
	}
	private static int Verify(int choice, object info, ModuleTrustResult result)
	{
		var buffer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
		Marshal.StructureToPtr(info, buffer, false);
		var action = GenericVerifyV2;
		// No UI, revocation checked for the whole chain, and the state kept open so the signer
		// can be read before it is closed.
		var data = new TrustData
		{
			Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, RevocationChecks = 1,
			UnionChoice = choice, Info = buffer, StateAction = 1
		};
		bool opened = false;
		try
		{
			int status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
			opened = true;
			var provider = WTHelperProvDataFromStateData(data.StateData);
			var signer = provider == IntPtr.Zero ? IntPtr.Zero :
				WTHelperGetProvSignerFromChain(provider, 0, false, 0);
			if (signer != IntPtr.Zero)
			{
				// CRYPT_PROVIDER_SGNR holds its chain length after a DWORD and a FILETIME.
				int chain = Marshal.ReadInt32(signer, 12);
				string publisher;
				result.SignerCertificate = Certificate(signer, 0, out publisher);
				result.Publisher = publisher;
				if (chain > 0) result.RootCertificate = Certificate(signer, chain - 1, out publisher);
			}
			return status;
		}
		finally
		{
			if (opened)
			{
				data.StateAction = 2;
				WinVerifyTrust(IntPtr.Zero, ref action, ref data);
			}
			Marshal.DestroyStructure(buffer, info.GetType());
			Marshal.FreeHGlobal(buffer);
		}
	}
	// SHA-256 of one certificate of the signer's chain, lowercase hex, with its simple name.
	private static string Certificate(IntPtr signer, int index, out string name)
	{
		name = null;
		var entry = WTHelperGetProvCertFromChain(signer, index);
		// CRYPT_PROVIDER_CERT holds its CERT_CONTEXT pointer after a DWORD, aligned to a pointer.
		var context = entry == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(entry, IntPtr.Size);
		if (context == IntPtr.Zero) return null;
		using (var certificate = new X509Certificate2(context))
		using (var sha = SHA256.Create())
		{
			name = certificate.GetNameInfo(X509NameType.SimpleName, false);
			return BitConverter.ToString(sha.ComputeHash(certificate.RawData))
				.Replace("-", "").ToLowerInvariant();
		}
	}
}
}
