/*
 * Runs the launcher window. Users sign in with a login and password, and the launcher keeps
 * DPAPI-protected credentials for several accounts in a per-user JSON settings file. It brings the
 * game client up to date from an update manifest and starts it through GuardManager inside a
 * process job. Login and launch both go through Authenticate, which posts the credentials and a
 * hardware snapshot to the auth URL and may open an IP-confirmation dialog. A launch
 * authenticates, updates the client, authenticates again and only then starts the game. Each
 * started process becomes a LaunchedGameSession, which a 3-second timer checks for guard evidence
 * to report to the server. Closing by the user hides the window to the tray, unless allowFullExit
 * has been set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ReforgeGuard;
using AlvoNex.HardwareBan;

namespace TalreTo
{
    /// <summary>
    /// Builds all controls in code with fixed pixel positions and switches one shared panel between
    /// a login view and a saved-accounts view. The UI fields, userSettings and launchedSessions are
    /// used from UI-thread event handlers and their async continuations, so changing them needs no
    /// locking there.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The folder the caller passes in. It is used to find the background image and the bundled
        /// auth DLL, as the fallback Client folder, and to resolve relative game directories.
        /// </summary>
        readonly string baseDir;
        /// <summary>
        /// The configuration object is changed in place: the constructor forces GameExecutable, and
        /// BuildAntiCheat may fill in SecuritySignatures. Every other method then reads these
        /// changed values.
        /// </summary>
        readonly LauncherConfig config;
        /// <summary>
        /// One serializer is shared by the settings file, the update manifests, the auth and
        /// registration payloads, and the detection reports.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        Image background;
        ShadePanel contentPanel;
        RoundTextBox loginBox, passwordBox;
        Label formTitle;
        Label loginCaption, passwordCaption;
        Label authNotice;
        Label activeAccountCaption;
        BufferedListBox accountBox;
        Button addAccountButton, backToAccountsButton;
        Label statusLabel, overallStatusLabel;
        Button optionsButton;
        ThemedProgressBar progress;
        Button playButton, updateButton, registerButton, forgotPasswordButton, directoryButton;
        Label registrationNotice;
        Timer registrationNoticeTimer;
        UserSettings userSettings;
        /// <summary>
        /// Decides what PlayClicked does. When true, the play button launches the selected saved
        /// account; when false, it logs in with the typed credentials. Only ShowAccountView sets
        /// it.
        /// </summary>
        bool showingAccounts;
        /// <summary>
        /// Set while RefreshAccountList rebuilds the list, so the selection changes that this
        /// causes are not treated as a user choice and are not saved.
        /// </summary>
        bool refreshingAccountList;
        NotifyIcon trayIcon;
        /// <summary>
        /// When false, a close by the user is turned into hiding to the tray. The tray Exit item
        /// and the launcher self-update set it to true before closing.
        /// </summary>
        bool allowFullExit;
        /// <summary>
        /// Makes sure the "still running in the tray" balloon appears only once for each run of the
        /// launcher.
        /// </summary>
        bool trayHintShown;

        /// <summary>
        /// The token from the last successful authentication. It is substituted for {token} in the
        /// game arguments and is stored in each launched session. It is cleared when the active
        /// account changes or the view returns to the saved accounts.
        /// </summary>
        string authToken = "";
        /// <summary>
        /// A server-supplied argument template. When it is not empty, it replaces
        /// config.GameArguments for the next launch.
        /// </summary>
        string authenticatedGameArguments = "";
        /// <summary>
        /// A folder the user picked. It takes priority over the config and the fallbacks in
        /// GameDirectory, and SaveUserSettings writes it into the settings file.
        /// </summary>
        string selectedGameDirectory = "";
        Timer antiCheatTimer;
        /// <summary>
        /// The tick handler is async, and the WinForms timer keeps firing while the handler awaits.
        /// This flag makes a new tick return at once while an earlier check is still running.
        /// </summary>
        bool antiCheatCheckRunning;
        /// <summary>
        /// Launched client processes are added to this job, through the native handle and the
        /// Process object. It is disposed in OnFormClosed.
        /// </summary>
        readonly ProcessJob gameJob = new ProcessJob();
        /// <summary>
        /// A session is added here on each successful launch. The anti-cheat timer reads the list
        /// on each tick and does nothing while it is empty.
        /// </summary>
        readonly List<LaunchedGameSession> launchedSessions = new List<LaunchedGameSession>();
        /// <summary>
        /// The constructor's Shown handler uses this flag so the launcher update check starts only
        /// the first time the form is shown, not again after a restore from the tray.
        /// </summary>
        bool launcherUpdateCheckStarted;

        public MainForm(string directory, LauncherConfig cfg)
        {
            baseDir = directory; config = cfg;
            // The executable name is overwritten whatever the config says. Because of this, every
            // later "config.GameExecutable ?? ..." expression gets this fixed name.
            config.GameExecutable = "R2ClientRU.exe";
            // The settings must be loaded before the list is refreshed and the view chosen below.
            // The order of the build calls also matters: BuildTray reuses the Icon that
            // BuildWindow sets, and RefreshAccountList and ShowAccountView need the controls that
            // BuildWindow creates.
            userSettings = LoadUserSettings();
            selectedGameDirectory = userSettings.GameDirectory ?? "";
            LoadBackground();
            BuildWindow();
            BuildTray();
            BuildAntiCheat();
            RefreshAccountList();
            // The accounts view opens only when at least one saved account exists; otherwise the
            // login fields are shown.
            ShowAccountView(userSettings.Accounts.Count > 0);
            UpdateDirectoryButtonText();
            // BuildWindow registers its own Shown handler for the fade-in, so both handlers run on
            // first show. This one starts the launcher update check only once.
            Shown += async delegate
            {
                if (launcherUpdateCheckStarted) return;
                launcherUpdateCheckStarted = true;
                await CheckLauncherUpdateAsync();
            };
        }
        /// <summary>
        /// Creates the notification-area icon. Its menu can restore the window, or quit by setting
        /// allowFullExit before Close so that OnFormClosing lets the close go through.
        /// </summary>
        void BuildTray()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть", null, delegate { RestoreFromTray(); });
            // Setting the flag before Close is what makes this item exit instead of hiding the
            // window again.
            menu.Items.Add("Выход", null, delegate { allowFullExit = true; Close(); });
            trayIcon = new NotifyIcon
            {
                Icon = Icon,
                Text = "AlvoNex Launcher",
                ContextMenuStrip = menu,
                Visible = true
            };
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        }

        /// <summary>
        /// Gives GuardManager its list of signatures and starts the polling timer that runs
        /// AntiCheatTimerTick.
        /// </summary>
        void BuildAntiCheat()
        {
            // When the config has no signatures, a single built-in entry is used, so GuardManager
            // never gets an empty list.
            if (config.SecuritySignatures == null || config.SecuritySignatures.Length == 0)
            {
                config.SecuritySignatures = new SecuritySignature[]
                {
                    new SecuritySignature
                    {
                        DetectionCode = "R2BOT_YANDEX_SHA256",
                        Sha256 = "0B0E956F94D1E8B6BDCC34CBFA7E9C192C4ADA37F38932100FEBEF798036BFAF",
                        FileSize = 1210368
                    }
                };
            }
            // GuardManager holds the signatures in a static field, which FindBot presumably reads
            // during the timer checks.
            GuardManager.Signatures = config.SecuritySignatures;

            // The tick fires every 3 seconds on the UI thread. The handler itself skips work when
            // no session exists or a check is still running.
            antiCheatTimer = new Timer { Interval = 3000 };
            antiCheatTimer.Tick += AntiCheatTimerTick;
            antiCheatTimer.Start();
        }

        /// <summary>
        /// Repeats the first-show fade. The window is shown fully transparent, its rounded region
        /// is reapplied and it is painted, and it becomes visible after 1.5 seconds. The dispose
        /// check matters because the form may be closed during the delay.
        /// </summary>
        async void RestoreFromTray()
        {
            WindowState = FormWindowState.Normal;
            Opacity = 0;
            Show();
            WindowChrome.ApplyRoundedRegion(this, 26);
            Invalidate(true);
            Update();
            await Task.Delay(1500);
            if (!IsDisposed && !Disposing)
            {
                Opacity = 1;
                Invalidate(true);
                Update();
                Activate();
                BringToFront();
            }
        }

        /// <summary>
        /// Only a close by the user is caught and turned into hiding to the tray. Other reasons,
        /// such as the ApplicationExitCall from the self-update or a Windows shutdown, go on to the
        /// base class and close the form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!allowFullExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    trayIcon.ShowBalloonTip(3000, "AlvoNex Launcher", "Лаунчер продолжает работать в области уведомлений.", ToolTipIcon.Info);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops the timer first so no tick runs during teardown. The tray icon is hidden before it
        /// is disposed so it leaves the notification area, then the job and each session's Process
        /// object are released.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (antiCheatTimer != null) antiCheatTimer.Stop();
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            gameJob.Dispose();
            foreach (LaunchedGameSession session in launchedSessions) if (session.Process != null) session.Process.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Lays out a borderless window at fixed pixel sizes. AutoScaleMode.None keeps the
        /// hard-coded coordinates from being scaled. The form starts at opacity 0, and its Shown
        /// handler lays out the first frame before fading in, so the user never sees controls being
        /// placed.
        /// </summary>
        void BuildWindow()
        {
            Text = string.IsNullOrWhiteSpace(config.ProductName) ? "AlvoNex Launcher" : config.ProductName;
            ClientSize = new Size(1020, 635);
            MinimumSize = new Size(900, 635);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            BackColor = Color.FromArgb(8, 11, 15);
            Font = LauncherTheme.BodyFont(10f);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            WindowChrome.ApplyRoundedRegion(this, 26);
            WindowChrome.EnableDragging(this, this);
            Opacity = 0;
            // The window stays invisible for 1.5 seconds after Shown while the first frame is
            // prepared and painted. The IsDisposed check covers a close during that wait.
            Shown += async delegate
            {
                PrepareFirstFrame();
                WindowChrome.ApplyRoundedRegion(this, 26);
                Invalidate(true);
                Update();
                await Task.Delay(1500);
                if (!IsDisposed && !Disposing)
                {
                    Opacity = 1;
                    Invalidate(true);
                    Update();
                }
            };

            // A custom close glyph replaces the system caption, which FormBorderStyle.None
            // removes. Its Click calls Close, which OnFormClosing turns into hiding to the tray.
            var close = new Label
            {
                Text = "×", Left = 964, Top = 22, Width = 32, Height = 32,
                BackColor = Color.Transparent, ForeColor = Color.Gainsboro,
                Font = LauncherTheme.DisplayFont(17f), TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            close.Click += delegate { Close(); };
            Controls.Add(close);

            // The panel is centred horizontally: 310 + 400 / 2 = 510, half of the 1020-pixel
            // client width. Both views are built inside it.
            contentPanel = new ShadePanel
            {
                Left = 310, Top = 126, Width = 400, Height = 405,
                BorderStyle = BorderStyle.FixedSingle
            };
            WindowChrome.EnableDragging(contentPanel, this);
            Controls.Add(contentPanel);

            // An error or info banner placed just above the panel, hidden until ShowInlineNotice
            // or ReturnToSavedAccounts fills it.
            authNotice = NewLabel("", 310, 84, 400, 31, 9.5f, FontStyle.Bold, Color.FromArgb(242, 176, 176), false);
            authNotice.BackColor = Color.FromArgb(58, 22, 28);
            authNotice.BorderStyle = BorderStyle.FixedSingle;
            authNotice.TextAlign = ContentAlignment.MiddleCenter;
            authNotice.Visible = false;
            Controls.Add(authNotice);

            // The login controls and the account controls share the same slots: captions at y 99,
            // the input or list at 123, and the password box or add button at 211. ShowAccountView
            // shows one set and hides the other.
            formTitle = NewLabel("Вход в аккаунт", 42, 39, 316, 36, 18f, FontStyle.Bold, Color.WhiteSmoke, true);
            formTitle.TextAlign = ContentAlignment.MiddleCenter;
            WindowChrome.EnableDragging(formTitle, this);
            contentPanel.Controls.Add(formTitle);
            loginCaption = NewLabel("ЛОГИН", 42, 99, 180, 20, 9f, FontStyle.Regular, Color.FromArgb(166, 160, 148));
            contentPanel.Controls.Add(loginCaption);
            loginBox = NewInput(42, 123, 316, false); SetCueBanner(loginBox, "Введите логин"); contentPanel.Controls.Add(loginBox);
            passwordCaption = NewLabel("ПАРОЛЬ", 42, 187, 180, 20, 9f, FontStyle.Regular, Color.FromArgb(166, 160, 148));
            contentPanel.Controls.Add(passwordCaption);
            passwordBox = NewInput(42, 211, 316, true); SetCueBanner(passwordBox, "Введите пароль"); contentPanel.Controls.Add(passwordBox);

            activeAccountCaption = NewLabel("АКТИВНЫЙ АККАУНТ", 42, 99, 220, 20, 9f, FontStyle.Regular, Color.FromArgb(166, 160, 148));
            contentPanel.Controls.Add(activeAccountCaption);
            // An owner-drawn list with 34-pixel rows. A height of 74 shows two rows (68 px) plus a
            // small margin. AccountBoxDrawItem paints each row with a remove "×" on the right.
            accountBox = new BufferedListBox
            {
                Left = 42, Top = 123, Width = 316, Height = 74, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 34, BackColor = Color.FromArgb(18, 19, 18), ForeColor = Color.WhiteSmoke,
                BorderStyle = BorderStyle.None, IntegralHeight = false, Font = LauncherTheme.DisplayFont(10.5f, FontStyle.Bold)
            };
            accountBox.DrawItem += AccountBoxDrawItem;
            accountBox.SelectedIndexChanged += AccountSelectionChanged;
            accountBox.MouseClick += AccountBoxMouseClick;
            contentPanel.Controls.Add(accountBox);
            addAccountButton = NewButton("＋  ДОБАВИТЬ АККАУНТ", 42, 211, 316, 43, Color.FromArgb(30, 29, 27));
            addAccountButton.ForeColor = LauncherTheme.Gold;
            addAccountButton.FlatAppearance.BorderColor = Color.FromArgb(83, 75, 58);
            addAccountButton.FlatAppearance.BorderSize = 1;
            addAccountButton.Click += AddAccountClicked;
            contentPanel.Controls.Add(addAccountButton);
            // The back and forgot-password links share the row at y 268, each 154 px wide: 42 to
            // 196 and 204 to 358.
            backToAccountsButton = NewButton("←  К АККАУНТАМ", 42, 268, 154, 22, Color.Transparent);
            LauncherTheme.StyleTextAction(backToAccountsButton);
            backToAccountsButton.Click += BackToAccountsClicked;
            contentPanel.Controls.Add(backToAccountsButton);
            forgotPasswordButton = NewButton("ЗАБЫЛИ ПАРОЛЬ?", 204, 268, 154, 22, Color.Transparent);
            LauncherTheme.StyleTextAction(forgotPasswordButton);
            forgotPasswordButton.Click += ForgotPasswordClicked;
            contentPanel.Controls.Add(forgotPasswordButton);

            // One button serves both views. ShowAccountView changes its text, and PlayClicked
            // picks login or launch.
            playButton = NewButton("ВОЙТИ", 42, 300, 316, 50, Color.FromArgb(48, 46, 41));
            LauncherTheme.StyleButton(playButton, LauncherTheme.Primary, LauncherTheme.PrimaryHover, LauncherTheme.PrimaryPressed, true);
            playButton.FlatAppearance.BorderColor = Color.FromArgb(125, 113, 83);
            playButton.FlatAppearance.BorderSize = 1;
            playButton.Click += PlayClicked;
            contentPanel.Controls.Add(playButton);
            registerButton = NewButton("СОЗДАТЬ АККАУНТ", 42, 364, 154, 29, Color.Transparent);
            LauncherTheme.StyleTextAction(registerButton);
            registerButton.Click += RegisterClicked;
            contentPanel.Controls.Add(registerButton);
            directoryButton = NewButton("ПАПКА ИГРЫ", 204, 364, 154, 29, Color.Transparent);
            LauncherTheme.StyleTextAction(directoryButton);
            directoryButton.Click += DirectoryClicked;
            contentPanel.Controls.Add(directoryButton);

            // The options and file-check actions sit under the panel, outside it, so they stay
            // visible in both views.
            optionsButton = NewButton("НАСТРОИТЬ ИГРУ", 310, 541, 174, 34, Color.Transparent);
            LauncherTheme.StyleTextAction(optionsButton);
            optionsButton.Click += OptionsClicked;
            Controls.Add(optionsButton);
            updateButton = NewButton("ПРОВЕРИТЬ ФАЙЛЫ", 536, 541, 174, 34, Color.Transparent);
            LauncherTheme.StyleTextAction(updateButton);
            updateButton.Click += UpdateClicked;
            Controls.Add(updateButton);

            // The 5-pixel progress bar uses the same x and width as the panel. SetStatus and
            // SetUpdateStatus drive it.
            progress = new ThemedProgressBar { Left = 310, Top = 576, Width = 400, Height = 5 };
            Controls.Add(progress);
            statusLabel = NewLabel("Готово", 160, 584, 700, 18, 8.5f, FontStyle.Regular, Color.FromArgb(173, 169, 161), false);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(statusLabel);
            statusLabel.AutoEllipsis = true;
            overallStatusLabel = NewLabel("", 160, 605, 700, 18, 8.5f, FontStyle.Regular, Color.FromArgb(198, 181, 146), false);
            overallStatusLabel.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(overallStatusLabel);

            // A banner shown after a successful registration. The 3.5-second timer below hides it
            // again.
            registrationNotice = NewLabel("Регистрация прошла успешно", 340, 75, 340, 42, 11f, FontStyle.Bold, Color.White, false);
            registrationNotice.BackColor = Color.FromArgb(126, 102, 47);
            registrationNotice.TextAlign = ContentAlignment.MiddleCenter;
            registrationNotice.Visible = false;
            Controls.Add(registrationNotice);
            registrationNotice.BringToFront();
            registrationNoticeTimer = new Timer { Interval = 3500 };
            // The timer stops itself on its first tick, so the banner hides once instead of
            // repeating.
            registrationNoticeTimer.Tick += delegate { registrationNoticeTimer.Stop(); registrationNotice.Visible = false; };

            // Pressing Enter anywhere in the form clicks the play button, so it logs in or
            // launches depending on the current view.
            AcceptButton = playButton;
        }

        /// <summary>
        /// Forces a layout pass and a synchronous paint of the panel while the form is still
        /// transparent. ResumeLayout(false) avoids a second layout pass after the suspensions are
        /// lifted.
        /// </summary>
        void PrepareFirstFrame()
        {
            SuspendLayout();
            contentPanel.SuspendLayout();
            try
            {
                PerformLayout();
                contentPanel.PerformLayout();
                contentPanel.Invalidate(true);
                contentPanel.Update();
            }
            finally
            {
                contentPanel.ResumeLayout(false);
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// The display flag picks the theme's display font; otherwise the body font is used. Every
        /// label gets a transparent background so the painted form background shows through.
        /// </summary>
        Label NewLabel(string text, int x, int y, int w, int h, float size, FontStyle style, Color color, bool display = false)
        {
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = h,
                BackColor = Color.Transparent, ForeColor = color, Font = display ? LauncherTheme.DisplayFont(size, style) : LauncherTheme.BodyFont(size, style) };
        }
        RoundTextBox NewInput(int x, int y, int w, bool password)
        {
            return new RoundTextBox { Left = x, Top = y, Width = w, Height = 50, UseSystemPasswordChar = password };
        }
        static void SetCueBanner(RoundTextBox textBox, string text)
        {
            textBox.SetCueText(text);
        }

        /// <summary>
        /// Transparent buttons get the neutral hover and pressed colours; coloured ones get the
        /// primary hover and pressed colours. The border is set to zero here, so callers that want
        /// a border set it again afterwards.
        /// </summary>
        Button NewButton(string text, int x, int y, int w, int h, Color color)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h };
            LauncherTheme.StyleButton(b, color, color == Color.Transparent ? LauncherTheme.Hover : LauncherTheme.PrimaryHover, color == Color.Transparent ? LauncherTheme.Pressed : LauncherTheme.PrimaryPressed, false);
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// The loader may return null, which OnPaintBackground handles by drawing only the dark
        /// fill.
        /// </summary>
        void LoadBackground()
        {
            background = LauncherBackground.Load(baseDir);
            Invalidate();
        }
        /// <summary>
        /// Clears to the same dark colour as BackColor. When an image exists, it is stretched over
        /// the client area, then a black veil of alpha 105 is laid over it, then a vertical
        /// gradient from alpha 45 to 150 that darkens the lower part.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(8, 11, 15));
            if (background != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(background, ClientRectangle);
                using (var veil = new SolidBrush(Color.FromArgb(105, 0, 0, 0)))
                    e.Graphics.FillRectangle(veil, ClientRectangle);
                using (var dim = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(45, 0, 0, 0), Color.FromArgb(150, 0, 0, 0), LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(dim, ClientRectangle);
            }
        }

        /// <summary>
        /// Picks the folder in this order: the user's choice, config.GameDirectory, baseDir\Client
        /// if it exists, then baseDir if the executable sits there. A relative result is anchored
        /// at baseDir; for example "Game" with baseDir "C:\L" gives "C:\L\Game". It returns "" when
        /// nothing is found.
        /// </summary>
        string GameDirectory()
        {
            string value = selectedGameDirectory;
            if (string.IsNullOrWhiteSpace(value)) value = config.GameDirectory ?? "";
            if (string.IsNullOrWhiteSpace(value))
            {
                string installed = Path.Combine(baseDir, "Client");
                if (Directory.Exists(installed)) value = installed;
                else if (File.Exists(Path.Combine(baseDir, config.GameExecutable ?? "R2Client.exe"))) value = baseDir;
            }
            if (string.IsNullOrWhiteSpace(value)) return "";
            if (!Path.IsPathRooted(value)) value = Path.Combine(baseDir, value);
            return Path.GetFullPath(value);
        }
        string GameDirectoryFor(bool admin) { return GameDirectory(); }
        string ManifestUrlFor(bool admin) { return config.ManifestUrl; }
        string ExecutableFor(bool admin) { return "R2ClientRU.exe"; }
        /// <summary>
        /// Compares case-insensitively. Any ClientMode other than "admin" or "standard", null
        /// included, throws. LaunchActiveAccount's catch then shows the message as an auth error.
        /// </summary>
        static bool IsAdminMode(AuthResponse response)
        {
            if (string.Equals(response.ClientMode, "admin", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(response.ClientMode, "standard", StringComparison.OrdinalIgnoreCase)) return false;
            throw new InvalidDataException("Сервер авторизации не указал тип клиента.");
        }
        /// <summary>
        /// The current settings location, under the user's local application data folder.
        /// </summary>
        string UserSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlvoNex Launcher", "settings.json");
        }
        /// <summary>
        /// Read only as a fallback in LoadUserSettings. SaveUserSettings always writes to the
        /// current path, so the first save after loading from here moves the data over.
        /// </summary>
        string LegacyUserSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalreTo", "settings.json");
        }
        /// <summary>
        /// Any read or parse failure gives fresh default settings, so the launcher still starts
        /// with a broken file. Accounts is made non-null because ShowAccountView and the account
        /// handlers use its Count and Find directly.
        /// </summary>
        UserSettings LoadUserSettings()
        {
            try
            {
                string path = UserSettingsPath();
                if (!File.Exists(path)) path = LegacyUserSettingsPath();
                if (!File.Exists(path)) return new UserSettings();
                UserSettings settings = json.Deserialize<UserSettings>(File.ReadAllText(path, Encoding.UTF8));
                if (settings == null) return new UserSettings();
                if (settings.Accounts == null) settings.Accounts = new List<SavedAccount>();
                return settings;
            }
            catch
            {
                return new UserSettings();
            }
        }
        /// <summary>
        /// Copies selectedGameDirectory into the settings before writing, so every save also stores
        /// the current folder choice. Exceptions from the file system reach the caller.
        /// </summary>
        void SaveUserSettings()
        {
            string path = UserSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            userSettings.GameDirectory = selectedGameDirectory;
            File.WriteAllText(path, json.Serialize(userSettings), Encoding.UTF8);
        }
        /// <summary>
        /// Returns true without a dialog when the executable exists, or when the folder exists and
        /// a manifest URL is set so that an update can fill it. Otherwise it asks the user to
        /// choose a folder.
        /// </summary>
        bool EnsureGameDirectory()
        {
            string dir = GameDirectory();
            string executable = config.GameExecutable ?? "R2Client.exe";
            if (!string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, executable))) return true;
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) && !string.IsNullOrWhiteSpace(config.ManifestUrl)) return true;
            return SelectGameDirectory();
        }
        /// <summary>
        /// Installs go into a subfolder named after the install folder, unless the chosen folder
        /// already has that name or already holds the client. For example, with the default name,
        /// picking "D:\\Games" gives "D:\\Games\\AlvoNex".
        /// </summary>
        bool SelectGameDirectory()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку, внутри которой будет создана папка клиента AlvoNex";
                dialog.ShowNewFolderButton = true;
                // The dialog starts at the current folder only if it still exists.
                string current = GameDirectory();
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.SelectedPath = current;
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                string executable = config.GameExecutable ?? "R2Client.exe";
                string selected = Path.GetFullPath(dialog.SelectedPath);
                bool clientExists = File.Exists(Path.Combine(selected, executable));
                string clientFolderName = string.IsNullOrWhiteSpace(config.InstallFolderName)
                    ? "AlvoNex"
                    : config.InstallFolderName.Trim();
                string destination = selected;
                // Trailing separators are trimmed first, so that "D:\Games\AlvoNex\" still gives
                // the name "AlvoNex" and is not nested again.
                if (!clientExists && !string.Equals(Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), clientFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    destination = Path.Combine(selected, clientFolderName);
                }
                // Without the executable and without a manifest there is nothing to install into
                // the folder, so the choice is rejected before any folder is created.
                if (!clientExists && string.IsNullOrWhiteSpace(config.ManifestUrl))
                {
                    ShowAuthError("В выбранной папке не найден " + executable + ", а установка не настроена");
                    return false;
                }
                Directory.CreateDirectory(destination);
                string resolvedDestination = Path.GetFullPath(destination);
                // The recorded client version is cleared when the folder changes. This way,
                // TryLoadInstalledManifest never trusts a version that was recorded for another
                // folder.
                if (!string.Equals(GameDirectory(), resolvedDestination, StringComparison.OrdinalIgnoreCase)) userSettings.ClientVersion = null;
                selectedGameDirectory = resolvedDestination;
                SaveUserSettings();
                UpdateDirectoryButtonText();
                SetStatus(clientExists ? "Папка игры сохранена" : "Папка установки AlvoNex создана", 0);
                return true;
            }
        }

        /// <summary>
        /// Compares the SHA-256 of the running executable with the hash in the launcher manifest. A
        /// match means the launcher is current, and only the stored version is refreshed. A
        /// mismatch offers the update dialog. Any failure is logged by exception type and shown in
        /// the status line, and it never stops the launcher.
        /// </summary>
        async Task CheckLauncherUpdateAsync()
        {
            if (string.IsNullOrWhiteSpace(config.LauncherUpdateManifestUrl)) return;
            try
            {
                using (var client = NewWebClient())
                {
                    // The manifest is fetched with caching turned off, so no stored copy hides a
                    // new release.
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    string body = await client.DownloadStringTaskAsync(config.LauncherUpdateManifestUrl);
                    LauncherUpdateManifest manifest = json.Deserialize<LauncherUpdateManifest>(body);
                    // The manifest is rejected unless its download URL is absolute https and its
                    // hash is exactly 64 hex characters. The same hash is checked again against
                    // the downloaded file.
                    if (manifest == null || !IsHttpsUrl(manifest.Url) ||
                        !Regex.IsMatch(manifest.Sha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                        throw new InvalidDataException("Некорректный манифест лаунчера.");
                    string expectedHash = manifest.Sha256.Replace("-", "").Trim();
                    string currentPath = Application.ExecutablePath;
                    if (expectedHash.Length == 64 && File.Exists(currentPath)
                        && Hash(currentPath).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        // Uses an ordinal comparison, so the settings file is rewritten only when
                        // the version text actually differs.
                        if (!string.Equals(userSettings.LauncherVersion, manifest.Version, StringComparison.Ordinal))
                        {
                            userSettings.LauncherVersion = manifest.Version;
                            SaveUserSettings();
                        }
                        return;
                    }
                    using (var dialog = new LauncherUpdateDialog(manifest.Version, manifest.Message))
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK) await DownloadAndApplyLauncherUpdate(manifest);
                    }
                }
            }
            catch (Exception error)
            {
                LogUpdate("LAUNCHER_UPDATE_CHECK_FAILED " + error.GetType().Name);
                SetStatus("Не удалось проверить обновление лаунчера. Перезапустите его или скачайте с game-portal.example/download", 0);
            }
        }
        /// <summary>
        /// Compares with System.Version. An unparsable remote version gives false; the local
        /// version falls back from settings to config to 1.0.0. For example, remote "1.2.0" against
        /// local "1.1.9" gives true.
        /// </summary>
        bool IsNewerLauncherVersion(string remoteVersion)
        {
            Version remote;
            if (!Version.TryParse(remoteVersion, out remote)) return false;
            Version current;
            if (!Version.TryParse(userSettings.LauncherVersion ?? config.LauncherVersion ?? "1.0.0", out current))
                current = new Version(1, 0, 0);
            return remote.CompareTo(current) > 0;
        }
        static bool IsHttpsUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps;
        }
        /// <summary>
        /// Downloads the new launcher to a temp file with a GUID in its name, checks its hash, then
        /// hands the swap to a detached cmd process and exits. On any failure the temp file is
        /// deleted and the error is shown.
        /// </summary>
        async Task DownloadAndApplyLauncherUpdate(LauncherUpdateManifest manifest)
        {
            SetBusy(true);
            string tempDirectory = Path.Combine(Path.GetTempPath(), "AlvoNexLauncher");
            string tempFile = Path.Combine(tempDirectory, "AlvoNex Launcher-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                Directory.CreateDirectory(tempDirectory);
                SetStatus("Загрузка обновления лаунчера...", 0);
                using (var client = NewWebClient())
                {
                    client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        // When the total size is unknown (zero or less), only the byte count is
                        // shown and the bar stays at 0. Otherwise the percentage is capped at
                        // 99.9, so the bar shows 100 only after verification.
                        long total = e.TotalBytesToReceive;
                        SetUpdateStatus(new UpdateStatus
                        {
                            Text = "Обновление лаунчера — " + (total > 0
                                ? TransferProgress.PercentText(e.BytesReceived, total, true)
                                : "скачано " + TransferProgress.FormatBytes(e.BytesReceived)),
                            Detail = total > 0 ? TransferProgress.FormatPair(e.BytesReceived, total) : "",
                            Percent = total > 0
                                ? Math.Min(99.9, 100.0 * e.BytesReceived / total)
                                : 0
                        });
                    };
                    await client.DownloadFileTaskAsync(manifest.Url, tempFile);
                }
                // The hash of the downloaded file must match the manifest before anything replaces
                // the running executable. A mismatch throws into the catch, which deletes the
                // file.
                string expected = (manifest.Sha256 ?? "").Replace("-", "").Trim();
                if (expected.Length != 64 || !Hash(tempFile).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Не пройдена проверка подписи обновления лаунчера.");
                string currentPath = Application.ExecutablePath;
                // The ping of 3 echoes to localhost gives this process about two seconds to exit.
                // Then move /y overwrites the locked executable with the download, and start
                // relaunches it.
                string commandLine = "/c ping 127.0.0.1 -n 3 > nul & move /y \"" + tempFile + "\" \"" + currentPath +
                    "\" > nul & start \"\" \"" + currentPath + "\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                    Arguments = commandLine,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                userSettings.LauncherVersion = manifest.Version;
                SaveUserSettings();
                // The flag lets the close run to the end instead of being turned into hiding to
                // the tray.
                allowFullExit = true;
                Application.Exit();
            }
            catch (Exception error)
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
                SetStatus("Ошибка обновления лаунчера", 0);
                ShowAuthError(error.Message);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The button offers installation while the executable is missing from the resolved folder,
        /// and folder selection once it exists.
        /// </summary>
        void UpdateDirectoryButtonText()
        {
            string dir = GameDirectory();
            string executable = config.GameExecutable ?? "R2Client.exe";
            directoryButton.Text = string.IsNullOrWhiteSpace(dir) || !File.Exists(Path.Combine(dir, executable)) ? "УСТАНОВИТЬ ИГРУ" : "ПАПКА ИГРЫ";
        }

        void DirectoryClicked(object sender, EventArgs e) { SelectGameDirectory(); }

        /// <summary>
        /// A manual full check. It needs a manifest URL and a valid folder, then runs
        /// RunUpdateWithManifest with full verification.
        /// </summary>
        async void UpdateClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(config.ManifestUrl)) { SetStatus("Обновления не настроены", 0); return; }
            if (!EnsureGameDirectory()) return;
            await RunUpdate();
        }

        async Task<bool> RunUpdate()
        {
            return await RunUpdateWithManifest(null, false);
        }

        /// <summary>
        /// Uses the supplied manifest when the caller has already downloaded one; otherwise it
        /// fetches it. A quick check (fullVerification false) may also load the manifest of the
        /// installed release, so ClientFileUpdater can compare against it. On success the manifest
        /// version is stored; errors appear in a message box and give false.
        /// </summary>
        async Task<bool> RunUpdateWithManifest(UpdateManifest suppliedManifest, bool admin = false, bool fullVerification = true)
        {
            SetBusy(true);
            try
            {
                string manifestUrl = ManifestUrlFor(admin);
                if (string.IsNullOrWhiteSpace(manifestUrl)) throw new InvalidDataException("Манифест выбранного клиента не настроен.");
                UpdateManifest manifest = suppliedManifest;
                if (manifest == null)
                {
                    SetStatus("Загрузка манифеста...", 0);
                    string body;
                    using (var client = NewWebClient()) body = await client.DownloadStringTaskAsync(manifestUrl);
                    manifest = json.Deserialize<UpdateManifest>(body);
                }
                if (manifest == null || manifest.Files == null) throw new InvalidDataException("Некорректный манифест обновления.");
                string gameDir = GameDirectoryFor(admin);
                UpdateManifest installedManifest = null;
                // The installed-release manifest is looked up only for a quick check when the
                // client state file is missing from the game folder.
                if (!fullVerification && !File.Exists(Path.Combine(gameDir, ClientUpdateState.FileName)))
                    installedManifest = await TryLoadInstalledManifest(manifestUrl, gameDir, manifest, ExecutableFor(admin));
                SetStatus(fullVerification ? "Проверка файлов..." : "Сравнение файлов клиента...", 0);
                await ClientFileUpdater.ApplyAsync(manifest, gameDir,
                    SetUpdateStatus, LogUpdate, fullVerification, installedManifest);
                // The stored version lets TryLoadInstalledManifest find this release's manifest
                // during a later quick check.
                if (!string.IsNullOrWhiteSpace(manifest.Version))
                {
                    userSettings.ClientVersion = manifest.Version;
                    SaveUserSettings();
                }
                UpdateDirectoryButtonText();
                return true;
            }
            catch (Exception error)
            {
                SetStatus("Ошибка обновления", 0);
                MessageBox.Show(this, error.Message, "AlvoNex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Typed credentials are checked in the login view. In the accounts view the selected saved
        /// account is launched.
        /// </summary>
        async void PlayClicked(object sender, EventArgs e)
        {
            if (!showingAccounts) await LoginCurrentCredentials();
            else await LaunchActiveAccount();
        }

        /// <summary>
        /// Fetches the current manifest and checks that it lists the executable with a usable hash;
        /// FindGameExecutable throws if not. Then it runs a quick update. Any error shows an auth
        /// notice and returns false, which stops the launch.
        /// </summary>
        async Task<bool> UpdateIfClientVersionChanged(bool admin)
        {
            string manifestUrl = ManifestUrlFor(admin);
            string executable = ExecutableFor(admin);
            if (string.IsNullOrWhiteSpace(manifestUrl) || string.IsNullOrWhiteSpace(executable))
            {
                ShowAuthError("Не настроены манифест или файл запуска выбранного клиента.");
                return false;
            }
            SetStatus("Проверка актуальности клиента...", 0);
            try
            {
                string body;
                using (var client = NewWebClient()) body = await client.DownloadStringTaskAsync(manifestUrl);
                UpdateManifest manifest = json.Deserialize<UpdateManifest>(body);
                if (manifest == null || manifest.Files == null) throw new InvalidDataException("Некорректный манифест обновления.");
                FindGameExecutable(manifest, executable);
                return await RunUpdateWithManifest(manifest, admin, false);
            }
            catch (Exception error)
            {
                SetStatus("Не удалось проверить версию", 0);
                ShowAuthError(error.Message);
                return false;
            }
        }

        /// <summary>
        /// Paths are compared with forward slashes and ignoring case, so "bin\Game.exe" matches
        /// "bin/Game.exe". An entry marked PreserveExisting, or one without a valid hash, counts as
        /// missing and throws.
        /// </summary>
        static ManifestFile FindGameExecutable(UpdateManifest manifest, string executable)
        {
            string relative = executable.Replace('\\', '/');
            ManifestFile entry = manifest.Files?.Find(file => string.Equals((file?.Path ?? "").Replace('\\', '/'),
                relative, StringComparison.OrdinalIgnoreCase));
            if (entry == null || entry.PreserveExisting || !RfsDeltaIndexer.IsHash((entry.Sha256 ?? "").Replace("-", "").Trim()))
                throw new InvalidDataException("Исполняемый файл игры отсутствует в манифесте обновления.");
            return entry;
        }

        /// <summary>
        /// Returns the manifest of the release that is actually installed, or null when that cannot
        /// be proven. The stored version must match the pattern of 8 digits, a dash and 6 digits,
        /// and the stored folder must equal gameDir. The executable on disk must hash to that
        /// manifest's entry. Every failure gives null, which logs the exception type.
        /// </summary>
        async Task<UpdateManifest> TryLoadInstalledManifest(string manifestUrl, string gameDir,
                                                             UpdateManifest current, string executable)
        {
            string installedVersion = userSettings.ClientVersion ?? "";
            if (!Regex.IsMatch(installedVersion, @"\A[0-9]{8}-[0-9]{6}\z")) return null;
            if (string.IsNullOrWhiteSpace(userSettings.GameDirectory)
                || !string.Equals(Path.GetFullPath(userSettings.GameDirectory), Path.GetFullPath(gameDir),
                    StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                UpdateManifest previous = current;
                if (!string.Equals(installedVersion, current.Version, StringComparison.Ordinal))
                {
                    // The older manifest is fetched only when the current URL is https and ends in
                    // "/manifest.json".
                    var source = new Uri(manifestUrl);
                    if (source.Scheme != Uri.UriSchemeHttps ||
                        !source.AbsolutePath.EndsWith("/manifest.json", StringComparison.Ordinal)) return null;
                    // Relative resolution replaces the last segment. For example,
                    // ".../client/manifest.json" with version V gives
                    // ".../client/releases/V/manifest.json".
                    var release = new Uri(source, "releases/" + installedVersion + "/manifest.json");
                    // This optional lookup uses a 5-second timeout instead of the default 30
                    // seconds.
                    using (var client = NewWebClient(5000))
                    {
                        string body = await client.DownloadStringTaskAsync(release);
                        previous = json.Deserialize<UpdateManifest>(body);
                    }
                }
                // The version inside the downloaded manifest must equal the one recorded, so a
                // wrong file at that URL is not used.
                if (previous == null || previous.Files == null || previous.Version != installedVersion) return null;
                ManifestFile entry = FindGameExecutable(previous, executable);
                string localPath = SafeTarget(gameDir, entry.Path.Replace('\\', '/'));
                if (!File.Exists(localPath)) return null;
                string actual = await HashAsync(localPath);
                if (!string.Equals(actual, entry.Sha256.Replace("-", "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return null;
                return previous;
            }
            catch (Exception error)
            {
                LogUpdate("INSTALLED_MANIFEST_UNAVAILABLE " + error.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// The account is saved only after the server accepts the credentials. The password box is
        /// then cleared and the view moves to the account list. Errors go to the inline notice, and
        /// the buttons are enabled again in finally.
        /// </summary>
        async Task<bool> LoginCurrentCredentials()
        {
            HideAuthNotice();
            string login = (loginBox.Text ?? "").Trim();
            string password = passwordBox.Text ?? "";
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                ShowAuthError("Введите логин и пароль");
                return false;
            }
            SetBusy(true);
            try
            {
                AuthResponse response = await Authenticate(login, password);
                if (response == null || !response.Success) return false;
                SaveAccount(login, password);
                authToken = response.Token ?? "";
                authenticatedGameArguments = response.GameArguments ?? "";
                passwordBox.Text = "";
                RefreshAccountList();
                ShowAccountView(true);
                SetStatus("Выполнен вход: " + login, 0);
                return true;
            }
            catch (Exception error)
            {
                ShowAuthError(error.Message);
                return false;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The launch order is: decrypt the saved password, authenticate, make sure of the folder,
        /// update the client, authenticate again, install the auth DLL, build the arguments, start
        /// the client through GuardManager, add it to the job, and record the session. A failure at
        /// a step returns to the account list or shows the error.
        /// </summary>
        async Task LaunchActiveAccount()
        {
            HideAuthNotice();
            SavedAccount account = ActiveAccount();
            if (account == null) { ShowAuthError("Выберите аккаунт"); return; }
            string password;
            // Decryption fails, for example, when the settings were written by another Windows
            // user. The saved password is then unusable, so the user is asked to type it again.
            try { password = UnprotectPassword(account.ProtectedPassword); }
            catch { ShowLoginView(account.Login, "Введите пароль для этого аккаунта ещё раз"); return; }
            SetBusy(true);
            try
            {
                bool admin = false;
                if (!string.IsNullOrWhiteSpace(config.AuthUrl))
                {
                    AuthResponse initialAuth = await Authenticate(account.Login, password);
                    if (initialAuth == null || !initialAuth.Success) { ReturnToSavedAccounts(); return; }
                    admin = IsAdminMode(initialAuth);
                    authToken = initialAuth.Token ?? "";
                    authenticatedGameArguments = initialAuth.GameArguments ?? "";
                }
                else if (!config.AllowLaunchWithoutAuth) { ShowAuthError("Сервер авторизации не настроен"); return; }
                if (!EnsureGameDirectory()) { ReturnToSavedAccounts(); return; }
                if (!await UpdateIfClientVersionChanged(admin)) { ReturnToSavedAccounts(); return; }
                // Первый ответ получен до длительной проверки файлов, поэтому
                // перед запуском авторизация того же аккаунта выполняется заново.
                if (!string.IsNullOrWhiteSpace(config.AuthUrl))
                {
                    AuthResponse finalAuth = await Authenticate(account.Login, password);
                    if (finalAuth == null || !finalAuth.Success) { ReturnToSavedAccounts(); return; }
                    // The client mode must not change between the two authentications, because the
                    // update ran for the mode from the first response.
                    if (IsAdminMode(finalAuth) != admin)
                        throw new InvalidDataException("Права аккаунта изменились во время обновления. Повторите запуск.");
                    authToken = finalAuth.Token ?? "";
                    authenticatedGameArguments = finalAuth.GameArguments ?? "";
                }
                string dir = GameDirectoryFor(admin);
                InstallAuthBridge(dir);
                // SafeTarget keeps the executable name inside the game folder.
                string executable = SafeTarget(dir, ExecutableFor(admin));
                if (!File.Exists(executable)) throw new FileNotFoundException("Файл запуска игры не найден.", executable);
                // A server-supplied template takes priority; the config template is used only when
                // the server sent none.
                string argumentTemplate = string.IsNullOrWhiteSpace(authenticatedGameArguments)
                    ? (config.GameArguments ?? "")
                    : authenticatedGameArguments;
                string arguments = argumentTemplate.Replace("{login}", QuoteArg(account.Login)).Replace("{token}",
                    QuoteArg(authToken));
                // Batch files get the whole string in quotes with inner quotes doubled. An .exe
                // gets it in quotes with inner quotes backslash-escaped. For example, "{login}
                // {token}" for bob and token t becomes "bob" "t", which reaches the .exe as
                // "\"bob\" \"t\"".
                if (Path.GetExtension(executable).Equals(".bat", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(executable).Equals(".cmd", StringComparison.OrdinalIgnoreCase))
                    if (!string.IsNullOrWhiteSpace(arguments)) arguments = "\"" + arguments.Replace("\"", "\"\"") + "\"";
                if (Path.GetExtension(executable).Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(arguments))
                    arguments = "\"" + arguments.Replace("\"", "\\\"") + "\"";
                SetStatus("Проверка защиты...", 0);
                // Preparation runs on a pool thread so the window stays responsive.
                await Task.Run(() => GuardManager.Prepare(executable));
                // The callback adds the native handle to the job as the process is created, before
                // a Process object exists.
                Process process = GuardManager.StartProtected(executable, arguments, dir,
                    nativeHandle => gameJob.AddNative(nativeHandle));
                if (process == null) throw new InvalidOperationException("Не удалось получить процесс игрового клиента.");
                // If the managed Process cannot join the job, the client is killed and disposed,
                // and the error goes on to the outer catch.
                try { gameJob.Add(process); }
                catch
                {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                    process.Dispose();
                    throw;
                }
                // The session keeps the token that was current at launch, so later detection
                // reports are tied to that login.
                var session = new LaunchedGameSession(process, authToken);
                launchedSessions.Add(session);
                MonitorGuardLease(session);
                SetStatus("Игра запущена", 100);
            }
            catch (Exception error) { ShowAuthError(error.Message); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Fire-and-forget: GuardLeaseClient.Maintain runs on a pool thread for this session's PID
        /// and start time. If it returns false while the form is still alive, the user is told to
        /// restart the game.
        /// </summary>
        async void MonitorGuardLease(LaunchedGameSession session)
        {
            string authUrl = config.AuthUrl;
            bool confirmed = await Task.Run(() =>
                GuardLeaseClient.Maintain(authUrl, session.Token, session.Pid, session.Started));
            if (!confirmed && !IsDisposed)
                SetStatus("Сервер не получил подтверждение Guard. Запустите игру заново.", 0);
        }

        /// <summary>
        /// Each tick first checks every session that has a token and has not been reported. A
        /// program receipt's hash is preferred, then a memory-writer report. A finding is posted to
        /// the server, and only a confirmed report marks the session, acknowledges both evidence
        /// sources and kills its process. It then scans for a known bot and kills all sessions if
        /// one is found. All exceptions are swallowed.
        /// </summary>
        async void AntiCheatTimerTick(object sender, EventArgs e)
        {
            if (antiCheatCheckRunning || launchedSessions.Count == 0)
                return;

            antiCheatCheckRunning = true;
            try
            {
                // Iterates over a snapshot because a launch may add to the list while this handler
                // awaits.
                foreach (LaunchedGameSession session in launchedSessions.ToArray())
                {
                    if (session.Reported || string.IsNullOrEmpty(session.Token))
                        continue;
                    ProgramEvidence program = ProgramEvidenceReceipt.Read(session.Pid, session.Started);
                    string memoryProcessHash = program?.ProcessHash ?? MemoryWriterReport.Read(session.Pid, session.Started);
                    if (memoryProcessHash == null)
                        continue;
                    var memoryFinding = new SecuritySignature
                    {
                        DetectionCode = MemoryWriterReport.DetectionCode,
                        Sha256 = memoryProcessHash,
                        Program = program
                    };
                    // When the report fails, Reported stays false, so the same evidence is sent
                    // again on the next tick.
                    if (await ReportDetection(session.Token, memoryFinding))
                    {
                        session.Reported = true;
                        MemoryWriterReport.Acknowledge(session.Pid, session.Started);
                        ProgramEvidenceReceipt.Acknowledge(session.Pid, session.Started);
                        SetStatus("Аккаунт заблокирован на 24 часа.", 0);
                        try { if (!session.Process.HasExited) session.Process.Kill(); }
                        catch (InvalidOperationException) { }
                    }
                }
                string bot = await Task.Run(() => GuardManager.FindBot());
                if (bot == null)
                    return;
                SetStatus("Обнаружено запрещённое ПО. Закройте его и повторите запуск.", 0);
                foreach (LaunchedGameSession session in launchedSessions.ToArray())
                {
                    try { if (!session.Process.HasExited) session.Process.Kill(); }
                    catch { }
                }
            }
            catch
            {
            }
            finally
            {
                // Reset in finally, so an exception never leaves the checks blocked for good.
                antiCheatCheckRunning = false;
            }
        }

        /// <summary>
        /// Sends nothing unless both the auth and report URLs are absolute https on the same host
        /// and port, and the report path is exactly the expected one. Findings with program
        /// evidence go to the report-program path on the auth host instead. It returns true only
        /// when the response JSON has Success true; network errors give false.
        /// </summary>
        async Task<bool> ReportDetection(string token, SecuritySignature match)
        {
            Uri authUri;
            Uri reportUri;
            if (!Uri.TryCreate(config.AuthUrl, UriKind.Absolute, out authUri) ||
                !Uri.TryCreate(config.SecurityReportUrl, UriKind.Absolute, out reportUri) ||
                authUri.Scheme != Uri.UriSchemeHttps || reportUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(authUri.Authority, reportUri.Authority, StringComparison.OrdinalIgnoreCase) ||
                reportUri.AbsolutePath != "/api/v1/anticheat/report")
                return false;

            string payload = json.Serialize(new Dictionary<string, object>
            {
                { "token", token },
                { "detectionCode", match.DetectionCode },
                { "processHash", match.Sha256 },
                { "program", match.Program }
            });
            try
            {
                using (WebClient client = NewWebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    Uri endpoint = match.Program != null
                        ? new Uri(authUri, "/api/v1/anticheat/report-program")
                        : reportUri;
                    string response = await client.UploadStringTaskAsync(endpoint, "POST", payload);
                    return (json.Deserialize<AuthResponse>(response)?.Success) == true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// A process that can no longer be queried counts as exited.
        /// </summary>
        static bool HasExited(Process process)
        {
            try { return process.HasExited; }
            catch { return true; }
        }

        /// <summary>
        /// The PID plus the start time in UTC ticks identify one process instance, so evidence for
        /// a later process that reuses the same PID does not match this session.
        /// </summary>
        sealed class LaunchedGameSession
        {
            public Process Process { get; }
            public string Token { get; }
            public bool Reported { get; set; }
            public int Pid { get; }
            public long Started { get; }
            public LaunchedGameSession(Process process, string token)
            {
                Process = process;
                Pid = process.Id;
                Started = process.StartTime.ToUniversalTime().Ticks;
                Token = token;
            }
        }

        /// <summary>
        /// Copies the auth DLL from the launcher folder into the game folder, unless the two files
        /// already have the same hash. The first time an existing different copy is overwritten, it
        /// is kept as a .legacy-backup file. That backup is never overwritten afterwards.
        /// </summary>
        void InstallAuthBridge(string gameDirectory)
        {
            string source = Path.Combine(baseDir, "PorteAuthForClient.dll");
            if (!File.Exists(source)) throw new FileNotFoundException("Компонент индивидуальной авторизации не найден рядом с лаунчером.", source);
            string target = Path.Combine(gameDirectory, "PorteAuthForClient.dll");
            if (File.Exists(target) && string.Equals(Hash(source), Hash(target), StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(target))
            {
                string backup = target + ".legacy-backup";
                if (!File.Exists(backup)) File.Copy(target, backup);
            }
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Returns the successful response, or null after showing the reason. If the server asks
        /// for IP confirmation, a dialog resends the request through PostAuthentication with the
        /// request id and code. Cancelling that dialog returns to the account list. A blocked
        /// account also gets a separate block dialog.
        /// </summary>
        async Task<AuthResponse> Authenticate(string login, string password)
        {
            SetStatus("Авторизация...", 0);
            AuthResponse response = await PostAuthentication(login, password, null, null, false);
            if (response != null && response.RequiresIpConfirmation && !string.IsNullOrWhiteSpace(response.IpRequestId))
            {
                using (var confirmation = new AdminIpConfirmationForm(response, (id, code, resend) =>
                    PostAuthentication(login, password, id, code, resend)))
                {
                    if (confirmation.ShowDialog(this) != DialogResult.OK)
                    {
                        ReturnToSavedAccounts();
                        return null;
                    }
                    response = confirmation.Authentication;
                }
            }
            if (response == null || !response.Success)
            {
                bool blocked = response != null && AuthenticationErrors.IsBlocked(response);
                ShowAuthError(blocked ? "Аккаунт заблокирован. Подробности указаны в окне блокировки." : (response?.Message ?? "Некорректный ответ сервера"));
                if (blocked)
                    using (var notice = new AccountBlockDialog(login, response.Message)) notice.ShowDialog(this);
                return null;
            }
            return response;
        }

        /// <summary>
        /// Posts the credentials, the optional IP-confirmation fields and a hardware snapshot as
        /// JSON. A WebException is turned into an AuthResponse by AuthenticationErrors, and any
        /// other request or parse error gives a generic failure response. Errors in these steps
        /// therefore come back as a failed response instead of an exception.
        /// </summary>
        async Task<AuthResponse> PostAuthentication(string login, string password,
                                                     string requestId,
                                                     string code, bool resend)
        {
            var request = new Dictionary<string, object>
            {
                { "login", login },
                { "password", password },
                { "ipRequestId", requestId },
                { "ipCode", code },
                { "resendIpCode", resend }
            };
            // Collecting hardware data may be slow, so it runs off the UI thread.
            HardwareSnapshot hardware = await Task.Run(() => HardwareIdentity.Collect());
            request.Add("hardware", hardware);
            string payload = json.Serialize(request);
            try
            {
                using (WebClient client = NewWebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    client.Headers["X-R2-Launcher-Version"] = "2026.11.15.1";
                    string response = await client.UploadStringTaskAsync(config.AuthUrl, "POST", payload);
                    return json.Deserialize<AuthResponse>(response);
                }
            }
            catch (WebException error)
            {
                return AuthenticationErrors.FromException(error);
            }
            catch (Exception)
            {
                return new AuthResponse { Success = false, Message = "Не удалось обработать ответ сервера авторизации." };
            }
        }

        /// <summary>
        /// The accounts view is used only when asked for and when at least one saved account
        /// exists; otherwise the login view appears. Window painting is held off while the controls
        /// are shown and hidden, and resumed in finally.
        /// </summary>
        void ShowAccountView(bool show)
        {
            SuspendPanelPainting();
            contentPanel.SuspendLayout();
            try
            {
                showingAccounts = show && userSettings.Accounts.Count > 0;
                formTitle.Text = showingAccounts ? "Аккаунты" : "Вход в аккаунт";
                loginCaption.Visible = !showingAccounts; loginBox.Visible = !showingAccounts;
                passwordCaption.Visible = !showingAccounts; passwordBox.Visible = !showingAccounts;
                activeAccountCaption.Visible = showingAccounts; accountBox.Visible = showingAccounts;
                addAccountButton.Visible = showingAccounts;
                // The way back to the account list is offered only in the login view and only when
                // there are saved accounts to return to.
                backToAccountsButton.Visible = !showingAccounts && userSettings.Accounts.Count > 0;
                forgotPasswordButton.Visible = !showingAccounts;
                playButton.Text = showingAccounts ? "НАЧАТЬ ИГРУ" : "ВОЙТИ";
                if (showingAccounts)
                {
                    HideAuthNotice();
                    accountBox.Focus();
                }
                else loginBox.Focus();
            }
            finally
            {
                contentPanel.ResumeLayout(false);
                ResumePanelPainting();
            }
        }

        /// <summary>
        /// Sends message 0x000B with wParam 0 to the form and then the panel. ResumePanelPainting
        /// sends the same message with wParam 1, in reverse order.
        /// </summary>
        void SuspendPanelPainting()
        {
            if (IsHandleCreated) SendMessage(Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
            if (contentPanel.IsHandleCreated) SendMessage(contentPanel.Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Redraw is turned back on for the panel first and then for the form. A forced repaint
        /// follows, because no paint happened while it was off.
        /// </summary>
        void ResumePanelPainting()
        {
            if (contentPanel.IsHandleCreated) SendMessage(contentPanel.Handle, 0x000B, (IntPtr)1, IntPtr.Zero);
            if (IsHandleCreated) SendMessage(Handle, 0x000B, (IntPtr)1, IntPtr.Zero);
            Invalidate(true);
            Update();
        }

        /// <summary>
        /// Opens the login view with the login filled in and the password empty. The focus goes to
        /// the password box, and a non-empty message appears as an error.
        /// </summary>
        void ShowLoginView(string login, string message)
        {
            ShowAccountView(false);
            loginBox.Text = login ?? "";
            passwordBox.Text = "";
            if (!string.IsNullOrWhiteSpace(message)) ShowInlineNotice(message, true);
            passwordBox.Focus();
        }

        void AddAccountClicked(object sender, EventArgs e)
        {
            HideAuthNotice();
            ShowLoginView("", "");
        }

        /// <summary>
        /// Only clicks within 44 px of the right edge count, which is where the "×" is drawn at
        /// Right - 35. With the 316-pixel list, x must be 272 or more. After the user confirms, the
        /// account is removed, the first remaining account becomes active, and the view adjusts to
        /// whether any remain.
        /// </summary>
        void AccountBoxMouseClick(object sender, MouseEventArgs e)
        {
            int index = accountBox.IndexFromPoint(e.Location);
            if (index < 0 || e.X < accountBox.ClientSize.Width - 44) return;
            accountBox.SelectedIndex = index;
            SavedAccount account = userSettings.Accounts.Find(candidate => string.Equals(candidate.Login, accountBox.Items[index].ToString(), StringComparison.OrdinalIgnoreCase));
            if (account == null) return;
            using (var removal = new AccountRemovalDialog(account.Login))
                if (removal.ShowDialog(this) != DialogResult.OK) return;
            account.ProtectedPassword = "";
            userSettings.Accounts.Remove(account);
            userSettings.ActiveLogin = userSettings.Accounts.Count > 0 ? userSettings.Accounts[0].Login : "";
            SaveUserSettings();
            RefreshAccountList();
            if (userSettings.Accounts.Count == 0) ShowAccountView(false);
            else ShowAccountView(true);
            ShowInlineNotice("Аккаунт удалён из лаунчера", false);
            SetStatus("Серверный аккаунт не изменён", 0);
        }

        void BackToAccountsClicked(object sender, EventArgs e)
        {
            HideAuthNotice();
            RefreshAccountList();
            ShowAccountView(true);
        }

        /// <summary>
        /// Rebuilds the list from the settings and selects the row matching ActiveLogin, ignoring
        /// case, or the first row. It writes the selected text back, so ActiveLogin takes the saved
        /// spelling. With no accounts it returns early, but finally still ends the update.
        /// </summary>
        void RefreshAccountList()
        {
            refreshingAccountList = true;
            try
            {
                accountBox.BeginUpdate();
                accountBox.Items.Clear();
                foreach (SavedAccount account in userSettings.Accounts) accountBox.Items.Add(account.Login);
                if (accountBox.Items.Count == 0) return;
                int index = 0;
                for (int i = 0; i < accountBox.Items.Count; i++)
                    if (string.Equals(accountBox.Items[i].ToString(), userSettings.ActiveLogin, StringComparison.OrdinalIgnoreCase))
                    { index = i; break; }
                accountBox.SelectedIndex = index;
                userSettings.ActiveLogin = accountBox.SelectedItem.ToString();
            }
            finally
            {
                accountBox.EndUpdate();
                refreshingAccountList = false;
            }
        }

        /// <summary>
        /// Any selection made by the user clears the cached token and arguments, so the next launch
        /// authenticates the new account from scratch.
        /// </summary>
        void AccountSelectionChanged(object sender, EventArgs e)
        {
            if (refreshingAccountList || accountBox.SelectedItem == null) return;
            userSettings.ActiveLogin = accountBox.SelectedItem.ToString();
            HideAuthNotice();
            authToken = "";
            authenticatedGameArguments = "";
            SaveUserSettings();
            SetStatus("Активный аккаунт: " + userSettings.ActiveLogin, 0);
        }
        
        /// <summary>
        /// The hover colour takes priority over the selection colour, and unselected rows use the
        /// list background. Each row has its login text and a red "×" that AccountBoxMouseClick
        /// treats as the remove button.
        /// </summary>
        void AccountBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var brush = new SolidBrush(accountBox.HoveredIndex == e.Index ? LauncherTheme.PrimaryHover :
                selected ? LauncherTheme.Primary : Color.FromArgb(18, 19, 18)))
            using (var text = new SolidBrush(Color.WhiteSmoke))
            using (var remove = new SolidBrush(Color.FromArgb(205, 145, 145)))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
                e.Graphics.DrawString(accountBox.Items[e.Index].ToString(), accountBox.Font, text,
                    e.Bounds.Left + 10, e.Bounds.Top + 7);
                using (Font removeFont = LauncherTheme.DisplayFont(13f))
                    e.Graphics.DrawString("×", removeFont, remove, e.Bounds.Right - 35, e.Bounds.Top + 3);
            }
        }

        /// <summary>
        /// Prefers the row currently selected in the list and falls back to the stored ActiveLogin.
        /// It returns null when no saved account matches.
        /// </summary>
        SavedAccount ActiveAccount()
        {
            string activeLogin = accountBox.SelectedItem == null ? userSettings.ActiveLogin : accountBox.SelectedItem.ToString();
            return userSettings.Accounts.Find(account =>
                string.Equals(account.Login, activeLogin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Logins are matched ignoring case, so signing in again as "Bob" after "bob" updates the
        /// same entry and keeps the new spelling. The password is stored encrypted, and the account
        /// becomes the active one.
        /// </summary>
        void SaveAccount(string login, string password)
        {
            SavedAccount account = userSettings.Accounts.Find(item =>
                string.Equals(item.Login, login, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                account = new SavedAccount { Login = login };
                userSettings.Accounts.Add(account);
            }
            account.Login = login;
            account.ProtectedPassword = ProtectPassword(password);
            userSettings.ActiveLogin = login;
            SaveUserSettings();
        }

        /// <summary>
        /// Encrypted with DPAPI for the current Windows user and stored as Base64. The plain UTF-8
        /// bytes are zeroed in finally.
        /// </summary>
        static string ProtectPassword(string password)
        {
            byte[] clear = Encoding.UTF8.GetBytes(password ?? "");
            try { return Convert.ToBase64String(ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// Throws on bad Base64 or on data from another user; LaunchActiveAccount catches this. The
        /// decrypted byte buffer is zeroed after decoding.
        /// </summary>
        static string UnprotectPassword(string protectedPassword)
        {
            byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword ?? ""), null, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(clear); }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// Does nothing when there are no saved accounts. ShowAccountView hides the notice, so its
        /// text is saved first and shown again afterwards. The cached auth state is cleared so no
        /// stale token is reused.
        /// </summary>
        void ReturnToSavedAccounts()
        {
            if (userSettings.Accounts.Count == 0) return;
            string notice = authNotice.Text;
            authToken = "";
            authenticatedGameArguments = "";
            RefreshAccountList();
            ShowAccountView(true);
            if (!string.IsNullOrWhiteSpace(notice))
            {
                authNotice.Text = notice;
                authNotice.Visible = true;
                authNotice.BringToFront();
            }
        }

        /// <summary>
        /// Returns to the account list when possible, then shows the message. A blank message gets
        /// a generic login-failure text.
        /// </summary>
        void ShowAuthError(string message)
        {
            ReturnToSavedAccounts();
            ShowInlineNotice(string.IsNullOrWhiteSpace(message) ? "Не удалось выполнить вход" : message, true);
            SetStatus("Ошибка авторизации", 0);
        }

        /// <summary>
        /// Trailing periods are removed so the banner text stays uniform. The flag picks red
        /// colours for errors and amber for information.
        /// </summary>
        void ShowInlineNotice(string message, bool isError)
        {
            authNotice.Text = (message ?? "").Trim().TrimEnd('.');
            authNotice.BackColor = isError ? Color.FromArgb(58, 22, 28) : Color.FromArgb(58, 49, 28);
            authNotice.ForeColor = isError ? Color.FromArgb(242, 176, 176) : Color.FromArgb(232, 209, 145);
            authNotice.Visible = true;
            authNotice.BringToFront();
        }

        void HideAuthNotice()
        {
            authNotice.Visible = false;
            authNotice.Text = "";
        }

        /// <summary>
        /// 401 and 429 get fixed texts, and their responses are closed. Otherwise the server's JSON
        /// message is used if one can be read; if not, a generic "server unavailable" text is
        /// returned.
        /// </summary>
        string AuthErrorText(WebException exception)
        {
            var response = exception.Response as HttpWebResponse;
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) { response.Close(); return "Неверный логин или пароль"; }
            if (response != null && response.StatusCode == (HttpStatusCode)429) { response.Close(); return "Слишком много попыток. Попробуйте немного позже"; }
            try
            {
                using (Stream stream = exception.Response?.GetResponseStream())
                using (var reader = stream == null ? null : new StreamReader(stream, Encoding.UTF8))
                {
                    string body = reader?.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        ApiResponse error = json.Deserialize<ApiResponse>(body);
                        if (!string.IsNullOrWhiteSpace(error?.Message)) return error.Message;
                    }
                }
            }
            catch { }
            return "Сервер авторизации временно недоступен";
        }

        /// <summary>
        /// The legal documents must load before the form opens; SetBusy(false) in that finally runs
        /// before the dialog appears. After the user confirms, a JSON registration is posted, and
        /// failures are shown in message boxes. A success shows the banner for 3.5 seconds.
        /// </summary>
        async void RegisterClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(config.RegistrationApiUrl))
            {
                MessageBox.Show(this, "Сервис регистрации пока не настроен.", "Регистрация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetBusy(true);
            string documents;
            try
            {
                documents = await RegistrationDocuments.LoadAsync();
            }
            catch (Exception error)
            {
                LogUpdate("REGISTRATION_DOCUMENTS_FAILED " + error.GetType().Name);
                SetStatus("Не удалось загрузить документы регистрации", 0);
                ShowAuthError("Не удалось загрузить действующие правила и оферту. Проверьте подключение и повторите попытку.");
                return;
            }
            finally { SetBusy(false); }
            using (var form = new RegistrationForm(documents))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                SetBusy(true);
                try
                {
                    // Both the rules flag and the agreement flag come from the single
                    // LegalAccepted value on the form.
                    string payload = json.Serialize(new
                    {
                        login = form.Login,
                        email = form.Email,
                        password = form.Password,
                        platform = "launcher",
                        platformVersion = "2026.10.25.1",
                        legal = new
                        {
                            rulesAccepted = form.LegalAccepted,
                            agreementAccepted = form.LegalAccepted,
                            version = form.LegalVersion
                        }
                    });
                    using (var client = NewWebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        string response = await client.UploadStringTaskAsync(config.RegistrationApiUrl, "POST", payload);
                        ApiResponse result;
                        try { result = json.Deserialize<ApiResponse>(response); }
                        catch (ArgumentException) { result = null; }
                        if (result == null || !result.Success)
                        {
                            MessageBox.Show(this, result == null ? "Некорректный ответ сервера." : result.Message, "Регистрация", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    registrationNotice.Visible = true;
                    registrationNotice.BringToFront();
                    // Stopping the timer before starting it again gives a repeated success the
                    // full 3.5 seconds.
                    registrationNoticeTimer.Stop();
                    registrationNoticeTimer.Start();
                }
                catch (WebException error) { MessageBox.Show(this, AuthErrorText(error), "Регистрация", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { SetBusy(false); }
            }
        }

        /// <summary>
        /// Starts the options program from the game folder, using the configured name or the
        /// default. A missing file or any error is reported in a message box.
        /// </summary>
        void OptionsClicked(object sender, EventArgs e)
        {
            try
            {
                if (!EnsureGameDirectory()) return;
                string dir = GameDirectory();
                string executable = Path.Combine(dir,
                    string.IsNullOrWhiteSpace(config.OptionsExecutable)
                        ? "R2OptionRU.exe" : config.OptionsExecutable);
                if (!File.Exists(executable))
                    MessageBox.Show(this, "В папке игры отсутствует R2OptionRU.exe. Проверьте файлы игры или выберите правильную папку.",
                        "Настройки игры", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = executable,
                        WorkingDirectory = dir,
                        UseShellExecute = true
                    });
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Настройки", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Turns every action control on or off together, so no second operation can start from the
        /// UI during a long task.
        /// </summary>
        void SetBusy(bool busy)
        {
            playButton.Enabled = !busy;
            updateButton.Enabled = !busy;
            optionsButton.Enabled = !busy;
            registerButton.Enabled = !busy;
            directoryButton.Enabled = !busy;
            addAccountButton.Enabled = !busy;
            backToAccountsButton.Enabled = !busy;
            accountBox.Enabled = !busy;
        }

        /// <summary>
        /// Without a configured reset URL, one is derived from the registration URL. For example,
        /// ".../api/register" gives ".../api/password-reset" and ".../api/" gives
        /// ".../api/password-reset". A successful reset saves the new credentials and shows the
        /// account list.
        /// </summary>
        void ForgotPasswordClicked(object sender, EventArgs e)
        {
            string resetUrl = config.PasswordResetApiUrl;
            if (string.IsNullOrWhiteSpace(resetUrl) && !string.IsNullOrWhiteSpace(config.RegistrationApiUrl))
                resetUrl = config.RegistrationApiUrl.EndsWith("/register", StringComparison.OrdinalIgnoreCase)
                    ? config.RegistrationApiUrl.Substring(0, config.RegistrationApiUrl.Length - "/register".Length) + "/password-reset"
                    : config.RegistrationApiUrl.TrimEnd('/') + "/password-reset";
            if (string.IsNullOrWhiteSpace(resetUrl))
            {
                ShowAuthError("Восстановление пароля пока не настроено");
                return;
            }
            using (var form = new PasswordResetForm(resetUrl))
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    SaveAccount(form.ChangedLogin, form.NewPassword);
                    RefreshAccountList();
                    ShowAccountView(true);
                    ShowInlineNotice("Пароль изменён. Аккаунт сохранён в лаунчере", false);
                    SetStatus("Активный аккаунт: " + form.ChangedLogin, 0);
                }
        }

        /// <summary>
        /// Calls from other threads are posted to the UI thread with BeginInvoke. The detail line
        /// is cleared, and the percentage is clamped to the range 0 to 100.
        /// </summary>
        void SetStatus(string text, int percent)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string, int>(SetStatus), text, percent); return; }
            statusLabel.Text = text;
            overallStatusLabel.Text = "";
            progress.Value = Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// Called by the downloads and by ClientFileUpdater, possibly from other threads. The
        /// disposed check comes first, so nothing is posted to a closed form.
        /// </summary>
        void SetUpdateStatus(UpdateStatus value)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new Action<UpdateStatus>(SetUpdateStatus), value); return; }
            statusLabel.Text = value.Text;
            overallStatusLabel.Text = value.Detail ?? "";
            progress.PreciseValue = value.Percent;
        }

        /// <summary>
        /// Every call sets the process-wide protocol to TLS 1.2. The default timeout is 30 seconds.
        /// All requests send a fixed User-Agent and use UTF-8 for string bodies.
        /// </summary>
        internal static WebClient NewWebClient(int timeoutMs = 30000)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            return new TimeoutWebClient(timeoutMs) { Encoding = Encoding.UTF8, Headers = { [HttpRequestHeader.UserAgent] = "AlvoNexLauncher/1.0" } };
        }

        /// <summary>
        /// A WebClient whose requests time out after timeoutMs both for blocking calls and, through
        /// a one-shot watchdog timer, for async transfers.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int timeoutMs;
            private System.Threading.Timer watchdog;
            public TimeoutWebClient(int timeoutMs) { this.timeoutMs = timeoutMs; }
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = timeoutMs;
                HttpWebRequest http = request as HttpWebRequest;
                if (http != null) http.ReadWriteTimeout = timeoutMs;
                // Both timeouts bind only blocking calls, so the async methods abort the request
                // once no data has moved for the same time.
                watchdog?.Dispose();
                watchdog = new System.Threading.Timer(delegate { request.Abort(); }, null, timeoutMs, System.Threading.Timeout.Infinite);
                return request;
            }
            /// <summary>
            /// Each progress event moves the watchdog deadline forward, so only a stalled transfer
            /// is aborted, not a long one that is still moving.
            /// </summary>
            protected override void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e) { watchdog?.Change(timeoutMs, System.Threading.Timeout.Infinite); base.OnDownloadProgressChanged(e); }
            protected override void OnUploadProgressChanged(UploadProgressChangedEventArgs e) { watchdog?.Change(timeoutMs, System.Threading.Timeout.Infinite); base.OnUploadProgressChanged(e); }
            protected override void Dispose(bool disposing) { if (disposing) watchdog?.Dispose(); base.Dispose(disposing); }
        }

        /// <summary>
        /// Returns the SHA-256 as uppercase hex without dashes. Callers compare it ignoring case.
        /// </summary>
        static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Hashing large files is moved off the calling thread.
        /// </summary>
        static Task<string> HashAsync(string path) { return Task.Run(() => Hash(path)); }

        /// <summary>
        /// Combines the paths and rejects any result outside the root. With root "C:\G", the path
        /// "..\x.exe" gives "C:\x.exe" and throws. The trailing separator keeps "C:\Game2" from
        /// passing as inside "C:\Game".
        /// </summary>
        static string SafeTarget(string root, string relative)
        {
            string candidate = Path.GetFullPath(Path.Combine(root, relative));
            string basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Недопустимый путь в манифесте.");
            return candidate;
        }
        static string JoinUrl(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(root)) return "";
            return root.TrimEnd('/') + "/" + (path ?? "").Replace('\\', '/').TrimStart('/');
        }
        /// <summary>
        /// An existing target is replaced in one step, and its old content is kept as a .old file
        /// (an older one is deleted first). A new target is just moved into place.
        /// </summary>
        static void ReplaceFile(string temp, string target)
        {
            if (File.Exists(target))
            {
                string backup = target + ".old";
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(temp, target, backup);
            }
            else File.Move(temp, target);
        }
        /// <summary>
        /// Appends a timestamped line to the update log in local application data. Any logging
        /// error is ignored, so logging never breaks the caller.
        /// </summary>
        static void LogUpdate(string message)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvoNexLauncher");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "update.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// Escapes backslashes and quotes, then wraps the value in quotes. For example, a"b\c
        /// becomes "a\"b\\c".
        /// </summary>
        static string QuoteArg(string value) { return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// A string-parameter overload of the same user32 function. The painting helpers above use
        /// the IntPtr overload.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
    }
}
