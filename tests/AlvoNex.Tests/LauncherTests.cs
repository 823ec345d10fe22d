/*
 * Drives the launcher's main form end to end inside the test process. Each test builds a MainForm
 * over a private temporary folder, and most tests point its config URLs at a TestPortal whose
 * handler lambda plays the server. Private fields and handlers are reached through reflection.
 * Async handlers are awaited by pumping the message loop in Wait, so their continuations run on
 * the same thread. Modal dialogs are answered by timers that Drive registers before the call that
 * opens them. Results are read back from the settings JSON on disk and from files written by
 * processes the launcher starts. Tests share process-wide state (environment variables, current
 * directory, default proxy), and disabled parallelization keeps them from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ReforgeGuard;
using TalreTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoNex.Tests
{
    /// <summary>
    /// The launcher's jobs through MainForm as Program starts it; modal dialogs are driven by a
    /// timer that runs inside their message loop.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// One serializer builds portal replies and parses request bodies and the settings file, so
        /// anonymous reply objects reach the launcher with their property names unchanged.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own folder; the N format
        /// drops the dashes from the GUID.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "alvonex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured so Dispose can undo the AntiCheat test's change to the current directory.
        /// </summary>
        readonly string originalDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Every form opened through Open, kept so Dispose can close any the test left open.
        /// </summary>
        readonly List<Form> forms = new List<Form>();

        public LauncherTests()
        {
            Directory.CreateDirectory(root);
            // SettingsPath expects the launcher's settings under this folder; each new instance
            // points the variable at its own root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public void Dispose()
        {
            // Forms are created inside UiThread.Run in every test, so they are closed through it
            // as well.
            UiThread.Run(() =>
            {
                // Setting allowFullExit first makes Close end the form. Without it, Close only
                // hides the form to the tray, as the first test shows, and the form would outlive
                // the test.
                foreach (Form form in forms) if (!form.IsDisposed) { Set(form, "allowFullExit", true); form.Close(); form.Dispose(); }
            });
            Environment.CurrentDirectory = originalDirectory;
            // A folder that cannot be removed because of an IOException is left behind rather than
            // failing the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        string SettingsPath { get { return Path.Combine(root, "data", "AlvoNex Launcher", "settings.json"); } }
        /// <summary>
        /// Re-reads the file on every access, so each assertion sees what is on disk at that
        /// moment; it throws if the file does not exist yet.
        /// </summary>
        UserSettings Settings { get { return Json.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)); } }

        /// <summary>
        /// Writes a settings file before the form opens. The first login becomes active, or none
        /// when called without logins. Every account gets the password secret1, protected the same
        /// way the tests later unprotect it.
        /// </summary>
        void SaveSettings(params string[] logins)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, Json.Serialize(new UserSettings
            {
                ActiveLogin = logins.FirstOrDefault(),
                Accounts = logins.Select(login => new SavedAccount { Login = login, ProtectedPassword = Protect("secret1") }).ToList()
            }));
        }

        static string Protect(string password)
        {
            // DPAPI with CurrentUser scope and no entropy, then Base64, which is the format the
            // sign-in and reset tests decode.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        MainForm Open(LauncherConfig config)
        {
            // root doubles as the launcher's own folder, which is where the launch test places the
            // newer bridge DLL.
            var form = new MainForm(root, config);
            forms.Add(form);
            form.Show();
            // One pump lets handlers queued by Show run before the test inspects the form.
            Application.DoEvents();
            return form;
        }

        static object Get(object target, string name)
        {
            // Looks up the field on the runtime type; a wrong name makes GetField return null, and
            // this line then throws a NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        static object Call(object target, string name, params object[] args)
        {
            // Returns whatever the private method returns; for async methods that is the Task that
            // Run then waits on.
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Polls done and pumps messages between checks, so timers, dialogs and continuations
        /// posted to this thread keep running; gives up with TimeoutException after 30 seconds by
        /// default.
        /// </summary>
        static void Wait(Func<bool> done, int milliseconds = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
                Application.DoEvents();
                // A 5 ms sleep keeps the loop from spinning while nothing is queued.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Blocking on the task directly would stall continuations that need this thread, so
        /// completion is awaited through Wait; Result then rethrows a fault wrapped in
        /// AggregateException.
        /// </summary>
        static T Run<T>(object task) { var t = (Task<T>)task; Wait(() => t.IsCompleted); return t.Result; }
        /// <summary>
        /// After completion, t.Wait only rethrows a failure and no longer blocks.
        /// </summary>
        static void Run(object task) { var t = (Task)task; Wait(() => t.IsCompleted); t.Wait(); }

        static string Text(MainForm form, string label) { return ((Label)Get(form, label)).Text; }
        static string Notice(MainForm form) { return Text(form, "authNotice"); }
        static string PlayText(MainForm form) { return ((Button)Get(form, "playButton")).Text; }

        /// <summary>
        /// Depth-first, each control before its children, so the whole tree of a dialog can be
        /// searched by type or text.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no button carries that text, which fails the test
        /// at the missing caption.
        /// </summary>
        static Button ButtonOf(Control parent, string text) { return All(parent).OfType<Button>().First(b => b.Text == text); }

        /// <summary>
        /// Runs step on each visible open form of type T at each tick until step returns true.
        /// </summary>
        static System.Windows.Forms.Timer Drive<T>(Func<T, bool> step) where T : Form
        {
            // A WinForms timer ticks on this thread's message loop, including the nested loop of a
            // modal ShowDialog, which lets it act inside dialogs opened by the code under test.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The ToArray snapshot keeps the loop valid when step closes a form and OpenForms
                // changes; hidden forms are skipped.
                foreach (T form in Application.OpenForms.Cast<Form>().OfType<T>().Where(f => f.Visible).ToArray())
                    if (step(form)) { timer.Stop(); break; }
            };
            // Callers start driving before the call that shows the dialog; one that might never
            // see its dialog stops the returned timer itself, as the cancel test does.
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Closes the next message box and returns what it said, through Mono's MessageBoxForm.
        /// </summary>
        static Func<string> CatchMessageBox()
        {
            // Written by the timer callback and read through the returned closure; null means no
            // message box has been seen yet, so callers wait for non-null.
            string text = null;
            Drive<Form>(form =>
            {
                // Every visible form passes through this check; returning false leaves unrelated
                // forms alone and keeps the timer running.
                if (form.GetType().Name != "MessageBoxForm") return false;
                text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                form.Close();
                return true;
            });
            return () => text;
        }

        static TestPortal.Reply Reply(object body, int status = 200)
        {
            return new TestPortal.Reply { Status = status, Body = Json.Serialize(body) };
        }

        static Dictionary<string, object> Body(TestPortal.Request request)
        {
            return Json.Deserialize<Dictionary<string, object>>(request.Body);
        }

        /// <summary>
        /// Portal handler for sign-in. Only the password secret1 succeeds, returning a token built
        /// from the login (for example token-player) and a game-argument template with login and
        /// token placeholders. Any other password gets 401 with Success false.
        /// </summary>
        static TestPortal.Reply SignIn(TestPortal.Request request)
        {
            var body = Body(request);
            if ((string)body["password"] != "secret1") return Reply(new { Success = false }, 401);
            return Reply(new { Success = true, Token = "token-" + body["login"], GameArguments = "/login:{login} /token:{token}", ClientMode = "standard" });
        }

        [Fact]
        public void Start_ShowsLoginOrAccounts_AndHidesToTray()
        {
            UiThread.Run(() =>
            {
                MainForm form = Open(new LauncherConfig());
                // With no saved accounts, the play button carries the sign-in caption.
                Assert.Equal("ВОЙТИ", PlayText(form));
                // Closing without allowFullExit hides the form to the tray instead of disposing
                // it.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                Assert.True((bool)Get(form, "trayHintShown"));
                var menu = ((NotifyIcon)Get(form, "trayIcon")).ContextMenuStrip;
                // The tray menu's Open item shows the form again, and its Exit item disposes it.
                menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Открыть").PerformClick();
                Assert.True(form.Visible);
                menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Выход").PerformClick();
                Assert.True(form.IsDisposed);

                // The same root now holds a settings file with one account, so a fresh form opens
                // on the account list with the start-game caption.
                SaveSettings("player");
                Assert.Equal("НАЧАТЬ ИГРУ", PlayText(Open(new LauncherConfig())));
            });
        }

        [Fact]
        public void SignIn_RefusesEmptyAndWrong_SavesProtectedAccountOnSuccess()
        {
            UiThread.Run(() =>
            {
                using (var portal = new TestPortal(false, SignIn))
                {
                    MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url + "/api/v1/auth/login" });
                    // Empty login and password are refused before any request is sent.
                    Assert.False(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    Assert.Equal("Введите логин и пароль", Notice(form));
                    Assert.Empty(portal.Requests);

                    ((RoundTextBox)Get(form, "loginBox")).Text = "player";
                    ((RoundTextBox)Get(form, "passwordBox")).Text = "wrong";
                    // A wrong password reaches the portal, gets 401 and saves nothing.
                    Assert.False(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    Assert.Equal("Неверный логин или пароль", Notice(form));
                    Assert.False(File.Exists(SettingsPath));

                    ((RoundTextBox)Get(form, "passwordBox")).Text = "secret1";
                    // The correct password signs in, switches the form to the start-game caption
                    // and persists the account.
                    Assert.True(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    Assert.Equal("Выполнен вход: player", Text(form, "statusLabel"));
                    Assert.Equal("НАЧАТЬ ИГРУ", PlayText(form));
                    SavedAccount saved = Settings.Accounts.Single();
                    Assert.Equal("secret1", Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(saved.ProtectedPassword), null, DataProtectionScope.CurrentUser)));
                    // Every sign-in request, failed or not, carries a hardware field.
                    Assert.All(portal.Requests, r => Assert.True(Body(r).ContainsKey("hardware")));
                }
            });
        }

        [Fact]
        public void AdminSignIn_ConfirmsNewAddressWithSixDigitCode()
        {
            UiThread.Run(() =>
            {
                // Counts the challenges issued so far; the first challenge gets request id r1 and
                // the second r2.
                int challenges = 0;
                using (var portal = new TestPortal(false, request =>
                {
                    var body = Body(request);
                    // Only a confirmation quoting r2 with code 123456 succeeds; every other
                    // request issues a fresh challenge.
                    if ((string)body["ipCode"] == "123456" && (string)body["ipRequestId"] == "r2")
                        return Reply(new { Success = true, Token = "admin-token", ClientMode = "admin" });
                    challenges++;
                    return Reply(new { Success = false, RequiresIpConfirmation = true, IpRequestId = "r" + challenges, Message = "Код отправлен" });
                }))
                {
                    MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url });
                    ((RoundTextBox)Get(form, "loginBox")).Text = "admin";
                    ((RoundTextBox)Get(form, "passwordBox")).Text = "secret1";
                    string refused = null;
                    int step = 0;
                    // The dialog is driven in three steps. A code containing letters is refused
                    // locally. A resend then asks for a new challenge. Once that second request is
                    // in, the correct code completes sign-in.
                    Drive<AdminIpConfirmationForm>(dialog =>
                    {
                        var code = (RoundTextBox)Get(dialog, "codeBox");
                        // Ticks are skipped while the code box is disabled.
                        if (!code.Enabled) return false;
                        // The status label is read right after the click; the request count
                        // asserted later shows that no request went out for the malformed code.
                        if (step == 0) { code.Text = "12ab56"; ButtonOf(dialog, "ПОДТВЕРДИТЬ И ВОЙТИ").PerformClick(); refused = ((Label)Get(dialog, "status")).Text; }
                        else if (step == 1) ButtonOf(dialog, "ОТПРАВИТЬ ЕЩЁ РАЗ").PerformClick();
                        else if (step == 2 && portal.Requests.Count == 2) { code.Text = "123456"; ButtonOf(dialog, "ПОДТВЕРДИТЬ И ВОЙТИ").PerformClick(); return true; }
                        else return false;
                        // Each handled step advances the counter; returning false keeps the timer
                        // running for the next step.
                        step++;
                        return false;
                    });
                    Assert.True(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    Assert.Equal("Введите шестизначный код из письма.", refused);
                    // Three requests: the initial sign-in, the resend and the confirmation; the
                    // malformed code added none.
                    Assert.Equal(3, portal.Requests.Count);
                    // The second request is the resend, and it flags itself with resendIpCode
                    // true.
                    Assert.Equal(true, Body(portal.Requests[1])["resendIpCode"]);
                    Assert.Equal("Выполнен вход: admin", Text(form, "statusLabel"));
                }
            });
        }

        [Fact]
        public void BlockedAccount_ShowsNoticeAndBlockDialogWithServerMessage()
        {
            UiThread.Run(() =>
            {
                // Every request gets 403 with the account_blocked code and a server message.
                using (var portal = new TestPortal(false, request =>
                    Reply(new { Success = false, Code = "account_blocked", Message = "Заблокирован до 15.12.2026" }, 403)))
                {
                    MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url });
                    ((RoundTextBox)Get(form, "loginBox")).Text = "player";
                    ((RoundTextBox)Get(form, "passwordBox")).Text = "secret1";
                    string shown = null;
                    // Collects the text of every control in the block dialog, then closes it with
                    // OK.
                    Drive<AccountBlockDialog>(dialog =>
                    {
                        shown = string.Join("\n", All(dialog).Select(c => c.Text));
                        dialog.DialogResult = DialogResult.OK;
                        return true;
                    });
                    // Sign-in fails, the notice points to the block dialog, and that dialog showed
                    // both the server message and the login.
                    Assert.False(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    Assert.Equal("Аккаунт заблокирован. Подробности указаны в окне блокировки", Notice(form));
                    Assert.Contains("Заблокирован до 15.12.2026", shown);
                    Assert.Contains("player", shown);
                }
            });
        }

        [Fact]
        public void SavedAccounts_SwitchRemoveAddAndGoBack()
        {
            UiThread.Run(() =>
            {
                // Two saved accounts, with first active.
                SaveSettings("first", "second");
                MainForm form = Open(new LauncherConfig());
                var list = (BufferedListBox)Get(form, "accountBox");
                // Changing the selection alone makes the account active and saves it at once.
                list.SelectedIndex = 1;
                Assert.Equal("second", Settings.ActiveLogin);
                Assert.Equal("Активный аккаунт: second", Text(form, "statusLabel"));

                Drive<AccountRemovalDialog>(dialog => { ButtonOf(dialog, "УДАЛИТЬ").PerformClick(); return true; });
                // A left click 10 px in from the right edge and 5 px down, in the top row, hits
                // the first account's remove control; the driven dialog confirms the removal.
                Call(form, "AccountBoxMouseClick", list, new MouseEventArgs(MouseButtons.Left, 1, list.ClientSize.Width - 10, 5, 0));
                // Only second remains, and it stays active.
                Assert.Equal(new[] { "second" }, Settings.Accounts.Select(a => a.Login));
                Assert.Equal("second", Settings.ActiveLogin);

                ((Button)Get(form, "addAccountButton")).PerformClick();
                // The add button switched the form to the empty sign-in view.
                Assert.Equal("ВОЙТИ", PlayText(form));
                ((Button)Get(form, "backToAccountsButton")).PerformClick();
                // Going back restores the account list's caption.
                Assert.Equal("НАЧАТЬ ИГРУ", PlayText(form));

                // A saved password that no longer decrypts leaves the login form open to type it again.
                ((UserSettings)Get(form, "userSettings")).Accounts[0].ProtectedPassword = "AAAA";
                // After the removal Accounts[0] is second, so the login box comes back prefilled
                // with it.
                Run(Call(form, "LaunchActiveAccount"));
                Assert.Equal("ВОЙТИ", PlayText(form));
                Assert.Equal("second", ((RoundTextBox)Get(form, "loginBox")).Text);
                Assert.Equal("Введите пароль для этого аккаунта ещё раз", Notice(form));
            });
        }

        /// <summary>
        /// Answers the next folder dialog with path, through Mono's dialog form and its owner.
        /// </summary>
        static void ChooseFolder(string path)
        {
            // Checks each visible form for a private owner field holding a FolderBrowserDialog;
            // forms without that field yield null through ?. and are passed over.
            Drive<Form>(dialog =>
            {
                var owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as FolderBrowserDialog;
                if (owner == null) return false;
                // Setting the owner's SelectedPath and the form's DialogResult makes ShowDialog
                // return OK with this path.
                owner.SelectedPath = path;
                dialog.DialogResult = DialogResult.OK;
                return true;
            });
        }

        [Fact]
        public void GameFolder_ChosenFolderGetsAlvoNexSubfolderAndIsSaved()
        {
            UiThread.Run(() =>
            {
                // A parent folder with no client in it.
                string parent = Directory.CreateDirectory(Path.Combine(root, "Games")).FullName;
                MainForm form = Open(new LauncherConfig { ManifestUrl = "https://localhost:1/client/manifest.json" });
                var button = (Button)Get(form, "directoryButton");
                // Before a game folder is known, the button offers installation.
                Assert.Equal("УСТАНОВИТЬ ИГРУ", button.Text);
                ChooseFolder(parent);
                button.PerformClick();
                // Choosing a folder without the client installs into an AlvoNex subfolder inside
                // it, which is created and saved.
                string installed = Path.Combine(parent, "AlvoNex");
                Assert.True(Directory.Exists(installed));
                Assert.Equal(installed, Settings.GameDirectory);

                // Once the folder holds R2ClientRU.exe, choosing it again keeps it as is rather
                // than nesting another subfolder, and the button switches to the game-folder
                // caption.
                File.WriteAllText(Path.Combine(installed, "R2ClientRU.exe"), "client");
                ChooseFolder(installed);
                button.PerformClick();
                Assert.Equal(installed, Settings.GameDirectory);
                Assert.Equal("ПАПКА ИГРЫ", button.Text);
            });
        }

        [Fact]
        public void Options_StartsOptionsToolInGameFolder_OrSaysItIsMissing()
        {
            UiThread.Run(() =>
            {
                string game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
                MainForm form = Open(new LauncherConfig { GameDirectory = game, ManifestUrl = "https://localhost:1/client/manifest.json" });
                // The message box catcher is started before the click that opens the box.
                Func<string> message = CatchMessageBox();
                ((Button)Get(form, "optionsButton")).PerformClick();
                Wait(() => message() != null);
                // Without R2OptionRU.exe in the game folder, a message box names the missing file.
                Assert.StartsWith("В папке игры отсутствует R2OptionRU.exe", message());

                // R2ClientRU.exe from the test output is copied in under the options tool's name.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R2ClientRU.exe"), Path.Combine(game, "R2OptionRU.exe"));
                ((Button)Get(form, "optionsButton")).PerformClick();
                string record = Path.Combine(game, "R2OptionRU.exe.started.txt");
                // The wait passes only when a record file next to the tool exists and mentions the
                // game folder, which ties the started tool to that folder.
                Wait(() => File.Exists(record) && File.ReadAllText(record).Contains(game));
            });
        }

        [Fact]
        public void Launch_SignsInChecksFilesInstallsBridgeAndStopsAtGuardHere()
        {
            UiThread.Run(() =>
            {
                string game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
                // The manifest lists this file with its size and uppercase SHA-256 hex, so the
                // launcher downloads it into the empty game folder.
                byte[] client = Encoding.ASCII.GetBytes("stand-in client");
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(client)).Replace("-", "");
                // root is also the launcher folder passed to MainForm, so this is the newer
                // bridge; the game folder holds an older one.
                File.WriteAllText(Path.Combine(root, "PorteAuthForClient.dll"), "new bridge");
                File.WriteAllText(Path.Combine(game, "PorteAuthForClient.dll"), "old bridge");
                // One saved account whose password the SignIn handler accepts.
                SaveSettings("player");
                using (var portal = new TestPortal(false, request =>
                {
                    if (request.Path == "/client/manifest.json")
                        return Reply(new { Version = "20261214-093000", BaseUrl = "http://localhost:" + request.Headers["Host"].Split(':')[1] + "/files",
                            Files = new[] { new { Path = "R2ClientRU.exe", Size = client.Length, Sha256 = hash } } });
                    if (request.Path == "/files/R2ClientRU.exe") return new TestPortal.Reply { Body = "stand-in client" };
                    return SignIn(request);
                }))
                {
                    MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url + "/auth", ManifestUrl = portal.Url + "/client/manifest.json", GameDirectory = game });
                    Run(Call(form, "LaunchActiveAccount"));
                    // Two sign-in requests reach the auth path during one launch.
                    Assert.Equal(2, portal.Requests.Count(r => r.Path == "/auth"));
                    Assert.Equal("stand-in client", File.ReadAllText(Path.Combine(game, "R2ClientRU.exe")));
                    Assert.Equal("20261214-093000", Settings.ClientVersion);
                    // The bridge in the game folder is replaced by the launcher's copy, and the
                    // old one is kept with a legacy-backup suffix.
                    Assert.Equal("new bridge", File.ReadAllText(Path.Combine(game, "PorteAuthForClient.dll")));
                    Assert.Equal("old bridge", File.ReadAllText(Path.Combine(game, "PorteAuthForClient.dll.legacy-backup")));
                    // The launch runs until the guard is started; that start fails here, and the
                    // notice reports it.
                    Assert.StartsWith("Не удалось запустить защиту AlvoNex Guard", Notice(form));
                }
            });
        }

        [Fact]
        public void AntiCheat_ReportsProgramReceiptAcknowledgesAndEndsClient()
        {
            UiThread.Run(() =>
            {
                // The launcher process's working folder is the temp root for this test; Dispose
                // restores it.
                Environment.CurrentDirectory = root;
                // Requests get Success true only on the report-program path.
                using (var portal = new TestPortal(true, request => Reply(new { Success = request.Path == "/api/v1/anticheat/report-program" })))
                using (Process client = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
                {
                    MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url + "/api/v1/auth/login", SecurityReportUrl = portal.Url + "/api/v1/anticheat/report" });
                    // A private nested session type is built by reflection around a real child
                    // process, so the anticheat tick has a running client to act on.
                    Type sessionType = typeof(MainForm).GetNestedType("LaunchedGameSession", BindingFlags.NonPublic);
                    object session = Activator.CreateInstance(sessionType, client, "token-1");
                    // The session's Started value, together with the pid, ties stored evidence to
                    // this exact process instance.
                    long started = (long)sessionType.GetProperty("Started").GetValue(session);
                    ((System.Collections.IList)Get(form, "launchedSessions")).Add(session);
                    // The evidence is keyed by the protected pid and start value; the remaining
                    // fields travel in the report.
                    var evidence = new ProgramEvidence
                    {
                        ProtectedPid = client.Id, ProtectedStartedTicks = started, OwnerPid = 4242, OwnerStartedTicks = started,
                        ProcessPath = "/opt/tools/writer.exe", ProcessName = "writer.exe", ProcessHash = new string('A', 64),
                        SignatureStatus = unchecked((int)0x800B0100), Decision = "Denied", Reason = "UNSIGNED_IMAGE",
                        ObservedUtc = DateTime.UtcNow.ToString("o"), AccessMask = 0x38
                    };
                    // Store returns true once the receipt is written.
                    Assert.True(ProgramEvidenceReceipt.Store(evidence));
                    // The timer handler is invoked directly instead of waiting for the timer to
                    // fire.
                    Call(form, "AntiCheatTimerTick", null, EventArgs.Empty);
                    // The check runs asynchronously, and the flag drops back to false when it
                    // finishes.
                    Wait(() => !(bool)Get(form, "antiCheatCheckRunning"));
                    // There is exactly one request: the program report, carrying the hash at top
                    // level and the evidence under program.
                    var report = Body(portal.Requests.Single());
                    Assert.Equal("/api/v1/anticheat/report-program", portal.Requests.Single().Path);
                    Assert.Equal(new string('A', 64), report["processHash"]);
                    Assert.Equal("writer.exe", ((Dictionary<string, object>)report["program"])["ProcessName"]);
                    // After the server accepts the report, the receipt for that pid and start
                    // value is gone.
                    Assert.Null(ProgramEvidenceReceipt.Read(client.Id, started));
                    Assert.Equal("Аккаунт заблокирован на 24 часа.", Text(form, "statusLabel"));
                    // The launcher ends the client process; sleep would otherwise run for 60
                    // seconds.
                    Assert.True(client.WaitForExit(5000));
                }
            });
        }

        /// <summary>
        /// Replaces the command interpreter with a shell script that writes each argument it
        /// receives on its own line to a record file, and returns that file's path.
        /// </summary>
        string ComSpecRecorder()
        {
            string script = Path.Combine(root, "cmd.sh"), record = Path.Combine(root, "cmd.txt");
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + record + "'\n");
            Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            // ComSpec is process-wide, so later tests in the run also see the script.
            Environment.SetEnvironmentVariable("ComSpec", script);
            return record;
        }

        TestPortal LauncherPortal(byte[] build, Func<string, object> manifest)
        {
            // The handler reads portal.Url when a request arrives, by which time the variable
            // holds the portal.
            TestPortal portal = null;
            // The build bytes go out as ASCII text at /launcher/new.exe; every other path gets the
            // manifest built from the portal's own URL.
            portal = new TestPortal(true, request => request.Path == "/launcher/new.exe"
                ? new TestPortal.Reply { Body = Encoding.ASCII.GetString(build) }
                : Reply(manifest(portal.Url)));
            return portal;
        }

        [Fact]
        public void LauncherUpdate_OfferedBuildIsDownloadedCheckedAndSwappedByCmd()
        {
            UiThread.Run(() =>
            {
                byte[] build = Encoding.ASCII.GetBytes("next launcher build");
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(build)).Replace("-", "");
                string record = ComSpecRecorder();
                using (var portal = LauncherPortal(build, url => new { Version = "2026.12.1.1", Url = url + "/launcher/new.exe", Sha256 = hash, Message = "Исправления" }))
                {
                    MainForm form = Open(new LauncherConfig());
                    // The flag is set and config replaced after Open, pointing the update check
                    // below at this portal.
                    Set(form, "launcherUpdateCheckStarted", true);
                    Set(form, "config", new LauncherConfig { LauncherUpdateManifestUrl = portal.Url + "/launcher/manifest.json" });
                    // The update dialog is accepted.
                    Drive<LauncherUpdateDialog>(dialog => { dialog.DialogResult = DialogResult.OK; return true; });
                    Run(Call(form, "CheckLauncherUpdateAsync"));
                    // The record file appears once the launcher runs ComSpec; the wait also
                    // requires a start argument.
                    Wait(() => File.Exists(record) && File.ReadAllText(record).Contains("start"));
                    string[] args = File.ReadAllLines(record);
                    // The downloaded build is the .exe argument whose name contains AlvoNex
                    // Launcher-, and its content matches what the portal served.
                    string downloaded = args.First(a => a.EndsWith(".exe") && a.Contains("AlvoNex Launcher-"));
                    Assert.Equal("next launcher build", File.ReadAllText(downloaded));
                    // The command moves a file onto the running launcher's path, and the accepted
                    // version is saved.
                    Assert.Contains("move", args);
                    Assert.Contains(Application.ExecutablePath, args);
                    Assert.Equal("2026.12.1.1", Settings.LauncherVersion);
                    File.Delete(downloaded);
                }
            });
        }

        [Fact]
        public void LauncherUpdate_CancelEqualBuildAndBadManifests()
        {
            UiThread.Run(() =>
            {
                string record = ComSpecRecorder();
                // Hash of the running executable, used for the equal-build case.
                string current;
                using (var stream = File.OpenRead(Application.ExecutablePath))
                    current = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "");
                // Four manifests in turn: a different hash (offered, then cancelled), the current
                // build's hash (not offered), a malformed hash, and a URL downgraded from https to
                // http. The last two are expected to fail the check.
                var cases = new Func<string, object>[]
                {
                    url => new { Version = "2026.12.1.1", Url = url + "/launcher/new.exe", Sha256 = new string('B', 64) },
                    url => new { Version = "2026.12.2.1", Url = url + "/launcher/new.exe", Sha256 = current },
                    url => new { Version = "2026.12.3.1", Url = url + "/launcher/new.exe", Sha256 = "XYZ" },
                    url => new { Version = "2026.12.4.1", Url = url.Replace("https:", "http:") + "/launcher/new.exe", Sha256 = current },
                };
                var outcomes = new List<string>();
                // Settings persist across iterations because root is shared, so a version saved by
                // one case is still read by later ones.
                foreach (var manifest in cases)
                    using (var portal = LauncherPortal(new byte[1], manifest))
                    {
                        MainForm form = Open(new LauncherConfig());
                        Set(form, "launcherUpdateCheckStarted", true);
                        Set(form, "config", new LauncherConfig { LauncherUpdateManifestUrl = portal.Url + "/launcher/manifest.json" });
                        bool offered = false;
                        // Records that the dialog was offered and cancels it.
                        System.Windows.Forms.Timer driver = Drive<LauncherUpdateDialog>(dialog => { offered = true; dialog.DialogResult = DialogResult.Cancel; return true; });
                        Run(Call(form, "CheckLauncherUpdateAsync"));
                        // Stopped after each case, so a timer still waiting for a dialog that
                        // never came cannot act in a later case.
                        driver.Stop();
                        // Each outcome reads offered|saved launcher version|status, with an empty
                        // middle when nothing is saved; for example, True||Готово for the
                        // cancelled first case.
                        outcomes.Add(offered + "|" + (File.Exists(SettingsPath) ? Settings.LauncherVersion : null) + "|" + Text(form, "statusLabel"));
                    }
                Assert.Equal("True||Готово", outcomes[0]);
                // The equal build is not offered, yet its version is recorded.
                Assert.Equal("False|2026.12.2.1|Готово", outcomes[1]);
                // The malformed hash and the http URL both end in the failure status and leave the
                // version saved by the equal-build case unchanged.
                Assert.StartsWith("False|2026.12.2.1|Не удалось проверить обновление лаунчера", outcomes[2]);
                Assert.StartsWith("False|2026.12.2.1|Не удалось проверить обновление лаунчера", outcomes[3]);
                // No case reached the command interpreter.
                Assert.False(File.Exists(record));
            });
        }

        [Fact]
        public void Register_LoadsDocumentsRegistersAndTheNewAccountSignsIn()
        {
            UiThread.Run(() =>
            {
                var accounts = new Dictionary<string, string>();
                bool garbled = false;
                // Lowercase hex SHA-256 of the word text, given for every legal document.
                string sha = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("text"))).Replace("-", "").ToLowerInvariant();
                using (var portal = new TestPortal(false, request =>
                {
                    // Legal manifest of four documents, each with this version, the hash above and
                    // an archive path.
                    if (request.Path == "/legal/manifest.json")
                        return Reply(new { ready = true, version = "2026-12-01.1", documents = new[] { "agreement", "rules", "offer", "privacy" }.Select(id =>
                            new { id, version = "2026-12-01.1", sha256 = sha, archiveUrl = "/legal/revisions/2026-12-01.1/" + id + ".md" }) });
                    var body = Body(request);
                    // While garbled is set, registration answers with a non-JSON body.
                    if (request.Path == "/register" && garbled) return new TestPortal.Reply { Body = "<html>" };
                    if (request.Path == "/register") { accounts[(string)body["login"]] = (string)body["password"]; return Reply(new { Success = true }); }
                    string password;
                    // Sign-in succeeds only for a login and password stored by an earlier
                    // registration.
                    return accounts.TryGetValue((string)body["login"], out password) && password == (string)body["password"]
                        ? Reply(new { Success = true, Token = "t", ClientMode = "standard" }) : Reply(new { Success = false }, 401);
                }))
                {
                    // The default proxy is process-wide, so it is saved here and restored in
                    // finally.
                    System.Net.IWebProxy original = System.Net.WebRequest.DefaultWebProxy;
                    try
                    {
                        MainForm form = Open(new LauncherConfig { AuthUrl = portal.Url + "/login", RegistrationApiUrl = portal.Url + "/register" });
                        // bypassOnLocal true keeps requests to this local portal off the proxy
                        // while the documents host must go through it; the notice asserted below
                        // shows that the load fails.
                        System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://localhost:1", true);
                        Call(form, "RegisterClicked", null, EventArgs.Empty);
                        // The registration click reports through the notice instead of opening the
                        // form.
                        Wait(() => Notice(form) != "");
                        Assert.Equal("Не удалось загрузить действующие правила и оферту. Проверьте подключение и повторите попытку", Notice(form));

                        // The fixed documents host reaches this portal through the proxy's CONNECT.
                        System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(portal.Url, true);
                        string version = null;
                        // Fills the registration form: the text boxes, in tree order, are login,
                        // email, password and its confirmation. The single checkbox is ticked and
                        // the form is submitted. The legal version the form shows is captured.
                        Func<RegistrationForm, bool> fill = dialog =>
                        {
                            version = dialog.LegalVersion;
                            var boxes = All(dialog).OfType<RoundTextBox>().ToArray();
                            boxes[0].Text = "hero_01"; boxes[1].Text = "hero@example.com"; boxes[2].Text = boxes[3].Text = "secret123";
                            All(dialog).OfType<CheckBox>().Single().Checked = true;
                            ButtonOf(dialog, "ЗАРЕГИСТРИРОВАТЬСЯ").PerformClick();
                            return true;
                        };
                        // A reply that is not JSON is reported, not thrown out of the click handler.
                        garbled = true;
                        Drive(fill);
                        // The catcher starts after the form filler, and both timers run until each
                        // finds its form.
                        Func<string> garbledText = CatchMessageBox();
                        Call(form, "RegisterClicked", null, EventArgs.Empty);
                        Wait(() => garbledText() != null);
                        Assert.Equal("Некорректный ответ сервера.", garbledText());
                        garbled = false;

                        Drive(fill);
                        Call(form, "RegisterClicked", null, EventArgs.Empty);
                        // The registration notice on the main form becomes visible after a
                        // successful registration.
                        Wait(() => ((Label)Get(form, "registrationNotice")).Visible);
                        Assert.Equal("2026-12-01.1", version);
                        // The last request is the registration, and it carries the legal version
                        // the form showed.
                        var registration = Body(portal.Requests.Last());
                        Assert.Equal("2026-12-01.1", ((Dictionary<string, object>)registration["legal"])["version"]);

                        ((RoundTextBox)Get(form, "loginBox")).Text = "hero_01";
                        ((RoundTextBox)Get(form, "passwordBox")).Text = "secret123";
                        // The new account signs in with the password registered above.
                        Assert.True(Run<bool>(Call(form, "LoginCurrentCredentials")));
                    }
                    finally { System.Net.WebRequest.DefaultWebProxy = original; }
                }
            });
        }

        [Fact]
        public void PasswordReset_SavesTheAccountWithTheNewPassword()
        {
            UiThread.Run(() =>
            {
                using (var portal = new TestPortal(false, request =>
                    Reply(new { Success = !Body(request).ContainsKey("code") || (string)Body(request)["code"] == "654321" })))
                {
                    MainForm form = Open(new LauncherConfig { PasswordResetApiUrl = portal.Url + "/reset" });
                    Drive<PasswordResetForm>(dialog =>
                    {
                        var boxes = All(dialog).OfType<RoundTextBox>().ToArray();
                        // The enabled submit button shows which phase the dialog is in; none
                        // enabled means a request is running.
                        Button submit = All(dialog).OfType<Button>().FirstOrDefault(b => b.Enabled && (b.Text == "ОТПРАВИТЬ КОД" || b.Text == "СМЕНИТЬ ПАРОЛЬ"));
                        if (submit == null) return false;
                        // The first phase enters the login and sends the code, then keeps the
                        // timer running for the next phase.
                        if (submit.Text == "ОТПРАВИТЬ КОД") { boxes[0].Text = "player"; submit.PerformClick(); return false; }
                        // The boxes after the login are the code and the new password twice.
                        boxes[1].Text = "654321"; boxes[2].Text = boxes[3].Text = "newpass99";
                        submit.PerformClick();
                        return true;
                    });
                    // Returns only after the modal reset dialog closes, so the checks below see
                    // its result.
                    Call(form, "ForgotPasswordClicked", null, EventArgs.Empty);
                    // The first request carries only the login; the second carries login, code and
                    // new password, in that order.
                    Assert.Equal(new[] { "login" }, Body(portal.Requests[0]).Keys);
                    Assert.Equal(new object[] { "player", "654321", "newpass99" }, Body(portal.Requests[1]).Values);
                    Assert.Equal("Пароль изменён. Аккаунт сохранён в лаунчере", Notice(form));
                    // The reset account is saved in the launcher, with the new password protected
                    // like any other.
                    SavedAccount saved = Settings.Accounts.Single();
                    Assert.Equal("player", saved.Login);
                    Assert.Equal("newpass99", Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(saved.ProtectedPassword), null, DataProtectionScope.CurrentUser)));
                }
            });
        }
    }
}
