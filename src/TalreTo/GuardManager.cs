using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using ReforgeGuard;

namespace TalreTo
{
    /// <summary>
    /// Starts the game client under AlvoNex Guard: installs or refreshes the guard service from
    /// the game folder, starts the client suspended so it joins the job before running any code,
    /// and checks the running processes against the launcher's signatures.
    /// </summary>
    internal static class GuardManager
    {
        /// <summary>
        /// The launcher's signatures; MainForm.BuildAntiCheat hands them over.
        /// </summary>
        internal static SecuritySignature[] Signatures;

        static readonly string[] GuardFiles = { "AlvoNexGuard.exe", "guard-policy.json", "guard-policy.sig" };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        const uint CreateSuspended = 0x00000004;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcess(string application, StringBuilder commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory,
            ref StartupInfo startup, out ProcessInformation information);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// When the service is missing or stopped, or its installed files differ from the guard
        /// shipped in the game folder, the shipped AlvoNexGuard.exe installs itself elevated, as
        /// GuardService.Uninstall relaunches itself.
        /// </summary>
        public static void Prepare(string executable)
        {
            string gameDir = Path.GetDirectoryName(Path.GetFullPath(executable));
            try
            {
                if (IsCurrent(gameDir)) return;
                string installer = Path.Combine(gameDir, "AlvoNexGuard.exe");
                if (!File.Exists(installer)) throw new FileNotFoundException("В папке игры нет AlvoNexGuard.exe.", installer);
                var elevated = new ProcessStartInfo(installer, "--install \"" + gameDir + "\"") { UseShellExecute = true, Verb = "runas" };
                using (Process process = Process.Start(elevated))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new IOException("установка завершилась с кодом " + process.ExitCode + ".");
                }
                if (!IsCurrent(gameDir)) throw new IOException("служба не запущена после установки.");
            }
            catch (Exception error)
            {
                throw new InvalidOperationException("Не удалось запустить защиту AlvoNex Guard: " + error.Message, error);
            }
        }

        static bool IsCurrent(string gameDir)
        {
            using (var service = new ServiceController(GuardService.ServiceId))
            {
                // A missing service throws InvalidOperationException, as in GuardService.Install.
                try { if (service.Status != ServiceControllerStatus.Running) return false; }
                catch (InvalidOperationException) { return false; }
            }
            foreach (string name in GuardFiles)
            {
                string installed = Path.Combine(GuardService.Home, name), shipped = Path.Combine(gameDir, name);
                if (!File.Exists(installed) || !File.Exists(shipped) || Hashing.FileHash(installed) != Hashing.FileHash(shipped))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The client is created suspended and handed to onHandle before its first instruction,
        /// so it cannot start a child outside the job.
        /// </summary>
        public static Process StartProtected(string executable, string arguments, string dir, Action<IntPtr> onHandle)
        {
            var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)) };
            var commandLine = new StringBuilder("\"" + executable + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
            ProcessInformation information;
            if (!CreateProcess(executable, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateSuspended, IntPtr.Zero, dir,
                ref startup, out information))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                Process process;
                try
                {
                    onHandle(information.hProcess);
                    process = Process.GetProcessById(information.dwProcessId);
                    if (ResumeThread(information.hThread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                catch
                {
                    TerminateProcess(information.hProcess, 1);
                    throw;
                }
                return process;
            }
            finally
            {
                CloseHandle(information.hThread);
                CloseHandle(information.hProcess);
            }
        }

        public static string FindBot()
        {
            SecuritySignature match = BotDetector.FindRunningMatch(Signatures);
            return match == null ? null : match.DetectionCode;
        }
    }
}
