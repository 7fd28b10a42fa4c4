using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using _i;
using _i.Backend;
using Shared;

namespace SELSABEX.Launcher
{
    // The main window. Signed out it asks for email and password; signed in it shows the account,
    // its state and status, sign-out and the client start. The account dialogs open from its
    // links.
    internal sealed class LauncherForm : ModernDialog
    {
        private readonly BackendClient client;
        private readonly string releaseKey;
        private readonly string hostPath;
        private readonly string dataRoot;
        private readonly ModernTextBox email = new ModernTextBox("name@example.com", Glyph.Mail);
        private readonly ModernTextBox password = new ModernTextBox("Mật khẩu", Glyph.Lock, true);
        private readonly ModernButton login = new ModernButton("Đăng nhập");
        private readonly ModernButton logout = new ModernButton("Đăng xuất") { Primary = false };
        private readonly ModernButton start = new ModernButton("Mở Auto");
        private readonly LinkText register = new LinkText("Đăng ký");
        private readonly LinkText recover = new LinkText("Quên mật khẩu?");
        private readonly LinkText redeem = new LinkText("Nhập mã");
        private readonly Label account;
        private readonly Label state;
        private readonly Label status;
        private readonly Control[] signedOut;
        private readonly Control[] signedIn;
        private readonly Timer cooldown = new Timer();
        // Kept until the launcher closes: its locks guard the files the host uses.
        private VerifiedPackage package;

        internal LauncherForm(BackendClient client, string releaseKey, string hostPath, string dataRoot)
            : base("Launcher", 420)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.releaseKey = releaseKey;
            this.hostPath = hostPath;
            this.dataRoot = dataRoot;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;

            int inner = ClientSize.Width - 64;
            int y = Header("SELSABEX Auto", "");
            // The signed-in view shares the rows of the sign-in fields.
            Label emailCaption = Caption("Email", Gutter, y, inner);
            account = Caption("", Gutter, y, inner);
            account.Font = Ui.Font(12f, FontStyle.Bold);
            account.Height = 26;
            state = Caption("", Gutter, y + 32, inner);
            state.ForeColor = Theme.AccentText;
            status = Caption("", Gutter, y + 60, inner);
            status.Font = Ui.Font(9.5f, FontStyle.Regular);
            status.ForeColor = Theme.Muted;
            status.Height = 96;
            y += 22;
            email.SetBounds(Gutter, y, inner, 46);
            y += 60;
            Label passwordCaption = Caption("Mật khẩu", Gutter, y, inner);
            y += 22;
            password.SetBounds(Gutter, y, inner, 46);
            y += 60;
            login.SetBounds(Gutter, y, inner, 46);
            logout.SetBounds(Gutter, y, 120, 46);
            start.SetBounds(164, y, inner - 132, 46);
            y += 60;
            register.Location = new Point(30, y);
            recover.Location = new Point(register.Right + 12, y);
            redeem.Location = new Point(Gutter + inner - redeem.Width + 2, y);
            y += redeem.Height;

            Controls.AddRange(new Control[] { email, password, login, logout, start, register, recover, redeem });
            email.TabIndex = 0;
            password.TabIndex = 1;
            login.TabIndex = 2;
            start.TabIndex = 3;
            logout.TabIndex = 4;
            register.TabIndex = 5;
            recover.TabIndex = 6;
            redeem.TabIndex = 7;
            signedOut = new Control[] { emailCaption, email, passwordCaption, password, login, register, recover };
            signedIn = new Control[] { account, state, status, logout, start };
            Done(y);

            login.Click += (s, e) => Submit();
            logout.Click += (s, e) => Run(logout, "logout", async () => { await client.Logout(); ClearNotice(); });
            start.Click += (s, e) => Run(start, "client start", StartClient);
            register.Click += (s, e) => OpenRegister();
            recover.Click += (s, e) => OpenRecovery();
            redeem.Click += (s, e) => OpenRedeem();
            cooldown.Tick += (s, e) => { cooldown.Stop(); login.Enabled = true; };
            client.Changed += OnChanged;
            ShowView();
            Shown += (s, e) => email.Focus();
        }

        // Changed is raised on worker threads; it is marshalled to this window, and ignored once
        // the window is gone.
        private void OnChanged()
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)ShowView); }
            catch (InvalidOperationException) { }
        }

        private void ShowView()
        {
            bool held = client.HasSession;
            foreach (Control control in signedOut) control.Visible = !held;
            foreach (Control control in signedIn) control.Visible = held;
            SetSubtitle(held ? "Đã đăng nhập." : "Đăng nhập để sử dụng SELSABEX Auto.");
            account.Text = client.Email;
            state.Text = "Trạng thái: " + client.DisplayState;
            status.Text = client.Status;
        }

        protected override void Submit()
        {
            // Enter signs in only from the signed-out view, and not while a cooldown runs.
            if (busy || client.HasSession || !login.Enabled) return;
            string mail = email.Text.Trim();
            if (!Typed(mail)) return;
            Run(login, "login", async () =>
            {
                Notify(Tone.Loading, "Đang đăng nhập...");
                await client.Login(mail, password.Text);
                password.Clear();
                ClearNotice();
            }, Report);
        }

        private bool Typed(string mail)
        {
            if (mail.Length == 0) { Invalid("Hãy nhập email.", email); return false; }
            if (password.Text.Length == 0) { Invalid("Hãy nhập mật khẩu.", password); return false; }
            return true;
        }

        // A failed sign-in is worded by LoginFeedback; a 429 keeps Đăng nhập disabled for its
        // cooldown.
        private void Report(Exception ex)
        {
            LoginFeedback feedback = LoginFeedback.From(ex, false);
            if (feedback == null) { Fail(ex); return; }
            Notify(feedback.IsError ? Tone.Error : Tone.Warning, feedback.Message);
            if (feedback.CooldownSeconds <= 0) return;
            login.Enabled = false;
            cooldown.Stop();
            cooldown.Interval = feedback.CooldownSeconds * 1000;
            cooldown.Start();
        }

        // Runs one action with the busy and loading state; a failure is logged and shown.
        private async void Run(ModernButton button, string name, Func<Task> action, Action<Exception> failed = null)
        {
            if (busy) return;
            busy = true;
            button.Loading = true;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                DiagLog.Important("[LAUNCHER] " + name + " failed: " + LoginFeedback.Detail(ex));
                if (!IsDisposed) (failed ?? (error => Fail(error)))(ex);
            }
            finally
            {
                busy = false;
                if (!IsDisposed) { button.Loading = false; ShowView(); }
            }
        }

        private async Task StartClient()
        {
            if (package == null)
            {
                IProgress<string> progress = new Progress<string>(text => Notify(Tone.Loading, text));
                using (var delivery = new SignedDelivery(releaseKey))
                    package = await delivery.Prepare(client.BaseUri, dataRoot, progress.Report);
            }
            Notify(Tone.Loading, "Đang mở Auto...");
            var module = await client.GetModule();
            await SessionPipe.SendToHost(client, hostPath, "\"" + package.Directory + "\"", Json.Text(module, "content_key"), dataRoot);
            Notify(Tone.Success, "Đã mở Auto. Phiên đăng nhập đã chuyển cho Client.");
        }

        private void OpenRegister()
        {
            using (var form = new RegisterForm(client))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                email.Text = form.RegisteredEmail;
                Notify(Tone.Success, "Đã tạo tài khoản " + form.RegisteredEmail + ". Hãy đăng nhập.");
            }
        }

        private void OpenRecovery()
        {
            using (var form = new RecoveryForm(client, email.Text.Trim()))
                if (form.ShowDialog(this) == DialogResult.OK) email.Text = form.RecoveredEmail;
        }

        private void OpenRedeem()
        {
            string mail = email.Text.Trim();
            string typed = password.Text;
            Func<Task> signIn = null;
            if (!client.HasSession)
            {
                if (!Typed(mail)) return;
                signIn = () => client.Login(mail, typed);
            }
            using (var form = new RedeemForm(client, client.HasSession ? client.Email : mail, signIn))
                if (form.ShowDialog(this) == DialogResult.OK) Notify(Tone.Success, form.ResultMessage);
            if (client.HasSession) password.Clear();
            ShowView();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            client.Changed -= OnChanged;
            cooldown.Dispose();
            package?.Dispose();
            base.OnFormClosed(e);
        }

        protected override void Wipe()
        {
            password.Clear();
        }
    }
}
