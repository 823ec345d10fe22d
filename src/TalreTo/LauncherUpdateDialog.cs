/*
 * Shows a fixed-size themed dialog that names the offered version and a message. Enter maps to
 * update (OK) and Escape maps to later (Cancel), so the caller reads the choice from DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalreTo
{
    /// <summary>
    /// Offers the new launcher build: OK means update now, Cancel means later.
    /// </summary>
    internal sealed class LauncherUpdateDialog : ThemedDialog
    {
        public LauncherUpdateDialog(string version, string message) : base("Обновление лаунчера", 460, 250)
        {
            AddLabel("ОБНОВЛЕНИЕ ЛАУНЧЕРА", 25, 24, 9f, FontStyle.Bold, LauncherTheme.Gold);
            AddLabel("Доступна версия " + version, 58, 35, 13f, FontStyle.Bold, Color.WhiteSmoke, true).AutoEllipsis = true;
            // A blank or whitespace-only message is replaced by a fixed default text, so the body
            // label is never empty.
            AddLabel(string.IsNullOrWhiteSpace(message) ? "Установите обновление, чтобы продолжить игру." : message, 98, 80, 9f, FontStyle.Regular, Color.FromArgb(177, 173, 165));
            Button later = AddButton("ПОЗЖЕ", 38, 192, 184, false, DialogResult.Cancel);
            Button update = AddButton("ОБНОВИТЬ", 238, 192, 184, true, DialogResult.OK);
            AcceptButton = update; CancelButton = later;
        }
    }
}
