/*
 * Holds one observed access to the client process: the pid of the process that holds it and its
 * raw access mask.
 */
using System.Diagnostics;using System.IO;
namespace ReforgeGuard{
 public sealed class MemoryAccessEvidence{public int OwnerPid{get;set;}public uint Access{get;set;}}
}
