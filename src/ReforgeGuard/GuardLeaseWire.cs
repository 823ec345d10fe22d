/*
 * Builds and authenticates the fixed-size binary messages of the lease protocol. Request lays out
 * an 84-byte lease request, TicketHash gives the SHA-256 of a ticket string for it, and
 * Authenticate computes the HMAC-SHA256 tag that closes a 168-byte reply. Integers are written
 * with BitConverter, so they are in the platform's byte order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace ReforgeGuard{
/// <summary>
/// RequestSize is 8 tag bytes + 32 hash + 32 nonce + 4 pid + 8 start ticks = 84. ReplySize is the
/// 136 signed bytes plus the 32-byte tag = 168. BuildId is mixed into every tag, so a reply only
/// checks out against the same build string.
/// </summary>
internal static class GuardLeaseWire{public const string Pipe="AlvoNexGuardLeaseV1";public const int RequestSize=84;public const int ReplySize=168;public const string BuildId="2026.11.6.2";
 /// <summary>
 /// The MAC covers an ASCII prefix with the build string between NUL separators, then the whole
 /// request, then the signed part. The trailing NUL keeps the end of the build string from running
 /// into the request bytes. The request length is not checked here.
 /// </summary>
 public static byte[] Authenticate(byte[] key,string build,byte[] request,byte[] signed){if(key==null||key.Length!=32||signed.Length!=136||string.IsNullOrEmpty(build)||build.Length>64)throw new ArgumentException("Invalid release credential");byte[] prefix=Encoding.ASCII.GetBytes("R2-GUARD-LEASE-V2\0"+build+"\0");byte[] data=new byte[prefix.Length+request.Length+signed.Length];Buffer.BlockCopy(prefix,0,data,0,prefix.Length);Buffer.BlockCopy(request,0,data,prefix.Length,request.Length);Buffer.BlockCopy(signed,0,data,prefix.Length+request.Length,signed.Length);using(var hmac=new HMACSHA256(key))return hmac.ComputeHash(data);}
 public static byte[] TicketHash(string token){using(var sha=SHA256.Create())return sha.ComputeHash(Encoding.ASCII.GetBytes(token));}
 /// <summary>
 /// The layout is the ASCII tag "R2LIVE01" at 0, hash at 8, nonce at 40, pid at 72 (4 bytes) and
 /// start ticks at 76 (8 bytes). Lease reads pid and start time back from the same offsets.
 /// </summary>
 public static byte[] Request(byte[] hash,byte[] nonce,int pid,long started){if(hash.Length!=32||nonce.Length!=32||pid<=0||started<=0)throw new ArgumentException("Invalid Guard lease request");var r=new byte[RequestSize];Buffer.BlockCopy(Encoding.ASCII.GetBytes("R2LIVE01"),0,r,0,8);Buffer.BlockCopy(hash,0,r,8,32);Buffer.BlockCopy(nonce,0,r,40,32);Buffer.BlockCopy(BitConverter.GetBytes(pid),0,r,72,4);Buffer.BlockCopy(BitConverter.GetBytes(started),0,r,76,8);return r;}}
}
