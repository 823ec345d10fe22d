/*
 * Completes an administrator login that needs IP confirmation: the user types the six-digit
 * emailed code, and the form passes the current request id and code to the injected send delegate.
 * On a successful response it stores it in Authentication and closes with OK. Resending calls the
 * same delegate with null id, null code and true; any reply that still requires confirmation and
 * carries a new IpRequestId replaces the stored id and clears the box. A busy flag blocks both
 * re-entry and closing while a request is pending.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TalreTo
{
    internal sealed class AdminIpConfirmationForm : Form
    {
        /// <summary>
        /// The send delegate takes the request id, the code and the resend flag, in that order;
        /// requestId starts from the challenge and may be replaced after each reply.
        /// </summary>
        private readonly Func<string,string,bool,Task<AuthResponse>> send; private readonly RoundTextBox codeBox; private readonly Label status; private readonly Button confirm, resend, cancel; private string requestId; private bool busy;
        public AuthResponse Authentication { get; private set; }
        public AdminIpConfirmationForm(AuthResponse challenge, Func<string,string,bool,Task<AuthResponse>> send)
        {
            this.send=send; requestId=challenge.IpRequestId; Text="Подтверждение IP — AlvoNex"; ClientSize=new System.Drawing.Size(460,370); FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.CenterParent;
            // The form starts fully transparent and is only made visible by the Shown handler,
            // after the rounded region has been applied and painted.
            BackColor=System.Drawing.Color.FromArgb(17,20,25); ForeColor=LauncherTheme.GoldBright; Font=LauncherTheme.BodyFont(10f,System.Drawing.FontStyle.Regular); DoubleBuffered=true; SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); Opacity=0;
            WindowChrome.EnableDragging(this, this);
            Label title=new Label{Text="ПОДТВЕРЖДЕНИЕ IP",Left=28,Top=24,Width=400,Height=30,Font=LauncherTheme.DisplayFont(15f,System.Drawing.FontStyle.Bold)}; Controls.Add(title); WindowChrome.EnableDragging(title,this);
            Controls.Add(new Label{Text="Вход администратора с нового адреса.\nВведите код из письма на привязанной почте.",Left=30,Top=68,Width=400,Height=48});
            codeBox=new RoundTextBox{Left=30,Top=125,Width=400,Height=46}; Controls.Add(codeBox);
            status=new Label{Text="Код действует 10 минут. Не более 5 попыток.",Left=30,Top=187,Width=400,Height=67,ForeColor=LauncherTheme.Gold}; Controls.Add(status);
            confirm=NewButton("ПОДТВЕРДИТЬ И ВОЙТИ",30,263,400,42); resend=NewButton("ОТПРАВИТЬ ЕЩЁ РАЗ",30,316,252,32); cancel=NewButton("ОТМЕНА",294,316,136,32);
            // Both buttons share Submit and differ only by the resend flag; cancel closes
            // directly, but that close is still refused while busy.
            confirm.Click+=async (_,__)=>await Submit(false); resend.Click+=async (_,__)=>await Submit(true); cancel.Click+=(_,__)=>{DialogResult=DialogResult.Cancel;Close();}; AcceptButton=confirm; CancelButton=cancel;
            // After the 100 ms delay, IsDisposed is checked because the form may have been closed
            // meanwhile, and touching Opacity or focus then would fail.
            FormClosing+=(_,e)=>{if(busy)e.Cancel=true;}; Shown+=async (_,__)=>{WindowChrome.ApplyRoundedRegion(this,22);Invalidate(true);Update();await Task.Delay(100); if(!IsDisposed){Opacity=1;codeBox.Focus();}};
        }
        private Button NewButton(string text,int x,int y,int w,int h){Button button=new Button{Text=text,Left=x,Top=y,Width=w,Height=h};LauncherTheme.StyleButton(button,LauncherTheme.Primary,LauncherTheme.PrimaryHover,LauncherTheme.PrimaryPressed,true);Controls.Add(button);return button;}
        private async Task Submit(bool resending)
        {
            // Only confirmation requires a code; resending skips validation. For example, " 123456
            // " trims to a valid code, while "12345" or "12a456" only updates the status text.
            if(busy)return; string code=codeBox.Text.Trim(); if(!resending && !Regex.IsMatch(code,"^[0-9]{6}$")){status.Text="Введите шестизначный код из письма.";return;}
            busy=true; confirm.Enabled=resend.Enabled=cancel.Enabled=codeBox.Enabled=false; status.Text=resending?"Отправка письма...":"Проверка кода..."; AuthResponse response=null;
            // The status turns gold only for a resend that still requires confirmation; every
            // other reply shows in red. A null response falls back to a no-reply message.
            try{response=await send(resending?null:requestId,resending?null:code,resending);if((response?.RequiresIpConfirmation??false)&&!string.IsNullOrWhiteSpace(response.IpRequestId)){requestId=response.IpRequestId;codeBox.Text="";}status.ForeColor=(response?.RequiresIpConfirmation??false)&&resending?LauncherTheme.Gold:System.Drawing.Color.FromArgb(242,151,151);status.Text=response?.Message??"Нет ответа сервера. Повторите попытку.";}
            catch{status.Text="Ошибка связи. IP не подтверждён. Повторите попытку.";}
            finally{busy=false;if(!IsDisposed)confirm.Enabled=resend.Enabled=cancel.Enabled=codeBox.Enabled=true;}
            // Success is handled after finally has cleared busy; closing earlier would be
            // cancelled by the FormClosing handler.
            if(response?.Success??false){Authentication=response;DialogResult=DialogResult.OK;Close();}
        }
    }
}
