/*
 * Shows a borderless, rounded confirmation dialog for removing a saved login from the launcher;
 * the caller reads DialogResult, which is OK from the remove button or Enter and Cancel from the
 * cancel button or Escape. Labels and buttons come from two static factories that take fonts and
 * hover colours from LauncherTheme, and OnPaint draws a thin gold border around the client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalreTo
{
    public sealed class AccountRemovalDialog : Form
    {
        public AccountRemovalDialog(string login)
        {
            // The fixed client size of 460 by 220 is what the hard-coded control coordinates below
            // are laid out against.
            Text = "Подтверждение"; ClientSize = new Size(460, 220); FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            // With no title bar, dragging is enabled on the form itself so the window can still be
            // moved.
            BackColor = Color.FromArgb(15, 16, 18); Font = LauncherTheme.BodyFont(10f, FontStyle.Regular); DoubleBuffered = true; WindowChrome.ApplyRoundedRegion(this, 20); WindowChrome.EnableDragging(this, this);
            Label title = NewLabel("ПОДТВЕРЖДЕНИЕ", 32, 25, 396, 24, 9f, FontStyle.Bold, Color.FromArgb(207, 193, 151)); title.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(title);
            Label heading = NewLabel("Вы уверены, что хотите продолжить?", 32, 61, 396, 35, 13f, FontStyle.Bold, Color.WhiteSmoke, true); heading.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(heading);
            // The login is concatenated directly into the text, so a null login produces empty
            // quotes rather than an exception.
            Label message = NewLabel("Аккаунт «" + login + "» будет удалён только из лаунчера.\nСерверный аккаунт и персонажи сохранятся.", 38, 101, 384, 44, 9f, FontStyle.Regular, Color.FromArgb(177, 173, 165)); message.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(message);
            Button cancel = NewButton("ОТМЕНА", 38, 162, 184, 38, Color.FromArgb(43, 42, 39), Color.FromArgb(207, 193, 151)); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            // AcceptButton makes Enter confirm removal, while CancelButton maps Escape to the
            // cancel result.
            Button remove = NewButton("УДАЛИТЬ", 238, 162, 184, 38, Color.FromArgb(75, 30, 33), Color.FromArgb(242, 176, 176)); remove.FlatAppearance.BorderColor = Color.FromArgb(126, 62, 65); remove.DialogResult = DialogResult.OK; Controls.Add(remove); CancelButton = cancel; AcceptButton = remove;
        }
        /// <summary>
        /// The rounded region with the same radius of 20 is applied again once the window is
        /// actually shown.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); WindowChrome.ApplyRoundedRegion(this, 20); }
        /// <summary>
        /// The rectangle ends at Width - 1 and Height - 1 so the one-pixel pen stays inside the
        /// client area on the right and bottom edges.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using (Pen border = new Pen(Color.FromArgb(132, 117, 78), 1f)) e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); }
        /// <summary>
        /// The display flag picks DisplayFont instead of BodyFont, which only the heading uses; the
        /// transparent background lets the dark form colour show through.
        /// </summary>
        private static Label NewLabel(string text, int x, int y, int width, int height, float size, FontStyle style, Color color, bool display = false) { return new Label { Text = text, Left = x, Top = y, Width = width, Height = height, BackColor = Color.Transparent, ForeColor = color, Font = display ? LauncherTheme.DisplayFont(size, style) : LauncherTheme.BodyFont(size, style) }; }
        /// <summary>
        /// Hover and pressed colours are chosen from the background's red channel: cancel (R = 43)
        /// gets the theme Hover and Pressed colours, while remove (R = 75) gets fixed reddish
        /// shades.
        /// </summary>
        private static Button NewButton(string text, int x, int y, int width, int height, Color background, Color foreground) { Button button = new Button { Text = text, Left = x, Top = y, Width = width, Height = height, FlatStyle = FlatStyle.Flat }; LauncherTheme.StyleButton(button, background, background.R < 50 ? LauncherTheme.Hover : Color.FromArgb(96, 45, 45), background.R < 50 ? LauncherTheme.Pressed : Color.FromArgb(112, 48, 50), true); button.ForeColor = foreground; return button; }
    }
}
