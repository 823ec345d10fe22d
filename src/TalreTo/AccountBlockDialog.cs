using System.Drawing;
using System.Windows.Forms;

namespace TalreTo
{
    /// <summary>
    /// Tells that the server refused the sign-in as account_blocked or device_blocked, with the
    /// server's own reason. Enter and Esc both close it with OK.
    /// </summary>
    internal sealed class AccountBlockDialog : ThemedDialog
    {
        public AccountBlockDialog(string login, string message) : base("Блокировка", 460, 250)
        {
            AddLabel("БЛОКИРОВКА", 25, 24, 9f, FontStyle.Bold, LauncherTheme.Gold);
            AddLabel("Вход в аккаунт «" + login + "» невозможен", 58, 35, 13f, FontStyle.Bold, Color.WhiteSmoke, true).AutoEllipsis = true;
            AddLabel(string.IsNullOrWhiteSpace(message) ? "Сервер не указал причину блокировки." : message, 98, 80, 9f, FontStyle.Regular, Color.FromArgb(177, 173, 165));
            Button ok = AddButton("ПОНЯТНО", 138, 192, 184, true, DialogResult.OK);
            AcceptButton = ok; CancelButton = ok;
        }
    }
}
