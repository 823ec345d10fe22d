using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalreTo
{
    /// <summary>
    /// Password reset through the portal in two requests to the same URL: the login asks for a
    /// code, then the login, the code and the new password set it. OK means the portal changed
    /// the password; ChangedLogin and NewPassword then hold the account to save.
    /// </summary>
    internal sealed class PasswordResetForm : ThemedDialog
    {
        readonly string resetUrl;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly RoundTextBox loginBox, codeBox, passwordBox, repeatBox;
        readonly Label hint, status;
        readonly Button submit, cancel;
        readonly Control[] codeStep;
        bool codeSent, busy;

        public string ChangedLogin { get; private set; }
        public string NewPassword { get; private set; }

        public PasswordResetForm(string resetUrl) : base("Восстановление пароля", 460, 500)
        {
            this.resetUrl = resetUrl;
            AddLabel("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", 25, 24, 9f, FontStyle.Bold, LauncherTheme.Gold);
            hint = AddLabel("Укажите логин. Код подтверждения придёт на почту аккаунта.", 54, 40, 9f, FontStyle.Regular, Color.FromArgb(177, 173, 165));
            loginBox = AddField("ЛОГИН", "Введите логин", 100);
            int first = Controls.Count;
            codeBox = AddField("КОД ИЗ ПИСЬМА", "Шесть цифр", 170);
            passwordBox = AddField("НОВЫЙ ПАРОЛЬ", "Не короче 8 символов", 240, true);
            repeatBox = AddField("ПОВТОР ПАРОЛЯ", "Введите пароль ещё раз", 310, true);
            codeStep = Controls.Cast<Control>().Skip(first).ToArray();
            status = AddLabel("", 378, 52, 9f, FontStyle.Regular, Color.FromArgb(242, 151, 151));
            cancel = AddButton("ОТМЕНА", 38, 440, 160, false, DialogResult.Cancel);
            submit = AddButton("ОТПРАВИТЬ КОД", 210, 440, 212, true);
            foreach (Control control in new Control[] { status, cancel, submit }) control.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            submit.Click += async (_, __) => await Submit();
            AcceptButton = submit; CancelButton = cancel;
            // Closing is refused while a request is in flight, so the form is never disposed
            // under an awaiting Submit.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            ShowStep();
        }

        /// <summary>
        /// Step one shows only the login in a shorter window (the status and the buttons are
        /// anchored to the bottom); step two keeps the login visible but fixed, since the code
        /// belongs to it.
        /// </summary>
        void ShowStep()
        {
            foreach (Control control in codeStep) control.Visible = codeSent;
            ClientSize = new Size(ClientSize.Width, codeSent ? 500 : 290);
            hint.Text = codeSent ? "Введите код из письма и новый пароль." : "Укажите логин. Код подтверждения придёт на почту аккаунта.";
            submit.Text = codeSent ? "СМЕНИТЬ ПАРОЛЬ" : "ОТПРАВИТЬ КОД";
        }

        async Task Submit()
        {
            if (busy) return;
            string login = loginBox.Text.Trim(), code = codeBox.Text.Trim(), password = passwordBox.Text;
            string error = login.Length == 0 ? "Введите логин" : !codeSent ? null
                : !Regex.IsMatch(code, "^[0-9]{6}$") ? "Введите шестизначный код из письма"
                : password.Length < 8 ? "Пароль должен быть не короче 8 символов"
                : password != repeatBox.Text ? "Пароли не совпадают" : null;
            if (error != null) { ShowStatus(error, false); return; }
            string payload = codeSent ? json.Serialize(new { login, code, password }) : json.Serialize(new { login });
            busy = true; SetInputs(false); ShowStatus(codeSent ? "Смена пароля..." : "Отправка кода...", true);
            ApiResponse response;
            try { response = await Task.Run(() => Post(payload)); }
            finally { busy = false; if (!IsDisposed) SetInputs(true); }
            if (IsDisposed) return;
            if (!response.Success) { ShowStatus(response.Message ?? "Не удалось выполнить запрос.", false); return; }
            if (codeSent)
            {
                ChangedLogin = login; NewPassword = password;
                DialogResult = DialogResult.OK; Close();
                return;
            }
            codeSent = true; SetInputs(true); ShowStep(); ShowStatus(response.Message ?? "Код отправлен на почту.", true);
            codeBox.Focus();
        }

        void SetInputs(bool enabled)
        {
            submit.Enabled = cancel.Enabled = codeBox.Enabled = passwordBox.Enabled = repeatBox.Enabled = enabled;
            loginBox.Enabled = enabled && !codeSent;
        }

        void ShowStatus(string text, bool progress)
        {
            status.ForeColor = progress ? LauncherTheme.Gold : Color.FromArgb(242, 151, 151);
            status.Text = text;
        }

        /// <summary>
        /// Runs on a worker thread with the blocking call. Failures come back as an unsuccessful
        /// ApiResponse.
        /// </summary>
        ApiResponse Post(string payload)
        {
            try
            {
                using (WebClient client = MainForm.NewWebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    ApiResponse response = json.Deserialize<ApiResponse>(client.UploadString(resetUrl, "POST", payload));
                    return response ?? Failure("Некорректный ответ сервера.");
                }
            }
            catch (WebException error) when (error.Response != null)
            {
                // An HTTP error may still carry the portal's explanation in its JSON body.
                try
                {
                    using (var reader = new StreamReader(error.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        ApiResponse body = json.Deserialize<ApiResponse>(reader.ReadToEnd());
                        if (!string.IsNullOrWhiteSpace(body?.Message)) return Failure(body.Message);
                    }
                }
                catch { }
                return Failure("Сервис восстановления временно недоступен. Повторите попытку позже.");
            }
            catch (Exception)
            {
                return Failure("Нет связи с сервером. Проверьте подключение и повторите попытку.");
            }
        }

        static ApiResponse Failure(string message) { return new ApiResponse { Success = false, Message = message }; }
    }
}
