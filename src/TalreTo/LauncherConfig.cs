using System.Collections.Generic;
using ReforgeGuard;

namespace TalreTo
{
    /// <summary>
    /// The launcher's settings, read from launcher.json beside the executable.
    /// </summary>
    public sealed class LauncherConfig
    {
        public string ProductName { get; set; }
        public string AuthUrl { get; set; }
        /// <summary>
        /// Does not change what this file stores; only launcher code reading this setting decides
        /// its effect.
        /// </summary>
        public bool AllowLaunchWithoutAuth { get; set; }
        public string ManifestUrl { get; set; }
        public string GameDirectory { get; set; }
        public string InstallFolderName { get; set; }
        public string GameExecutable { get; set; }
        public string GameArguments { get; set; }
        public string OptionsExecutable { get; set; }
        public string LauncherUpdateManifestUrl { get; set; }
        public string LauncherVersion { get; set; }
        public string RegistrationApiUrl { get; set; }
        public string PasswordResetApiUrl { get; set; }
        public string SecurityReportUrl { get; set; }
        public SecuritySignature[] SecuritySignatures { get; set; }
    }

    /// <summary>
    /// A known prohibited program, or a finding reported to the portal.
    /// </summary>
    public sealed class SecuritySignature
    {
        public string DetectionCode { get; set; }
        public string Sha256 { get; set; }
        public long FileSize { get; set; }
        public ProgramEvidence Program { get; set; }
    }

    /// <summary>
    /// Per-user state saved as settings.json under LocalApplicationData.
    /// </summary>
    public sealed class UserSettings
    {
        public string GameDirectory { get; set; }
        public string ClientVersion { get; set; }
        public string LauncherVersion { get; set; }
        public string ActiveLogin { get; set; }
        /// <summary>
        /// A settings file without an Accounts key keeps this empty list, but an explicit null in
        /// the JSON still sets null.
        /// </summary>
        public List<SavedAccount> Accounts { get; set; } = new List<SavedAccount>();
    }

    public sealed class SavedAccount
    {
        public string Login { get; set; }
        public string ProtectedPassword { get; set; }
    }

    public sealed class UpdateManifest
    {
        public string Version { get; set; }
        /// <summary>
        /// Given without a trailing slash, as in ClientUpdateTests: with base ".../files", the file
        /// a.txt is fetched as files/a.txt.
        /// </summary>
        public string BaseUrl { get; set; }
        public List<ManifestFile> Files { get; set; }
    }

    public sealed class UpdateStatus
    {
        public string Text { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Runs 0 to 100; ClientUpdateTests expects one update's values never to decrease and to
        /// end at exactly 100.
        /// </summary>
        public double Percent { get; set; }
    }

    public sealed class LauncherUpdateManifest
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Message { get; set; }
    }
}
