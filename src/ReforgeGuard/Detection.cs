/*
 * Decides whether a PE file belongs to a known family and checks that a running client's code
 * still matches approved hashes. Policy.Load verifies an RSA signature over the policy JSON before
 * deserializing and bounding it. FamilyDetection reads a file up to the end of its last section
 * and scores each Family by normalized anchor hashes, three process-memory API names and indicator
 * strings. Pe parses PE32 sections, relocations and import thunks so Normalize can erase
 * load-address and import differences, and ImageMonitor applies the same normalization to client
 * memory read through Native.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;
namespace ReforgeGuard {
public static class FamilyDetection {
 const int MaxImage = 128 * 1024 * 1024;
 /// <summary>
 /// Bounds-checked little-endian reads. Any header field outside the buffer surfaces as
 /// InvalidDataException instead of an index error.
 /// </summary>
 static uint U32(byte[] a, int n) { if (n < 0 || n > a.Length - 4) throw new InvalidDataException("PE bounds"); return BitConverter.ToUInt32(a, n); }
 static ushort U16(byte[] a, int n) { if (n < 0 || n > a.Length - 2) throw new InvalidDataException("PE bounds"); return BitConverter.ToUInt16(a, n); }
 /// <summary>
 /// Returns the file's bytes from offset 0 up to the furthest point the headers or any section's
 /// raw data reach. Trailing data beyond that point is left out.
 /// </summary>
 public static byte[] ReadImage(string path) {
  using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
   byte[] head = new byte[4096]; int read = s.Read(head, 0, head.Length); if (read < 256 || U16(head, 0) != 0x5A4D) throw new InvalidDataException("MZ");
   int nt = checked((int)U32(head, 0x3C)); if (nt < 64 || nt > 1048576) throw new InvalidDataException("NT offset");
   // The first 4096 bytes may not hold the headers plus up to 96 section entries of 40 bytes. In
   // that case the buffer is grown and filled as far as the file allows, and a short file fails on
   // the later bounded reads.
   const int Need = 24 + 240 + 96 * 40; int needed = checked(nt + Need); if (needed > head.Length) { Array.Resize(ref head, needed); s.Position = read; int o = read; while (o < needed) { int r = s.Read(head, o, needed - o); if (r == 0) break; o += r; } }
   if (U32(head, nt) != 0x00004550) throw new InvalidDataException("PE"); int sections = U16(head, nt + 6); int optSize = U16(head, nt + 20); int table = nt + 24 + optSize;
   if (sections < 1 || sections > 96 || optSize < 96 || (U16(head, nt + 24) != 0x10B && U16(head, nt + 24) != 0x20B)) throw new InvalidDataException("PE image");
   // Starts the bound at the optional header's size-of-headers field. Each section's raw offset
   // plus raw size can only raise it; for example, a last section at 0x800 with 0x600 bytes gives
   // 0xE00.
   long logical = U32(head, nt + 24 + 60); if (logical < 256) throw new InvalidDataException("Headers");
   for (int i = 0; i < sections; i++) { int p = table + i * 40; long end = (long)U32(head, p + 20) + U32(head, p + 16); logical = Math.Max(logical, end); }
   if (logical > MaxImage || logical > s.Length) throw new InvalidDataException("Logical PE bound");
   byte[] buf = new byte[(int)logical]; s.Position = 0; int got = 0; while (got < buf.Length) { int r = s.Read(buf, got, buf.Length - got); if (r == 0) throw new EndOfStreamException(); got += r; }
   return buf;
  }
 }
 /// <summary>
 /// Plain byte-by-byte search; it returns false when the needle is longer than the data.
 /// </summary>
 static bool Contains(byte[] raw, byte[] needle) { for (int i = 0; i <= raw.Length - needle.Length; i++) { if (raw[i] == needle[0]) { int n = 1; while (n < needle.Length && raw[i + n] == needle[n]) n++; if (n == needle.Length) return true; } } return false; }
 static bool IsPe(byte[] raw) { try { int nt=checked((int)U32(raw,0x3C)); return U16(raw,0)==0x5A4D && U32(raw,nt)==0x00004550 && (U16(raw,nt+24)==0x10B||U16(raw,nt+24)==0x20B);} catch { return false; } }
 public static string Match(byte[] raw, Policy policy) {
  if (!IsPe(raw)) return null;
  // Pe accepts only PE32, so for PE32+ files pe stays null, no anchors are counted and only the
  // indicator route below can match.
  Pe pe = null; try { pe = new Pe(raw); } catch {}
  foreach (Family f in policy.Families) {
   int anchorHits = 0;
   if (pe != null) foreach (Block b in f.Anchors) {
    try { if (Hashing.Bytes(pe.Canonical(b.Rva,b.Length))==b.Hash) anchorHits++; } catch { }
   }
   // The NUL after each name means only complete NUL-terminated strings count, so
   // "OpenProcessToken" does not satisfy "OpenProcess".
   bool apiTrio = Contains(raw,Encoding.ASCII.GetBytes("ReadProcessMemory\0"))
                  && Contains(raw,Encoding.ASCII.GetBytes("WriteProcessMemory\0"))
                  && Contains(raw,Encoding.ASCII.GetBytes("OpenProcess\0"));
   // Families with indicators are only scored further when anchors reach the threshold or all
   // three API names appear.
   if (f.Indicators != null && anchorHits < f.Threshold && !apiTrio) continue;
   int indicatorHits = 0; if (f.Indicators != null) foreach (string s in f.Indicators) {
    if (!string.IsNullOrEmpty(s) && Contains(raw,Encoding.ASCII.GetBytes(s+"\0"))) indicatorHits++;
   }
   // With an indicator threshold of 8 or more, a family matches on full anchors plus at least 4
   // indicators, or on enough indicators plus the API trio. Otherwise anchors alone decide, and
   // the first matching family wins.
   if (f.Indicators != null && f.IndicatorThreshold>=8) {
    if ((anchorHits >= f.Threshold && indicatorHits >= 4) || (indicatorHits >= f.IndicatorThreshold && apiTrio)) return f.Code;
   }
   else if (anchorHits >= f.Threshold) return f.Code;
  }
  return null;
 }
}

public sealed class Block { public uint Rva { get; set; } public int Length { get; set; } public string Hash { get; set; } }
public sealed class ImageRule { public string Name { get; set; } public string Hash { get; set; } public uint ImageBase { get; set; } public Block[] Blocks { get; set; } public Block[] Critical { get; set; } }
public sealed class Family { public string Code { get; set; } public Block[] Anchors { get; set; } public int Threshold { get; set; } public string[] Indicators { get; set; } public int IndicatorThreshold { get; set; } }
public sealed class Policy {
 public int Version { get; set; } public string Release { get; set; }
 public ImageRule Client { get; set; } public ImageRule Module { get; set; }
 public string ServiceHash { get; set; } public Family[] Families { get; set; }
 public bool ReportOnly { get; set; } public bool RejectUntrustedMemoryAccess { get; set; }
 public string[] TrustedMemoryReaders { get; set; }
 public bool WarnUnsignedMemoryWriters { get; set; } public bool BanUnsignedMemoryWriters { get; set; }
 public MemoryWriterPolicy MemoryWriters { get; set; }
 public ModuleTrustPolicy ModuleTrust { get; set; }
 public static Policy Load(string folder) {
  // The signature must cover the exact JSON bytes; verification happens before any parsing, so an
  // unsigned change is rejected before it is deserialized.
  byte[] text=File.ReadAllBytes(Path.Combine(folder,"guard-policy.json")), sig=File.ReadAllBytes(Path.Combine(folder,"guard-policy.sig"));
  using (var rsa=new RSACryptoServiceProvider()) { rsa.FromXmlString("<RSAKeyValue><Modulus>tkj3j8z+pPpXg7H0jvS78oHpb7+dfinPvQOyBRXLrtH5AOVX0jcU/muFVCMK+B22xzAiFCZ6CgvpG6o/Z+J0xQSwJF4pagWlweFKZtcUwQpPlFkG2yrJZue8R15zpvHFILf9zAHNadxwqxC04BAZSCbBdrZNfQ4mAey/DgqH14+HkBQ2f4KN+6R7GhcxllNHdX9jqvX+PLT/TlZS6bBwPoxNsQC+AO11wb3EwfOcB+kLsLTOCmveuqR1v41dboJ8iLNzpjWIl+S6TYb4Mq85RvZ6zVNimsV2M5pzfNVErIPQDR3NmT96TtxReBs5XfgDwyocluwh0BFtE9tJG0oTJ9gwoqfbIWEuK8Ugr0VNeRma0PTDnXCBwNjnJwc13pnYI7BmMb5juMUfGAtw60tfKg4lpCXialG1X35JdUlosp8qi8KPwDxTrLAgFBPdS4hy/T91xz4ER1pLwdMDd13c+mhmXowtT2SNA+aZDP1p+Y6Fyp/NVutOKyz6NymAbWTb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); if (!rsa.VerifyData(text, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("Guard policy signature rejected"); }
  // Only version 1 is accepted, and each image rule may list at most 2000 rotating blocks.
  var p=new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Policy>(Encoding.UTF8.GetString(text)); if(p.Version!=1||p.Client==null||p.Module==null||p.Families==null||p.Client.Blocks.Length>2000||p.Module.Blocks.Length>2000) throw new InvalidDataException("Guard policy invalid");
  // Each family needs at least 5 anchors to match and no more than it lists. Trusted reader pins
  // must be 64 hex characters, the length of a SHA-256 hex digest.
  foreach(Family f in p.Families) if(f.Threshold<5||f.Threshold>f.Anchors.Length) throw new InvalidDataException("Weak family rule"); if(p.ModuleTrust!=null) p.ModuleTrust.Validate(); if(p.MemoryWriters!=null) p.MemoryWriters.Validate(); if(p.TrustedMemoryReaders!=null && (p.TrustedMemoryReaders.Length>2048 || p.TrustedMemoryReaders.Any(pin=>pin==null || pin.Length!=64 || pin.Any(c=>!Uri.IsHexDigit(c))))) throw new InvalidDataException("MEMORY_WRITER_HASH"); if(p.WarnUnsignedMemoryWriters && p.BanUnsignedMemoryWriters) throw new InvalidDataException("Conflicting unsigned writer policy"); return p; }
}
public static class Hashing {
 /// <summary>
 /// Lowercase hex, matching the lowercase digests compared in Match and ImageMonitor.Check.
 /// </summary>
 public static string Bytes(byte[] b){using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 public static string FileHash(string p){using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
}
public sealed class Pe {
 /// <summary>
 /// Each section tuple holds virtual address, raw size, raw file offset and characteristics, in
 /// that order.
 /// </summary>
 public readonly byte[] Data; public readonly uint ImageBase; public readonly List<Tuple<uint,uint,uint,uint>> Sections=new List<Tuple<uint,uint,uint,uint>>();
 public readonly uint[] Relocs; public readonly uint[] Iat; public readonly uint Size;
 /// <summary>
 /// Raw ranges are checked against the buffer here, so Offset's results point inside Data.
 /// </summary>
 public Pe(byte[] b){Data=b; if(b.Length<256||U16(0)!=0x5A4D) throw new InvalidDataException("MZ"); int nt=checked((int)U32(0x3C)); if(nt<64||nt>b.Length-248||U32(nt)!=0x00004550||U16(nt+24)!=0x10b) throw new InvalidDataException("PE32"); int opt=nt+24; int n=U16(nt+6); int table=opt+U16(nt+20); ImageBase=U32(opt+28); Size=U32(opt+56); if(n<1||n>96||Size>268435456) throw new InvalidDataException("PE sections"); for(int i=0;i<n;i++){ int p=table+40*i; uint va=U32(p+12), raw=U32(p+16), ro=U32(p+20), ch=U32(p+36); if(ro+(ulong)raw>(ulong)b.Length) throw new InvalidDataException("PE raw range"); Sections.Add(Tuple.Create(va,raw,ro,ch));}
  // Reads the base relocation directory, entry 5 of the PE32 data directories. Only type 3
  // entries, which patch a full 32-bit address, are kept, as RVAs of page plus the low 12 bits.
  var rel=new List<uint>(); uint relRva=U32(opt+96+40),relSize=U32(opt+100+40); if(relRva!=0 && relSize!=0){int o=Offset(relRva); int end=checked(o+(int)relSize); if(end>b.Length) throw new InvalidDataException("Reloc range"); while(o+8<=end){uint page=U32(o),bs=U32(o+4); if(bs<8 || (bs&1)!=0 || bs>end-o) throw new InvalidDataException("Reloc length"); for(int e=o+8;e<o+bs;e+=2){uint v=U16(e); if((v>>12)==3) rel.Add(page+(v&0xfff));} o+=(int)bs;}}
  Relocs=rel.ToArray();
  // Records every import address slot RVA, following the lookup table when present and otherwise
  // the address table itself. Descriptors stop at an all-zero entry or after 512, and thunks per
  // import at 8192.
  var iat=new List<uint>(); uint imp=U32(opt+104); if(imp!=0){int p=Offset(imp); for(int i=0;i<512;i++){uint orig=U32(p),name=U32(p+12),first=U32(p+16); if(orig==0&&name==0&&first==0) break; if(first==0) throw new InvalidDataException("Import thunk"); uint t=orig!=0?orig:first; for(uint n2=0;n2<8192;n2++){ if(U32(Offset(t+n2*4))==0) break; iat.Add(first+n2*4);}p+=20;}}
  Iat=iat.ToArray();
 }
 ushort U16(int p){if(p<0||p>Data.Length-2) throw new InvalidDataException("PE bounds"); return BitConverter.ToUInt16(Data,p);} uint U32(int p){if(p<0||p>Data.Length-4) throw new InvalidDataException("PE bounds"); return BitConverter.ToUInt32(Data,p);}
 /// <summary>
 /// Maps an RVA to a file offset only within a section's raw bytes; RVAs that fall only in a
 /// section's zero-filled tail throw.
 /// </summary>
 public int Offset(uint rva){foreach(var s in Sections) if(rva>=s.Item1 && rva-s.Item1<s.Item2) return checked((int)(s.Item3+rva-s.Item1)); throw new InvalidDataException("RVA unmapped");}
 public byte[] Canonical(uint rva,int length){int o=Offset(rva); byte[] b=new byte[length]; Buffer.BlockCopy(Data,o,b,0,length); Normalize(b,rva,ImageBase); return b;}
 /// <summary>
 /// Subtracts the load base from every relocated 32-bit value that lies wholly inside the block and
 /// zeroes import slots. A file value of base+0x1234 and a memory value of runtime base+0x1234 both
 /// become 0x1234, so file and memory hashes agree.
 /// </summary>
 public void Normalize(byte[] b,uint rva,uint actualBase){foreach(uint r in Relocs) if(r>=rva && r+4ul<=(ulong)((long)rva+b.Length)){int i=(int)(r-rva);Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToUInt32(b,i)-actualBase),0,b,i,4);} foreach(uint i in Iat) if(i>=rva && i+4ul<=(ulong)((long)rva+b.Length))Array.Clear(b,(int)(i-rva),4);}
}
public static class Detection { public static string Match(byte[] bytes, Policy policy){ return FamilyDetection.Match(bytes,policy); } }
public static class Native{
 [DllImport("kernel32.dll",SetLastError=true)] public static extern IntPtr OpenProcess(uint access,bool inherit,int pid); [DllImport("kernel32.dll",SetLastError=true)] public static extern bool ReadProcessMemory(IntPtr h,IntPtr a,byte[] b,UIntPtr n,out UIntPtr read); [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
 [DllImport("kernel32.dll",SetLastError=true)] public static extern bool TerminateProcess(IntPtr h,uint code);
 [DllImport("kernel32.dll")] public static extern bool GetNamedPipeClientProcessId(SafePipeHandle h,out uint pid);
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] public struct Mod{public uint size,id,pid,global,usage;public IntPtr address;public uint bytes;public IntPtr handle;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)]public string name;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string path;}
 [DllImport("kernel32.dll",SetLastError=true)] public static extern IntPtr CreateToolhelp32Snapshot(uint flags,uint pid); [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] public static extern bool Module32FirstW(IntPtr h,ref Mod m); [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] public static extern bool Module32NextW(IntPtr h,ref Mod m);
 /// <summary>
 /// The snapshot handle is closed even when enumeration throws. size is reset before each Next
 /// call, and modules sharing a base address are reduced to the first seen.
 /// </summary>
 public static List<Mod> Modules(int pid){var r=new List<Mod>(); IntPtr h=CreateToolhelp32Snapshot(0x00000018,(uint)pid); if(h==new IntPtr(-1)) throw new IOException("Module snapshot failed"); try{Mod m=new Mod(); m.size=(uint)Marshal.SizeOf(typeof(Mod)); if(!Module32FirstW(h,ref m)) throw new IOException("Module enumeration failed"); do{r.Add(m); m.size=(uint)Marshal.SizeOf(typeof(Mod));}while(Module32NextW(h,ref m));}finally{CloseHandle(h);} return r.GroupBy(m=>m.address).Select(g=>g.First()).ToList();}
 /// <summary>
 /// A partial read counts as failure, so callers never hash a half-filled buffer.
 /// </summary>
 public static byte[] Read(IntPtr h,uint address,int n){byte[] b=new byte[n]; UIntPtr got; if(!ReadProcessMemory(h,new IntPtr(address),b,(UIntPtr)(ulong)n,out got)||got.ToUInt64()!=(ulong)n) throw new IOException("Guard cannot read client"); return b;}
}
public sealed class ImageMonitor{
 readonly IntPtr handle; readonly uint address; readonly Pe pe; readonly ImageRule rule; int cursor;
 /// <summary>
 /// The on-disk file must hash to the approved value and carry the expected preferred base before
 /// any memory is checked.
 /// </summary>
 public ImageMonitor(IntPtr h,uint a,string path,ImageRule r){handle=h;address=a;rule=r;byte[] file=File.ReadAllBytes(path);if(!string.Equals(Hashing.Bytes(file),r.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("APPROVED_FILE_MISMATCH"); pe=new Pe(file); if(pe.ImageBase!=r.ImageBase) throw new InvalidDataException("Image base");}
 public void Check(Block b){byte[] raw=Native.Read(handle,checked(address+b.Rva),b.Length);pe.Normalize(raw,b.Rva,address);if(Hashing.Bytes(raw)!=b.Hash)throw new InvalidDataException("CODE_MODIFIED");}
 /// <summary>
 /// Every critical block is checked on each tick, then up to 16 rotating blocks from cursor. With
 /// 40 blocks, cursor goes 0, 16, 32, then wraps to 8.
 /// </summary>
 public void Tick(){foreach(Block b in rule.Critical)Check(b);for(int i=0;i<16 && rule.Blocks.Length>0;i++){Check(rule.Blocks[cursor]);cursor=(cursor+1)%rule.Blocks.Length;}}
}
}
