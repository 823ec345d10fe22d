/*
 * Builds a registration dialog with login, email, two password fields and a checkbox for accepting
 * the legal documents, and checks these locally on click. Problem returns the first failing rule
 * as a message for the status label. Only when it returns null does Submit copy the values into
 * the public properties and close with OK. The document version is fixed at construction.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TalreTo
{
    /// <summary>
    /// Collects a new account and the acceptance of the legal documents of one version. The form
    /// closes with OK only after its own checks pass; MainForm posts the exposed values.
    /// </summary>
    internal sealed class RegistrationForm : ThemedDialog
    {
        readonly RoundTextBox loginBox, emailBox, passwordBox, repeatBox;
        readonly CheckBox legalBox;
        readonly Label status;

        public string Login { get; private set; }
        public string Email { get; private set; }
        public string Password { get; private set; }
        public bool LegalAccepted { get; private set; }
        /// <summary>
        /// This is set only in the constructor, so the version quoted in the checkbox text is the
        /// one the caller reads back.
        /// </summary>
        public string LegalVersion { get; }

        public RegistrationForm(string documentsVersion) : base("Регистрация", 460, 560)
        {
            LegalVersion = documentsVersion;
            AddLabel("РЕГИСТРАЦИЯ", 25, 24, 9f, FontStyle.Bold, LauncherTheme.Gold);
            AddLabel("Создание аккаунта", 52, 34, 14f, FontStyle.Bold, Color.WhiteSmoke, true);
            loginBox = AddField("ЛОГИН", "3–16 латинских букв, цифр или _", 98);
            emailBox = AddField("ЭЛЕКТРОННАЯ ПОЧТА", "name@example.com", 168);
            passwordBox = AddField("ПАРОЛЬ", "Не короче 8 символов", 238, true);
            repeatBox = AddField("ПОВТОР ПАРОЛЯ", "Введите пароль ещё раз", 308, true);
            legalBox = new CheckBox { Text = "Я принимаю правила игры и пользовательское соглашение (редакция " + documentsVersion + ")", Left = 34, Top = 380, Width = 392, Height = 42,
                FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(177, 173, 165), BackColor = BackColor, Font = LauncherTheme.BodyFont(8.5f), Cursor = Cursors.Hand };
            legalBox.FlatAppearance.BorderColor = Color.FromArgb(132, 117, 78);
            Controls.Add(legalBox);
            status = AddLabel("", 428, 54, 9f, FontStyle.Regular, Color.FromArgb(242, 151, 151));
            Button cancel = AddButton("ОТМЕНА", 38, 494, 160, false, DialogResult.Cancel);
            Button register = AddButton("ЗАРЕГИСТРИРОВАТЬСЯ", 210, 494, 212, true);
            // The form closes only from Submit, and only after Problem finds nothing wrong.
            register.Click += (_, __) => Submit();
            AcceptButton = register; CancelButton = cancel;
        }

        void Submit()
        {
            string error = Problem();
            if (error != null) { status.Text = error; return; }
            // Login and email are trimmed but the password is not, so leading or trailing spaces
            // count toward the 8-character minimum and the match check.
            Login = loginBox.Text.Trim(); Email = emailBox.Text.Trim(); Password = passwordBox.Text; LegalAccepted = true;
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// The first unmet rule in the order the fields appear, or null when the form is valid.
        /// </summary>
        string Problem()
        {
            string login = loginBox.Text.Trim(), email = emailBox.Text.Trim();
            // The password fields are tested untrimmed, so a password made only of spaces passes
            // this emptiness check.
            if (login.Length == 0 || email.Length == 0 || passwordBox.Text.Length == 0 || repeatBox.Text.Length == 0) return "Заполните все поля";
            // For example, "ab" fails on length, "игрок" fails on letters, and "player_1" passes.
            if (!Regex.IsMatch(login, "^[A-Za-z0-9_]{3,16}$")) return "Логин: от 3 до 16 латинских букв, цифр или _";
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return "Некорректный адрес почты";
            if (passwordBox.Text.Length < 8) return "Пароль должен быть не короче 8 символов";
            if (passwordBox.Text != repeatBox.Text) return "Пароли не совпадают";
            if (!legalBox.Checked) return "Примите правила и соглашение";
            return null;
        }
    }
}
