using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TalreTo;
using Xunit;

namespace AlvoNex.Tests
{
    // The forms are shown (not modal) and driven through their own buttons; async work is
    // awaited by pumping the message queue.
    public class DialogTests
    {
        [Theory]
        [InlineData("hero_01", "", "secret123", "secret123", true, "Заполните все поля")]
        [InlineData("герой", "hero@example.com", "secret123", "secret123", true, "Логин: от 3 до 16 латинских букв, цифр или _")]
        [InlineData("hero_01", "hero@example", "secret123", "secret123", true, "Некорректный адрес почты")]
        [InlineData("hero_01", "hero@example.com", "short", "short", true, "Пароль должен быть не короче 8 символов")]
        [InlineData("hero_01", "hero@example.com", "secret123", "secret124", true, "Пароли не совпадают")]
        [InlineData("hero_01", "hero@example.com", "secret123", "secret123", false, "Примите правила и соглашение")]
        public void RegistrationStaysOpenAndSaysWhy(string login, string email, string password, string repeat, bool accepted, string reason)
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
        }

        [Fact]
        public void RegistrationAcceptsValidForm()
        {
            using (var form = new RegistrationForm("2025-12-01.3"))
            {
                form.Show();
                Fill(form, " hero_01 ", "hero@example.com", "secret123", "secret123");
                form.Controls.OfType<CheckBox>().Single().Checked = true;
                Click(form, "ЗАРЕГИСТРИРОВАТЬСЯ");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(new object[] { "hero_01", "hero@example.com", "secret123", true, "2025-12-01.3" },
                    new object[] { form.Login, form.Email, form.Password, form.LegalAccepted, form.LegalVersion });
            }
        }

        [Fact]
        public void PasswordResetSetsPasswordWithPortalCode()
        {
            using (var portal = new Portal())
            using (var form = new PasswordResetForm(portal.Url))
            {
                RequestCode(form, portal);
                Fill(form, null, "123456", "newsecret1", "newsecret1");
                Click(form, "СМЕНИТЬ ПАРОЛЬ");
                PumpUntil(() => form.DialogResult == DialogResult.OK);
                Assert.Equal("hero", form.ChangedLogin);
                Assert.Equal("newsecret1", form.NewPassword);
                Assert.Equal(2, portal.Requests.Count);
                Assert.Equal(new[] { "login" }, portal.Requests[0].Keys);
                Assert.Equal(new object[] { "hero", "123456", "newsecret1" },
                    new[] { portal.Requests[1]["login"], portal.Requests[1]["code"], portal.Requests[1]["password"] });
            }
        }

        [Fact]
        public void PasswordResetShowsPortalRefusalAndStaysOpen()
        {
            using (var portal = new Portal())
            using (var form = new PasswordResetForm(portal.Url))
            {
                RequestCode(form, portal);
                Fill(form, null, "000000", "newsecret1", "newsecret1");
                Click(form, "СМЕНИТЬ ПАРОЛЬ");
                PumpUntil(() => Says(form, "Неверный код."));
                Assert.True(form.Visible);
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Null(form.NewPassword);
            }
        }

        [Fact]
        public void PasswordResetShowsMessageOfHttpError()
        {
            using (var portal = new Portal())
            using (var form = new PasswordResetForm(portal.Url))
            {
                AskForCode(form, "ghost");
                PumpUntil(() => Says(form, "Аккаунт не найден."));
                Assert.True(Button(form, "ОТПРАВИТЬ КОД").Enabled);
            }
        }

        static void RequestCode(PasswordResetForm form, Portal portal)
        {
            AskForCode(form, "hero");
            PumpUntil(() => Button(form, "СМЕНИТЬ ПАРОЛЬ")?.Enabled == true);
            Assert.True(Says(form, "Код отправлен на почту."));
        }

        static void AskForCode(PasswordResetForm form, string login)
        {
            // The continuation of the form's await must come back to this thread, as under Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Show();
            Fill(form, login);
            Click(form, "ОТПРАВИТЬ КОД");
        }

        // Null leaves a box as it is.
        static void Fill(Form form, params string[] values)
        {
            RoundTextBox[] boxes = form.Controls.OfType<RoundTextBox>().ToArray();
            for (int i = 0; i < values.Length; i++) if (values[i] != null) boxes[i].Text = values[i];
        }

        static Button Button(Form form, string text) { return form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text); }
        static void Click(Form form, string text) { Button(form, text).PerformClick(); }
        static bool Says(Form form, string text) { return form.Controls.OfType<Label>().Any(l => l.Visible && l.Text == text); }

        static void PumpUntil(Func<bool> done)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // The portal's password-reset endpoint: a login alone asks for a code, the right code sets the
        // password; the unknown login "ghost" gets an HTTP error with a message.
        sealed class Portal : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
            public readonly string Url;

            public Portal()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/api/v1/account/password-reset/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(() => Serve());
            }

            void Serve()
            {
                var json = new JavaScriptSerializer();
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    var request = json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    lock (Requests) Requests.Add(request);
                    context.Response.StatusCode = Equals(request["login"], "ghost") ? 404 : 200;
                    object answer = context.Response.StatusCode == 404 ? new { Success = false, Message = "Аккаунт не найден." }
                        : !request.ContainsKey("code") ? new { Success = true, Message = "Код отправлен на почту." }
                        : Equals(request["code"], "123456") ? new { Success = true, Message = "Пароль изменён." }
                        : new { Success = false, Message = "Неверный код." };
                    byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
