/*
 * Keeps the launched game processes in one Windows job object, which is created on the first add
 * and set so that the kernel ends every member when the job handle closes. AddNative and Dispose
 * share one lock, so no process is assigned after disposal and the handle is not closed while an
 * assignment is running. Callers add each started process and dispose the instance to end them
 * all.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalreTo
{
    /// <summary>
    /// A Windows job object holding the launched clients. The job is created with
    /// KILL_ON_JOB_CLOSE, so disposing it ends every client it holds.
    /// </summary>
    public sealed class ProcessJob : IDisposable
    {
        /// <summary>
        /// Mirrors the native JOBOBJECT_BASIC_LIMIT_INFORMATION field by field. Sequential layout
        /// and pointer-sized UIntPtr members keep the offsets the kernel expects in both 32- and
        /// 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimitInformation
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        /// <summary>
        /// The extended structure starts with the basic one, followed by I/O counters and memory
        /// limits. Only LimitFlags is set, and every other member stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimitInformation
        {
            public BasicLimitInformation BasicLimitInformation;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount,
                ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        const int JobObjectExtendedLimitInformation = 9;
        const uint KillOnJobClose = 0x2000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        readonly object gate = new object();
        IntPtr job;
        bool disposed;

        public void Add(Process process) { AddNative(process.Handle); }

        /// <summary>
        /// A client already placed in the job through its native handle is not assigned again.
        /// </summary>
        public void AddNative(IntPtr handle)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(ProcessJob));
                // The job is created with the first client, so a launcher that never starts the
                // game makes no job object.
                if (job == IntPtr.Zero) job = Create();
                bool held;
                // A failed query is not treated as an error here; the code goes on to
                // AssignProcessToJobObject, which reports its own failure as a Win32Exception.
                if (IsProcessInJob(handle, job, out held) && held) return;
                if (!AssignProcessToJobObject(job, handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        static IntPtr Create()
        {
            IntPtr created = CreateJobObject(IntPtr.Zero, null);
            if (created == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var limits = new ExtendedLimitInformation();
            limits.BasicLimitInformation.LimitFlags = KillOnJobClose;
            // The length passed is the managed size of the whole extended structure, which matches
            // the native size because the layouts correspond.
            if (!SetInformationJobObject(created, JobObjectExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(ExtendedLimitInformation))))
            {
                int error = Marshal.GetLastWin32Error();
                // The new handle is closed before throwing, so a job that could not be configured
                // is not left open. The job field then stays zero, so the next AddNative tries to
                // create a job again.
                CloseHandle(created);
                throw new Win32Exception(error);
            }
            return created;
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeated Dispose calls do nothing. The disposed flag also makes later adds throw
                // instead of quietly creating a fresh job.
                if (disposed) return;
                disposed = true;
                // Closing this handle is what triggers kill-on-close, which ends every process
                // still in the job.
                if (job != IntPtr.Zero) CloseHandle(job);
                job = IntPtr.Zero;
            }
        }
    }
}
