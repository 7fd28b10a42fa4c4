/*
 * Three dialogs share one base class: account registration, a three-step password recovery, and
 * gift-code activation. Each constructor lays out its controls by moving a running y offset down
 * the form, then passes the final bottom edge to Done. Each submit follows the same path: validate
 * the fields locally, raise the shared busy flag and the button's loading state, and await one
 * BackendClient call. On success it stores a result property for the caller, clears secret fields
 * through Wipe, sets DialogResult.OK and closes. Every await is followed by an IsDisposed check,
 * because the user can close the dialog while a request is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using _i;
using _i.Backend;

namespace SELSABEX.Launcher
{
    // Self-service account creation: username + email + password + one recovery
    // question/answer.
    internal sealed class RegisterForm : ModernDialog
    {
        /// <summary>
        /// The client is required, and the constructor throws ArgumentNullException when it is
        /// null.
        /// </summary>
        private readonly BackendClient client;
        private readonly ModernTextBox username = new ModernTextBox("tendangnhap", Glyph.User);
        private readonly ModernTextBox email = new ModernTextBox("name@example.com", Glyph.Mail);
        private readonly ModernTextBox password = new ModernTextBox("Tối thiểu 8 ký tự", Glyph.Lock, true);
        private readonly ModernTextBox confirm = new ModernTextBox("Nhập lại mật khẩu", Glyph.Lock, true);
        private readonly ModernSelect question = new ModernSelect(Glyph.Help);
        private readonly ModernTextBox answer = new ModernTextBox("Tối thiểu 8 ký tự", Glyph.Help, true);
        /// <summary>
        /// The button starts disabled and only LoadQuestions enables it. Submit also checks
        /// Enabled, so registration cannot run until a question list has arrived.
        /// </summary>
        private readonly ModernButton submit = new ModernButton("Tạo tài khoản") { Enabled = false };
        private readonly ModernButton close = new ModernButton("Đóng") { Primary = false };

        /// <summary>
        /// This stays empty unless Register succeeded. It holds the trimmed email the caller can
        /// read after an OK result.
        /// </summary>
        internal string RegisteredEmail { get; private set; } = "";

        internal RegisterForm(BackendClient client) : base("Đăng ký", 560)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));

            // Two columns split the inner width with a 16 px gap. For example, a client width of
            // 560 gives inner 496 and half 240, and the right column starts 256 px after Gutter.
            int inner = ClientSize.Width - 64;
            int half = (inner - 16) / 2;
            int right = Gutter + half + 16;

            int y = Header("Đăng ký tài khoản", "Tạo tài khoản để sử dụng SELSABEX Auto.");

            Caption("Tên đăng nhập", Gutter, y, half);
            Caption("Email", right, y, half);
            // Each row is a 22 px caption and then a 46 px field, and the 60 px step leaves 14 px
            // before the next caption.
            y += 22;
            username.SetBounds(Gutter, y, half, 46);
            email.SetBounds(right, y, half, 46);
            y += 60;

            Caption("Mật khẩu (ít nhất 8 ký tự)", Gutter, y, half);
            Caption("Nhập lại mật khẩu", right, y, half);
            y += 22;
            password.SetBounds(Gutter, y, half, 46);
            confirm.SetBounds(right, y, half, 46);
            y += 60;

            Caption("Câu hỏi bảo mật", Gutter, y, inner);
            y += 22;
            question.SetBounds(Gutter, y, inner, 46);
            y += 60;

            Caption("Câu trả lời (ít nhất 8 ký tự)", Gutter, y, inner);
            y += 22;
            answer.SetBounds(Gutter, y, inner, 46);
            // The last field row steps 70 instead of 60, which adds extra space above the buttons.
            y += 70;

            close.SetBounds(Gutter, y, 120, 46);
            // Submit starts at 164 with width inner − 132, so its right edge lands at inner + 32
            // whatever Gutter is.
            submit.SetBounds(164, y, inner - 132, 46);
            y += 46;

            // TabIndex is set explicitly below, so tab order does not follow this AddRange order.
            // Submit comes before Close.
            Controls.AddRange(new Control[] { username, email, password, confirm, question, answer, close, submit });

            username.TabIndex = 0;
            email.TabIndex = 1;
            password.TabIndex = 2;
            confirm.TabIndex = 3;
            question.TabIndex = 4;
            answer.TabIndex = 5;
            submit.TabIndex = 6;
            close.TabIndex = 7;

            Done(y);

            close.Click += (s, e) => Dismiss();
            submit.Click += (s, e) => Submit();
            // Questions load on Shown rather than in the constructor, so the dialog is already
            // visible while the request runs.
            Shown += async (s, e) => await LoadQuestions();
        }

        private async Task LoadQuestions()
        {
            Notify(Tone.Loading, "Đang tải câu hỏi bảo mật...");
            try
            {
                var response = await client.RecoveryQuestions();
                // The response must hold an enumerable under the items key. A missing key or
                // another value type is treated as a server failure.
                var items = response.ContainsKey("items") ? response["items"] as System.Collections.IEnumerable : null;
                if (items == null)
                    throw new InvalidOperationException("Máy chủ không trả danh sách câu hỏi bảo mật.");
                var options = new List<QuestionOption>();
                foreach (var entry in items)
                {
                    // Entries that are not dictionaries, or that lack a non-empty id or question,
                    // are skipped. If nothing usable remains, the same error is thrown.
                    var dict = entry as Dictionary<string, object>;
                    if (dict == null) continue;
                    string id = Json.Text(dict, "id");
                    string text = Json.Text(dict, "question");
                    if (id.Length > 0 && text.Length > 0) options.Add(new QuestionOption(id, text));
                }
                if (options.Count == 0)
                    throw new InvalidOperationException("Máy chủ không trả danh sách câu hỏi bảo mật.");
                // The dialog may have been closed during the await, and then its controls must not
                // be touched.
                if (IsDisposed) return;
                foreach (var option in options) question.Add(option);
                submit.Enabled = true;
                ClearNotice();
                username.Focus();
            }
            catch (Exception ex)
            {
                // After a failure, submit stays disabled and nothing retries. The suffix tells the
                // user to reopen the window.
                if (!IsDisposed) Fail(ex, "Đóng cửa sổ này rồi mở lại để tải lại.");
            }
        }

        protected override async void Submit()
        {
            // This blocks re-entry from a second click while a request runs. It also blocks
            // submits before questions have loaded.
            if (busy || !submit.Enabled) return;
            // Username and email are trimmed before checking and sending. Password and answer are
            // sent exactly as typed.
            string user = username.Text.Trim();
            string mail = email.Text.Trim();
            if (user.Length < 3) { Invalid("Tên đăng nhập phải có ít nhất 3 ký tự.", username); return; }
            if (mail.Length == 0) { Invalid("Hãy nhập email.", email); return; }
            // The length counts the raw text, including spaces, and must be from 8 to 128
            // inclusive.
            if (password.Text.Length < 8 || password.Text.Length > 128)
            { Invalid("Mật khẩu phải từ 8 đến 128 ký tự.", password); return; }
            if (password.Text != confirm.Text) { Invalid("Mật khẩu nhập lại không khớp.", confirm); return; }
            QuestionOption option = question.Selected as QuestionOption;
            // This is a plain notice rather than Invalid, so no field is passed to it.
            if (option == null) { Notify(Tone.Error, "Hãy chọn câu hỏi bảo mật."); return; }
            // The check uses the trimmed length while the raw text is sent. For example, "abc"
            // padded with seven spaces is 10 characters raw but 3 trimmed, so it is rejected.
            if (answer.Text.Trim().Length < 8)
            { Invalid("Câu trả lời phải có ít nhất 8 ký tự.", answer); return; }

            // The finally block always clears busy, even when the request throws.
            busy = true;
            submit.Loading = true;
            Notify(Tone.Loading, "Đang tạo tài khoản...");
            try
            {
                await client.Register(user, mail, password.Text, option.Id, answer.Text);
                RegisteredEmail = mail;
                // Secrets are cleared before closing. Username and email are kept.
                Wipe();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) Fail(ex, "");
            }
            finally
            {
                busy = false;
                // Loading is reset only on a live form. The busy flag is cleared regardless.
                if (!IsDisposed) submit.Loading = false;
            }
        }

        /// <summary>
        /// Only the password, confirmation and answer fields are cleared.
        /// </summary>
        protected override void Wipe()
        {
            password.Clear();
            confirm.Clear();
            answer.Clear();
        }
    }

    // Self-service password recovery: email (username optional) -> security
    // question -> answer -> new password.
    internal sealed class RecoveryForm : ModernDialog
    {
        private readonly BackendClient client;
        /// <summary>
        /// Two labels are shared by all steps, and ShowStep rewrites their text each time.
        /// </summary>
        private readonly Label captionA;
        private readonly Label captionB;
        /// <summary>
        /// 1 means email/username, 2 means question/answer, and any other value means the
        /// new-password step.
        /// </summary>
        private int step;
        private readonly ModernTextBox username = new ModernTextBox("tendangnhap", Glyph.User);
        private readonly ModernTextBox email = new ModernTextBox("name@example.com", Glyph.Mail);
        private readonly ModernTextBox question = new ModernTextBox("", Glyph.Help);
        private readonly ModernTextBox answer = new ModernTextBox("Câu trả lời của bạn", Glyph.Lock, true);
        private readonly ModernTextBox password = new ModernTextBox("Tối thiểu 8 ký tự", Glyph.Lock, true);
        private readonly ModernTextBox confirm = new ModernTextBox("Nhập lại mật khẩu mới", Glyph.Lock, true);
        private readonly ModernButton primary = new ModernButton("Tiếp tục");
        private readonly ModernButton close = new ModernButton("Đóng") { Primary = false };

        // Step state: the challenge token from start, then the reset grant from
        // answer. They live here only until consumed.
        private string challenge = "";
        /// <summary>
        /// The challenge is cleared once the answer succeeds or fails. The grant is cleared by Wipe
        /// after a successful reset.
        /// </summary>
        private string grant = "";

        /// <summary>
        /// This is set from the trimmed email field only after a successful reset.
        /// </summary>
        internal string RecoveredEmail { get; private set; } = "";

        internal RecoveryForm(BackendClient client, string currentEmail, string currentUsername = "")
            : base("Khôi phục", 420)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));

            int inner = ClientSize.Width - 64;
            int y = Header("Khôi phục tài khoản", "");
            captionA = Caption("", Gutter, y, inner);
            y += 22;
            // Row A and row B are the only two field positions, and each step shows one pair of
            // fields in them.
            int rowA = y;
            y += 60;
            captionB = Caption("", Gutter, y, inner);
            y += 22;
            int rowB = y;
            y += 70;

            // Three fields are stacked in each row position. ShowStep hides all six and reveals
            // one pair, so only one set is ever visible.
            foreach (var field in new ModernTextBox[] { email, question, password })
                field.SetBounds(Gutter, rowA, inner, 46);
            foreach (var field in new ModernTextBox[] { username, answer, confirm })
                field.SetBounds(Gutter, rowB, inner, 46);

            // The question is server data displayed for reading, not typing.
            question.Inner.ReadOnly = true;
            question.Inner.TabStop = false;

            close.SetBounds(Gutter, y, 120, 46);
            primary.SetBounds(164, y, inner - 132, 46);
            y += 46;

            Controls.AddRange(new Control[] { username, email, question, answer, password, confirm, close, primary });
            email.TabIndex = 0;
            username.TabIndex = 1;
            question.TabIndex = 2;
            answer.TabIndex = 3;
            password.TabIndex = 4;
            confirm.TabIndex = 5;
            primary.TabIndex = 6;
            close.TabIndex = 7;

            // These prefill from the caller, and null becomes empty.
            email.Text = currentEmail ?? "";
            username.Text = currentUsername ?? "";
            Done(y);

            close.Click += (s, e) => Dismiss();
            primary.Click += (s, e) => Submit();
            // This is called in the constructor, so only email and username are visible when the
            // form first appears.
            ShowStep(1);
            Shown += (s, e) => email.Focus();
        }

        private void ShowStep(int next)
        {
            // The step is stored first, so Submit's dispatch always matches the fields now on
            // screen.
            step = next;
            foreach (var field in new ModernTextBox[] { username, email, question, answer, password, confirm })
                field.Visible = false;
            switch (next)
            {
                case 1:
                    captionA.Text = "Email đã đăng ký";
                    captionB.Text = "Tên đăng nhập (không bắt buộc)";
                    primary.Text = "Tiếp tục";
                    SetSubtitle("Chỉ cần email; quên tên đăng nhập có thể bỏ trống.");
                    email.Visible = username.Visible = true;
                    email.Focus();
                    break;
                case 2:
                    captionA.Text = "Câu hỏi bảo mật";
                    captionB.Text = "Câu trả lời";
                    primary.Text = "Kiểm tra câu trả lời";
                    SetSubtitle("Trả lời câu hỏi bảo mật (quên thì liên hệ Admin).");
                    question.Visible = answer.Visible = true;
                    answer.Focus();
                    break;
                // Step 3 and any value other than 1 or 2 land here.
                default:
                    captionA.Text = "Mật khẩu mới (ít nhất 8 ký tự)";
                    captionB.Text = "Nhập lại mật khẩu mới";
                    primary.Text = "Đổi mật khẩu";
                    SetSubtitle("Đặt mật khẩu mới cho tài khoản.");
                    password.Visible = confirm.Visible = true;
                    password.Focus();
                    break;
            }
        }

        protected override void Submit()
        {
            // Each step method validates and then calls Run. Run raises busy, so a second click is
            // ignored until the request finishes.
            if (busy) return;
            if (step == 1) BeginRecovery();
            else if (step == 2) VerifyAnswer();
            else ResetPassword();
        }

        // Runs one step with the busy/loading state; a failure after the form
        // has closed is only logged.
        private async void Run(string name, string progress, Func<Task> action, string failSuffix = "")
        {
            // Run is async void. The step method returns at the first await, and busy keeps the
            // form single-flight until finally.
            busy = true;
            primary.Loading = true;
            Notify(Tone.Loading, progress);
            try
            {
                // The action does its own IsDisposed checks before touching controls.
                await action();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) Fail(ex, failSuffix);
                // Close() can win while the request runs. Record it and stop here.
                else
                {
                    // Logging is wrapped in an empty catch so nothing can escape this async void
                    // method. An exception escaping here would be rethrown on the UI
                    // synchronization context.
                    try { DiagLog.Important("[DIAG] RecoveryForm." + name + " lỗi sau khi đóng form: " + ex.GetType().Name + ": " + ex.Message); }
                    catch { }
                }
            }
            finally
            {
                busy = false;
                if (!IsDisposed) primary.Loading = false;
            }
        }

        private void BeginRecovery()
        {
            string user = username.Text.Trim();
            string mail = email.Text.Trim();
            if (mail.Length == 0) { Invalid("Hãy nhập email đã đăng ký.", email); return; }
            // The username is optional: empty passes, but 1 or 2 characters are rejected.
            if (user.Length > 0 && user.Length < 3)
            { Invalid("Tên đăng nhập phải có ít nhất 3 ký tự, hoặc để trống.", username); return; }
            Run("BeginRecovery", "Đang kiểm tra thông tin...", async () =>
            {
                var response = await client.RecoveryStart(user, mail);
                // A challenge shorter than 16 characters or an empty question rejects the
                // response, and the form stays on step 1.
                challenge = Json.Text(response, "challenge_token");
                string displayed = Json.Text(response, "question");
                if (challenge.Length < 16 || displayed.Length == 0)
                    throw new InvalidOperationException("Phản hồi khôi phục không hợp lệ.");
                if (IsDisposed) return;
                question.Text = displayed;
                ClearNotice();
                ShowStep(2);
            });
        }

        private void VerifyAnswer()
        {
            if (answer.Text.Trim().Length < 8)
            { Invalid("Câu trả lời phải có ít nhất 8 ký tự.", answer); return; }
            // The token is captured before Run starts, so the request uses the challenge that was
            // current at click time.
            string token = challenge;
            Run("VerifyAnswer", "Đang kiểm tra câu trả lời...", async () =>
            {
                try
                {
                    var response = await client.RecoveryAnswer(token, answer.Text);
                    grant = Json.Text(response, "reset_token");
                    if (grant.Length < 16) throw new InvalidOperationException("Phản hồi khôi phục không hợp lệ.");
                    // The challenge is single-use and is dropped as soon as a grant is obtained.
                    challenge = "";
                    if (IsDisposed) return;
                    answer.Clear();
                    ClearNotice();
                    ShowStep(3);
                }
                catch
                {
                    // Any failure, whether a wrong answer or a bad response, discards the
                    // challenge and returns to step 1. The exception is rethrown so Run reports it
                    // with the suffix about starting again.
                    challenge = "";
                    if (!IsDisposed) { answer.Clear(); ShowStep(1); }
                    throw;
                }
            }, "Hãy thử lại từ đầu.");
        }

        private void ResetPassword()
        {
            if (password.Text.Length < 8 || password.Text.Length > 128)
            { Invalid("Mật khẩu phải từ 8 đến 128 ký tự.", password); return; }
            if (password.Text != confirm.Text)
            { Invalid("Mật khẩu nhập lại không khớp.", confirm); return; }
            Run("ResetPassword", "Đang đổi mật khẩu...", async () =>
            {
                // If the reset fails, the grant is kept, so the user can correct the password and
                // retry step 3.
                await client.RecoveryReset(grant, password.Text);
                RecoveredEmail = email.Text.Trim();
                // Wipe runs before the IsDisposed check, so the grant and fields are cleared even
                // if the form already closed.
                Wipe();
                if (IsDisposed) return;
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        protected override void Wipe()
        {
            // This clears both tokens and the three secret fields. Email, username and the shown
            // question stay.
            challenge = grant = "";
            answer.Clear();
            password.Clear();
            confirm.Clear();
        }
    }

    // Gift-code activation. If the launcher is not signed in, the parent supplies a
    // sign-in operation that runs here when the user submits a code.
    internal sealed class RedeemForm : ModernDialog
    {
        private readonly BackendClient client;
        /// <summary>
        /// This is not readonly because it is set to null after a successful sign-in. A later retry
        /// after a failed redeem then skips signing in.
        /// </summary>
        private Func<Task> signIn;
        private readonly ModernTextBox code = new ModernTextBox("SELSABEX-XXXXX-XXXXX-XXXXX-XXXXX", Glyph.Gift);
        private readonly ModernButton submit = new ModernButton("Kích hoạt");
        private readonly ModernButton close = new ModernButton("Đóng") { Primary = false };

        // Result message, set before the form closes, for the parent to report.
        internal string ResultMessage { get; private set; } = "";

        internal RedeemForm(BackendClient client, string account, Func<Task> signIn)
            : base("Nhập mã", 420)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.signIn = signIn;
            int inner = ClientSize.Width - 64;
            // The account is appended as given, so null shows only the label text.
            int y = Header("Nhập mã kích hoạt", "Cộng ngày cho tài khoản: " + account);
            Caption("Mã do Admin/CTV gửi", Gutter, y, inner);
            y += 22;
            code.SetBounds(Gutter, y, inner, 46);
            y += 70;
            // Typing is forced to upper case and capped at 64 characters before the format check.
            code.Inner.CharacterCasing = CharacterCasing.Upper;
            code.Inner.MaxLength = 64;
            close.SetBounds(Gutter, y, 120, 46);
            submit.SetBounds(164, y, inner - 132, 46);
            y += 46;

            Controls.AddRange(new Control[] { code, close, submit });
            code.TabIndex = 0;
            submit.TabIndex = 1;
            close.TabIndex = 2;

            Done(y);
            close.Click += (s, e) => Dismiss();
            submit.Click += (s, e) => Submit();
            Shown += (s, e) => code.Focus();
        }

        protected override async void Submit()
        {
            if (busy) return;
            string text = code.Text.Trim();
            // Validation runs on the trimmed text, and the same trimmed text is sent to Redeem.
            if (!GiftCode.LooksValid(text))
            { Invalid("Hãy nhập đúng mã (dạng SELSABEX-XXXXX-XXXXX-XXXXX-XXXXX).", code); return; }
            busy = true;
            submit.Loading = true;
            try
            {
                if (signIn != null)
                {
                    Notify(Tone.Loading, "Đang đăng nhập...");
                    // signIn is cleared only after it succeeds, so a failed sign-in is attempted
                    // again on the next submit.
                    try { await signIn(); signIn = null; }
                    catch (Exception ex)
                    {
                        // A failed sign-in is logged, then shown through LoginFeedback when it
                        // maps to a message, otherwise through Fail. The return skips the redeem,
                        // while finally still resets busy.
                        DiagLog.Important("[LAUNCHER] login for redeem failed: " + LoginFeedback.Detail(ex));
                        if (IsDisposed) return;
                        LoginFeedback f = LoginFeedback.From(ex, false);
                        if (f != null) Notify(f.IsError ? Tone.Error : Tone.Warning, f.Message);
                        else Fail(ex, "");
                        return;
                    }
                }
                Notify(Tone.Loading, "Đang kích hoạt mã...");
                RedeemResult result = await client.Redeem(text);
                // The message is stored before the IsDisposed check, so the caller has it even if
                // the dialog closed mid-request.
                ResultMessage = GiftCode.Success(result, client.ExpiresAt);
                if (IsDisposed) return;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Redeem failures are logged and described through GiftCode.Describe. The code
                // stays in the box so it can be resubmitted.
                DiagLog.Important("[LAUNCHER] redeem failed: " + LoginFeedback.Detail(ex));
                if (!IsDisposed) Notify(Tone.Error, GiftCode.Describe(ex));
            }
            finally
            {
                busy = false;
                if (!IsDisposed) submit.Loading = false;
            }
        }

        protected override void Wipe()
        {
            // The code is the only field this dialog clears.
            code.Clear();
        }
    }
}
