using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TalreTo;
using Xunit;

namespace AlvoNex.Tests
{
    // The forms are shown (not modal) on the tests' UI thread and driven through their own buttons;
    // async work is awaited by pumping the message queue.
    public class DialogTests
    {
        /// <summary>
        /// Each case breaks exactly one rule and keeps the others valid, so the asserted message
        /// shows which check refused the form.
        /// </summary>
        [Theory]
        [InlineData("hero_01", "", "secret123", "secret123", true, "Заполните все поля")]
        [InlineData("герой", "hero@example.com", "secret123", "secret123", true, "Логин: от 3 до 16 латинских букв, цифр или _")]
        [InlineData("hero_01", "hero@example", "secret123", "secret123", true, "Некорректный адрес почты")]
        [InlineData("hero_01", "hero@example.com", "short", "short", true, "Пароль должен быть не короче 8 символов")]
        [InlineData("hero_01", "hero@example.com", "secret123", "secret124", true, "Пароли не совпадают")]
        [InlineData("hero_01", "hero@example.com", "secret123", "secret123", false, "Примите правила и соглашение")]
        public void RegistrationStaysOpenAndSaysWhy(string login, string email, string password, string repeat, bool accepted, string reason)
        {
            UiThread.Run(() =>
            {
                using (var form = new RegistrationForm("2025-12-01.3"))
                {
                    form.Show();
                    Fill(form, login, email, password, repeat);
                    form.Controls.OfType<CheckBox>().Single().Checked = accepted;
                    Click(form, "ЗАРЕГИСТРИРОВАТЬСЯ");
                    Assert.True(form.Visible);
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    Assert.True(Says(form, reason), reason);
                }
            });
        }

        [Fact]
        public void RegistrationAcceptsValidForm()
        {
            UiThread.Run(() =>
            {
                using (var form = new RegistrationForm("2025-12-01.3"))
                {
                    form.Show();
                    // The login is padded with spaces, and Login comes back trimmed. The version
                    // given to the constructor comes back unchanged as LegalVersion.
                    Fill(form, " hero_01 ", "hero@example.com", "secret123", "secret123");
                    form.Controls.OfType<CheckBox>().Single().Checked = true;
                    Click(form, "ЗАРЕГИСТРИРОВАТЬСЯ");
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                    Assert.Equal(new object[] { "hero_01", "hero@example.com", "secret123", true, "2025-12-01.3" },
                        new object[] { form.Login, form.Email, form.Password, form.LegalAccepted, form.LegalVersion });
                }
            });
        }

        [Fact]
        public void PasswordResetShowsPortalRefusalAndStaysOpen()
        {
            UiThread.Run(() =>
            {
                using (var portal = ResetPortal())
                using (var form = new PasswordResetForm(portal.Url))
                {
                    RequestCode(form);
                    // Null keeps the login that RequestCode typed. The portal accepts only
                    // "123456", so this code is answered with "Неверный код.".
                    Fill(form, null, "000000", "newsecret1", "newsecret1");
                    Click(form, "СМЕНИТЬ ПАРОЛЬ");
                    // The request runs asynchronously, so the reply is only visible after the
                    // message queue has been pumped.
                    PumpUntil(() => Says(form, "Неверный код."));
                    Assert.True(form.Visible);
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    // NewPassword stays null whenever the portal refuses.
                    Assert.Null(form.NewPassword);
                }
            });
        }

        [Fact]
        public void PasswordResetShowsMessageOfHttpError()
        {
            UiThread.Run(() =>
            {
                using (var portal = ResetPortal())
                using (var form = new PasswordResetForm(portal.Url))
                {
                    AskForCode(form, "ghost");
                    PumpUntil(() => Says(form, "Аккаунт не найден."));
                    // After an HTTP error the send button is enabled again, so the user can retry.
                    Assert.True(Button(form, "ОТПРАВИТЬ КОД").Enabled);
                }
            });
        }

        static void RequestCode(PasswordResetForm form)
        {
            AskForCode(form, "hero");
            // The change button may be missing or disabled until the portal confirms the code, so
            // both count as not done.
            PumpUntil(() => Button(form, "СМЕНИТЬ ПАРОЛЬ")?.Enabled == true);
            Assert.True(Says(form, "Код отправлен на почту."));
        }

        static void AskForCode(PasswordResetForm form, string login)
        {
            form.Show();
            Fill(form, login);
            Click(form, "ОТПРАВИТЬ КОД");
        }

        // Null leaves a box as it is.
        static void Fill(Form form, params string[] values)
        {
            RoundTextBox[] boxes = form.Controls.OfType<RoundTextBox>().ToArray();
            // Boxes are matched to values by their order in form.Controls. Passing more values
            // than there are boxes throws.
            for (int i = 0; i < values.Length; i++) if (values[i] != null) boxes[i].Text = values[i];
        }

        static Button Button(Form form, string text) { return form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text); }
        static void Click(Form form, string text) { Button(form, text).PerformClick(); }
        /// <summary>
        /// Only visible labels count, so text left on a hidden label does not satisfy a check.
        /// </summary>
        static bool Says(Form form, string text) { return form.Controls.OfType<Label>().Any(l => l.Visible && l.Text == text); }

        static void PumpUntil(Func<bool> done)
        {
            // The time limit turns a reply that never comes into a failed assert instead of a hung
            // test.
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                // The test itself owns the UI thread, so continuations posted to it only run while
                // DoEvents pumps.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // The portal's password-reset endpoint: a login alone asks for a code, the right code sets the
        // password; the unknown login "ghost" gets an HTTP error with a message.
        static TestPortal ResetPortal()
        {
            var json = new JavaScriptSerializer();
            return new TestPortal(false, request =>
            {
                var body = json.Deserialize<Dictionary<string, object>>(request.Body);
                // "ghost" is checked first, so it is refused whether or not a code is sent.
                object answer = Equals(body["login"], "ghost") ? new { Success = false, Message = "Аккаунт не найден." }
                    : !body.ContainsKey("code") ? new { Success = true, Message = "Код отправлен на почту." }
                    : Equals(body["code"], "123456") ? new { Success = true, Message = "Пароль изменён." }
                    : new { Success = false, Message = "Неверный код." };
                // 404 has a JSON body, and the form must show its Message rather than a generic
                // HTTP error.
                return new TestPortal.Reply { Status = Equals(body["login"], "ghost") ? 404 : 200, Body = json.Serialize(answer) };
            });
        }
    }
}
