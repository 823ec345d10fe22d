/*
 * Matches executables against SecuritySignature entries by exact byte size and then SHA-256.
 * FindRunningMatch walks every running process, resolves its image path through Win32 calls and
 * returns the first signature that matches, or null. MatchesFile applies the same size-then-hash
 * test to a single path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace TalreTo
{
    internal static class BotDetector
    {
        [DllImport("kernel32.dll",SetLastError=true)] private static extern IntPtr OpenProcess(uint access,bool inheritHandle,int processId);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder path,ref int size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        public static SecuritySignature FindRunningMatch(IEnumerable<SecuritySignature> signatures)
        {
            // A null list means no match; the list is enumerated again for every process, so it
            // must be re-iterable.
            if(signatures==null)return null;
            foreach(Process process in Process.GetProcesses())
            {
                try
                {
                    string path=ProcessPath(process.Id); if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))continue;
                    FileInfo info=new FileInfo(path);
                    foreach(SecuritySignature signature in signatures)
                        if(signature!=null&&signature.FileSize>0&&info.Length==signature.FileSize&&!string.IsNullOrWhiteSpace(signature.Sha256)&&string.Equals(Hash(path),signature.Sha256,StringComparison.OrdinalIgnoreCase))
                            return signature;
                }catch{continue;}finally{process.Dispose();}
            }
            return null;
        }

        internal static bool MatchesFile(string path,SecuritySignature signature)
        {
            if(signature==null||!File.Exists(path))return false;
            // The && short-circuit means hashing happens only when the file length equals
            // signature.FileSize.
            return new FileInfo(path).Length==signature.FileSize&&string.Equals(Hash(path),signature.Sha256,StringComparison.OrdinalIgnoreCase);
        }

        private static string ProcessPath(int processId)
        {
            IntPtr handle=OpenProcess(0x1000,false,processId);
            // A zero handle, as when the process cannot be opened, gives a null path, which the
            // caller skips.
            if(handle==IntPtr.Zero)return null;
            try
            {
                // The buffer holds 32768 characters; size goes in as the capacity and comes back
                // as the length written.
                StringBuilder value=new StringBuilder(32768); int size=value.Capacity;
                return QueryFullProcessImageName(handle,0,value,ref size)?value.ToString():null;
            }finally{CloseHandle(handle);}
        }

        private static string Hash(string path)
        {
            using(SHA256 sha=SHA256.Create())
            using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
        }
    }
}
