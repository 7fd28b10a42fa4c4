/*
 * Builds two modal WinForms dialogs that talk to a BackendClient. One creates an account using a
 * question list supplied by the server. The other recovers a password in three requests, trading a
 * challenge token for a reset token and then for a new password. Both lay out label and field rows
 * through AccountDialogLayout, check lengths locally before sending, disable the pressed button
 * while awaiting, and clear secret boxes on success and on close. A static guard holds at most one
 * process-wide permit: Grant replaces it, Revoke and Reset drop it, and the Allowed checks read it
 * without locking, test the clock and recompute its digest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace _i.Backend
{
// ============================================================ //
//   Account management dialogs and runtime authorization guard
// ============================================================ //
// Registration is the first half; password recovery by security question is
// the second.
	internal sealed class QuestionOption {
		/// <summary>
		/// Server identifier sent back with the registration; the question text stays private and
		/// reaches the combo box only through ToString.
		/// </summary>
		internal readonly string Id;
		private readonly string text;

		internal QuestionOption(string id, string text) {
			this.Id	= id;
			this.text	= text;
		}

		public override string ToString() {
			return text;
		}
	}

	internal static class AccountDialogLayout {
		/// <summary>
		/// Appends one auto-sized row to a two-column table, with the label in column 0 and a
		/// 310-pixel text box in column 1, masked when secret is true. RowCount++ yields the old
		/// count, so the first call on a fresh table uses row 0. RecoveryDialog relies on this
		/// layout when it finds a field's label at column 0 of the same row.
		/// </summary>
		internal static TextBox Field(TableLayoutPanel table, string label, bool secret = false) {
			int row = table.RowCount++;
			table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
			TextBox input = new TextBox {
				Width = 310,
				UseSystemPasswordChar = secret,
				Anchor = AnchorStyles.Left | AnchorStyles.Right
			};
			table.Controls.Add(input, 1, row);
			return input;
		}

		/// <summary>
		/// Column 0 sizes to the widest label and column 1 takes the rest, which is what the
		/// Left|Right anchor on each field stretches into.
		/// </summary>
		internal static TableLayoutPanel Table() {
			return new TableLayoutPanel {
				Dock = DockStyle.Fill,
				AutoSize = true,
				ColumnCount = 2,
				Padding = new Padding(14),
				ColumnStyles = {
					new ColumnStyle(SizeType.AutoSize),
					new ColumnStyle(SizeType.Percent, 100f)
				}
			};
		}

		/// <summary>
		/// An ApiError's own message is shown; any other exception, including the
		/// InvalidOperationException the dialogs throw on malformed replies, is replaced by one
		/// fixed connection-failure text.
		/// </summary>
		internal static void Error(IWin32Window owner, Exception error) {
			MessageBox.Show(
				owner,
				error is ApiError ? error.Message : "Không thể kết nối máy chủ. Hãy thử lại.",
				"SELSABEX Launcher",
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning);
		}
	}

	/// <summary>
	/// Submit starts disabled and is enabled only after LoadQuestions fills the combo box.
	/// RegisteredEmail is set only on success, for the caller to read after DialogResult.OK.
	/// </summary>
	internal sealed class RegistrationDialog : Form {
		private readonly BackendClient client;
		private readonly TableLayoutPanel table	= AccountDialogLayout.Table();
		private readonly TextBox username;
		private readonly TextBox email;
		private readonly TextBox password;
		private readonly TextBox confirm;
		private readonly ComboBox question = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 310 };
		private readonly TextBox answer;
		private readonly Button submit = new Button { Text = "Tạo tài khoản", AutoSize = true, Enabled = false };
		private readonly Label state = new Label {
			AutoSize = true,
			MaximumSize = new Size(420, 0),
			Text = "Đang tải câu hỏi bảo mật..."
		};

		internal string RegisteredEmail { get; private set; } = "";

		internal RegistrationDialog(BackendClient client) {
			this.client = client ?? throw new ArgumentNullException("client");
			Text = "Đăng ký tài khoản SELSABEXAuto";
			Width = 560;
			Height = 420;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			username	= AccountDialogLayout.Field(table, "Tên đăng nhập", false);
			email		= AccountDialogLayout.Field(table, "Email", false);
			password	= AccountDialogLayout.Field(table, "Mật khẩu (ít nhất 8 ký tự)", true);
			confirm		= AccountDialogLayout.Field(table, "Nhập lại mật khẩu", true);
			// The question row is built by hand because Field only creates text boxes; the same
			// RowCount++ step keeps it in sequence after the four fields.
			int row = table.RowCount++;
			table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			table.Controls.Add(new Label { Text = "Câu hỏi bảo mật", AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
			table.Controls.Add(question, 1, row);
			answer		= AccountDialogLayout.Field(table, "Câu trả lời (ít nhất 8 ký tự)", true);
			FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
			actions.Controls.Add(submit);
			actions.Controls.Add(new Button { Text = "Đóng", AutoSize = true, DialogResult = DialogResult.Cancel });
			row = table.RowCount++;
			table.Controls.Add(actions, 1, row);
			row = table.RowCount++;
			table.Controls.Add(state, 0, row);
			table.SetColumnSpan(state, 2);
			Controls.Add(table);
			// Index 1 is the Close button added just above; with DialogResult.Cancel on it, Escape
			// ends the dialog as Cancel.
			CancelButton = (Button)actions.Controls[1];
			// Questions load on Shown, once the form is on screen to own any warning box. The
			// awaited methods catch their own exceptions because an async delegate handler has no
			// caller to hand them to.
			Shown += async delegate { await LoadQuestions(); };
			submit.Click += async delegate { await Register(); };
		}

		/// <summary>
		/// Reads response["items"] as any enumerable of objects carrying id and question. Entries
		/// that are not objects, or lack either value, are skipped. An empty result is treated like
		/// a missing list, so submit stays disabled and the thrown text is not shown, since Error
		/// replaces non-ApiError messages.
		/// </summary>
		private async Task LoadQuestions() {
			try {
				Dictionary<string, object> response = await client.RecoveryQuestions();
				System.Collections.IEnumerable items = response.ContainsKey("items") ? response["items"] as System.Collections.IEnumerable : null;
				if(items == null)
					throw new InvalidOperationException("Máy chủ không trả danh sách câu hỏi bảo mật.");
				foreach(object option in items) {
					Dictionary<string, object> entry = option as Dictionary<string, object>;
					if(entry == null)
						continue;
					string id	= Json.Text(entry, "id");
					string text	= Json.Text(entry, "question");
					if(id.Length > 0 && text.Length > 0)
						question.Items.Add(new QuestionOption(id, text));
				}
				if(question.Items.Count == 0)
					throw new InvalidOperationException("Máy chủ không trả danh sách câu hỏi bảo mật.");
				question.SelectedIndex	= 0;
				submit.Enabled			= true;
				state.Text				= "";
			} catch(Exception error) {
				state.Text = "Không tải được câu hỏi bảo mật.";
				// The await can finish after the dialog was closed; the warning is skipped once
				// the form that would own it is disposed.
				if(!IsDisposed)
					AccountDialogLayout.Error(this, error);
			}
		}

		/// <summary>
		/// Checks stop at the first failure. The username needs at least 3 trimmed characters, the
		/// password 8 to 128 untrimmed characters, the confirmation must match, and the answer
		/// needs at least 8 trimmed characters; the email is not checked here. For example, "  ab "
		/// fails because its trimmed length is 2. Password and answer are sent untrimmed, username
		/// and email trimmed.
		/// </summary>
		private async Task Register() {
			if(username.Text.Trim().Length < 3) {
				MessageBox.Show(this, "Tên đăng nhập phải có ít nhất 3 ký tự.");
				return;
			}
			if(password.Text.Length < 8 || password.Text.Length > 128) {
				MessageBox.Show(this, "Mật khẩu phải từ 8 đến 128 ký tự.");
				return;
			}
			if(password.Text != confirm.Text) {
				MessageBox.Show(this, "Mật khẩu nhập lại không khớp.");
				return;
			}
			if(answer.Text.Trim().Length < 8) {
				MessageBox.Show(this, "Câu trả lời phải có ít nhất 8 ký tự.");
				return;
			}
			QuestionOption selected = question.SelectedItem as QuestionOption;
			// Submit is only enabled once an item is selected, so this return is silent.
			if(selected == null)
				return;
			submit.Enabled = false;
			state.Text = "Đang tạo tài khoản...";
			try {
				Dictionary<string, object> response = await client.Register(
					username.Text.Trim(), email.Text.Trim(), password.Text, selected.Id, answer.Text);
				// The email is captured before Close so the caller can read it afterwards, and the
				// secret boxes are emptied before the message box appears.
				RegisteredEmail	= email.Text.Trim();
				password.Clear();
				confirm.Clear();
				answer.Clear();
				MessageBox.Show(this, Json.Text(response, "message"), "SELSABEX Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
				DialogResult	= DialogResult.OK;
				Close();
			} catch(Exception error) {
				state.Text = "Đăng ký chưa hoàn tất.";
				if(!IsDisposed)
					AccountDialogLayout.Error(this, error);
			} finally {
				// Re-enables submit after success or failure, as long as the form still exists.
				if(!IsDisposed)
					submit.Enabled = true;
			}
		}

		/// <summary>
		/// Wipes the secret boxes however the dialog ends, including Cancel and Escape.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e) {
			password.Clear();
			confirm.Clear();
			answer.Clear();
			base.OnFormClosed(e);
		}
	}

	/// <summary>
	/// Each step hides its own button and reveals the next step's fields and button, and
	/// AcceptButton follows along, so Enter triggers whichever step is current.
	/// </summary>
	internal sealed class RecoveryDialog : Form {
		private readonly BackendClient client;
		private readonly TableLayoutPanel table = AccountDialogLayout.Table();
		private readonly TextBox username;
		private readonly TextBox email;
		private readonly Label question = new Label { AutoSize = true, MaximumSize = new Size(340, 0) };
		private readonly TextBox answer;
		private readonly TextBox password;
		private readonly TextBox confirm;
		private readonly Label state = new Label {
			AutoSize = true,
			MaximumSize = new Size(430, 0),
			Text = "Nhập tên đăng nhập và Email đã đăng ký."
		};
		private readonly Button start = new Button { Text = "Tiếp tục", AutoSize = true };
		private readonly Button verify = new Button { Text = "Kiểm tra câu trả lời", AutoSize = true, Visible = false };
		private readonly Button reset = new Button { Text = "Đổi mật khẩu", AutoSize = true, Visible = false };
		/// <summary>
		/// Challenge holds the token from RecoveryStart and grant the one from RecoveryAnswer; both
		/// are emptied once spent and when the form closes.
		/// </summary>
		private string challenge = "";
		private string grant = "";

		internal string RecoveredEmail	{ get; private set; } = "";

		internal RecoveryDialog(BackendClient client, string currentEmail) {
			this.client = client ?? throw new ArgumentNullException("client");
			Text = "Khôi phục tài khoản SELSABEXAuto";
			Width = 580;
			Height = 420;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			username = AccountDialogLayout.Field(table, "Tên đăng nhập", false);
			email = AccountDialogLayout.Field(table, "Email đã đăng ký", false);
			// Prefilled from the caller, with null becoming empty.
			email.Text = currentEmail ?? "";
			// This row is the question row; answer, password and confirm follow at row + 1, row +
			// 2 and row + 3, which the label-hiding calls below depend on.
			int row = table.RowCount++;
			table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			table.Controls.Add(new Label { Text = "Câu hỏi bảo mật", AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
			table.Controls.Add(question, 1, row);
			answer		= AccountDialogLayout.Field(table, "Câu trả lời", true);
			answer.Visible = false;
			// Field already placed the label at column 0 of the new row, so it is hidden together
			// with its box until its step.
			table.GetControlFromPosition(0, row + 1).Visible = false;
			password	= AccountDialogLayout.Field(table, "Mật khẩu mới (ít nhất 8 ký tự)", true);
			password.Visible = false;
			table.GetControlFromPosition(0, row + 2).Visible = false;
			confirm		= AccountDialogLayout.Field(table, "Nhập lại mật khẩu", true);
			confirm.Visible = false;
			table.GetControlFromPosition(0, row + 3).Visible = false;
			FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
			actions.Controls.Add(start);
			actions.Controls.Add(verify);
			actions.Controls.Add(reset);
			actions.Controls.Add(new Button { Text = "Đóng", AutoSize = true, DialogResult = DialogResult.Cancel });
			row = table.RowCount++;
			table.Controls.Add(actions, 1, row);
			row = table.RowCount++;
			table.Controls.Add(state, 0, row);
			table.SetColumnSpan(state, 2);
			Controls.Add(table);
			// Index 3 is the Close button, after start, verify and reset.
			CancelButton = (Button)actions.Controls[3];
			AcceptButton = start;
			start.Click += async delegate { await BeginRecovery(); };
			verify.Click += async delegate { await VerifyAnswer(); };
			reset.Click += async delegate { await ResetPassword(); };
		}

		/// <summary>
		/// Works for any row built by Field by asking the table which row the box sits in.
		/// </summary>
		private void ShowField(TextBox field, bool visible) {
			field.Visible = visible;
			// The label in the same row is the control at column 0.
			TableLayoutPanelCellPosition position = table.GetPositionFromControl(field);
			Control label = table.GetControlFromPosition(0, position.Row);
			if(label != null)
				label.Visible = visible;
		}

		private async Task BeginRecovery() {
			// Only the username length and a non-empty email are checked locally.
			if(username.Text.Trim().Length < 3 || email.Text.Trim().Length == 0) {
				MessageBox.Show(this, "Nhập đủ tên đăng nhập và Email đã đăng ký.");
				return;
			}
			start.Enabled = false;
			state.Text = "Đang kiểm tra thông tin...";
			try {
				Dictionary<string, object> response = await client.RecoveryStart(username.Text.Trim(), email.Text.Trim());
				challenge			= Json.Text(response, "challenge_token");
				question.Text		= Json.Text(response, "question");
				// A challenge under 16 characters or an empty question counts as a malformed
				// reply. The dialog stays on the first step, the generic connection warning
				// appears, and start is re-enabled in the catch.
				if(challenge.Length < 16 || question.Text.Length == 0)
					throw new InvalidOperationException("Phản hồi khôi phục không hợp lệ.");
				// Username and email are locked once a challenge is held, so the visible values
				// stay those that requested it.
				username.Enabled	= email.Enabled = false;
				start.Visible		= false;
				ShowField(answer, true);
				verify.Visible		= true;
				AcceptButton		= verify;
				state.Text			= Json.Text(response, "message");
				answer.Focus();
			} catch(Exception error) {
				if(!IsDisposed) {
					state.Text = "Không thể bắt đầu khôi phục.";
					AccountDialogLayout.Error(this, error);
					start.Enabled = true;
				} else
					// The dialog can be closed while the request is awaiting
					// the network; a disposed dialog only logs the error.
					try { DiagLog.Important("[DIAG] RecoveryDialog.BeginRecovery lỗi sau khi đóng form: " + error.GetType().Name + ": " + error.Message); } catch {}
			}
		}

		/// <summary>
		/// The same 8-character trimmed minimum as registration, though the answer is sent
		/// untrimmed.
		/// </summary>
		private async Task VerifyAnswer() {
			if(answer.Text.Trim().Length < 8) {
				MessageBox.Show(this, "Câu trả lời phải có ít nhất 8 ký tự.");
				return;
			}
			verify.Enabled = false;
			state.Text = "Đang kiểm tra câu trả lời...";
			try {
				Dictionary<string, object> response = await client.RecoveryAnswer(challenge, answer.Text);
				// The grant must be at least 16 characters, the same bound as the challenge.
				grant		= Json.Text(response, "reset_token");
				if(grant.Length < 16)
					throw new InvalidOperationException("Phản hồi khôi phục không hợp lệ.");
				// Drop the challenge once it has been answered so it cannot be
				// used for a second attempt.
				challenge = "";
				answer.Clear();
				ShowField(answer, false);
				verify.Visible = false;
				ShowField(password, true);
				ShowField(confirm, true);
				reset.Visible	= true;
				AcceptButton	= reset;
				state.Text		= "Câu trả lời đúng. Nhập mật khẩu mới.";
				password.Focus();
			} catch(Exception error) {
				// Any failure discards the challenge and leaves verify disabled, so the only way
				// on is to close the dialog and start over, as the status text says.
				challenge = "";
				if(!IsDisposed) {
					answer.Clear();
					state.Text = "Thông tin khôi phục không hợp lệ hoặc đã hết hạn. Đóng cửa sổ và thử lại.";
					AccountDialogLayout.Error(this, error);
				} else
					try { DiagLog.Important("[DIAG] RecoveryDialog.VerifyAnswer lỗi sau khi đóng form: " + error.GetType().Name + ": " + error.Message); } catch {}
			}
		}

		private async Task ResetPassword() {
			// The same bounds as registration: 8 to 128 untrimmed characters, equal to the
			// confirmation.
			if(password.Text.Length < 8 || password.Text.Length > 128) {
				MessageBox.Show(this, "Mật khẩu phải từ 8 đến 128 ký tự.");
				return;
			}
			if(password.Text != confirm.Text) {
				MessageBox.Show(this, "Mật khẩu nhập lại không khớp.");
				return;
			}
			reset.Enabled = false;
			state.Text = "Đang đổi mật khẩu...";
			try {
				Dictionary<string, object> response = await client.RecoveryReset(grant, password.Text);
				// The grant is single-use.
				RecoveredEmail	= email.Text.Trim();
				grant			= "";
				password.Clear();
				confirm.Clear();
				// The text comes from the server reply; an absent "message" key gives an empty
				// box, since Json.Text returns "".
				MessageBox.Show(this, Json.Text(response, "message"), "SELSABEX Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
				DialogResult = DialogResult.OK;
				Close();
			} catch(Exception error) {
				if(!IsDisposed) {
					state.Text = "Đổi mật khẩu chưa hoàn tất.";
					AccountDialogLayout.Error(this, error);
					// Unlike verify, reset is re-enabled on failure and the grant is kept, so the
					// user can try again with it.
					reset.Enabled = true;
				} else
					try { DiagLog.Important("[DIAG] RecoveryDialog.ResetPassword lỗi sau khi đóng form: " + error.GetType().Name + ": " + error.Message); } catch {}
			}
		}

		/// <summary>
		/// Clears both tokens and every secret box however the dialog closes.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e) {
			challenge = grant = "";
			answer.Clear();
			password.Clear();
			confirm.Clear();
			base.OnFormClosed(e);
		}
	}

	/// <summary>
	/// Writers serialize on gate and bump generation on every grant, every matching revocation and
	/// every reset. Readers take a Volatile snapshot without locking, so a check sees either the
	/// old permit or the new one, fully built. A permit verifies only while its clock reads below
	/// its deadline, its digest matches its fields and its generation exceeds revokedGeneration.
	/// </summary>
	internal static class RuntimeAuthorizationGuard {
		// Each process gets its own random nonce, mixed into every permit digest.
		private static readonly ulong Nonce = NewNonce();
		private static readonly object gate = new object();
		private static Permit current;
		/// <summary>
		/// Only increased, and only under gate.
		/// </summary>
		private static long generation;
		// Generation at the last revocation; permits at or below it no longer
		// verify.
		private static long revokedGeneration;

		/// <summary>
		/// Eight bytes from the cryptographic generator, read as one unsigned 64-bit value in the
		/// machine's byte order.
		/// </summary>
		private static ulong NewNonce() {
			byte[] entropy = new byte[8];
			using(System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
				rng.GetBytes(entropy);
			return BitConverter.ToUInt64(entropy, 0);
		}

		// Reversible 64-bit mixer (multiply + xor-shift).
		private static ulong Step(ulong h, ulong v) {
			h ^= v;
			h *= 0xff51afd7ed558ccdUL;
			h ^= h >> 33;
			h *= 0xc4ceb9fe1a85ec53UL;
			h ^= h >> 29;
			return h;
		}

		// The generation, the deadline and the lease digest are all folded into
		// the digest, so a permit whose fields are altered no longer verifies.
		internal static ulong Mix(long gen, double deadline, ulong leaseDigest) {
			// Chains three Step calls starting from the nonce xor a fixed constant. The deadline
			// enters as its raw bit pattern, so a change as small as one unit in the last place
			// alters the digest. Because the nonce differs per process, a digest from one process
			// is not expected to match in another.
			return Step(Step(Step(Nonce ^ 0x9e3779b97f4a7c15UL, (ulong)gen), (ulong)BitConverter.DoubleToInt64Bits(deadline)), leaseDigest);
		}

		/// <summary>
		/// Folds each UTF-16 char in with an xor and then a multiply, wrapping modulo 2^64. A null
		/// token and an empty token both return the starting value, so they give the same lease
		/// digest.
		/// </summary>
		internal static ulong DigestOf(string leaseToken) {
			ulong h = 0xcbf29ce484222325UL;
			if(leaseToken != null)
				foreach(char c in leaseToken)
					h = (h ^ c) * 0x100000001b3UL;
			return h;
		}

		/// <summary>
		/// Replaces any current permit, whoever issued it. The new generation is above every
		/// earlier one, and so above revokedGeneration. The permit is fully built before the
		/// Volatile write publishes it. For example, after a Reset leaves generation and
		/// revokedGeneration both at 4, Grant gives generation 5, which verifies because 5 &gt; 4.
		/// </summary>
		internal static void Grant(object issuer, Func<double> clock, double deadline, string leaseToken, Action onExpired) {
			if(issuer == null || clock == null)
				throw new System.ArgumentNullException();
			lock(gate) {
				long value = ++generation;
				ulong lease = DigestOf(leaseToken);
				System.Threading.Volatile.Write(ref current, new Permit {
					Issuer		= issuer,
					Clock		= clock,
					Deadline	= deadline,
					Generation	= value,
					LeaseDigest	= lease,
					Digest		= Mix(value, deadline, lease),
					OnExpired	= onExpired
				});
			}
		}

		/// <summary>
		/// Acts only when the caller is, by reference, the issuer of the current permit; a stale
		/// issuer's call does nothing. Raising revokedGeneration to the new generation also fails
		/// any snapshot a reader already took of the dropped permit.
		/// </summary>
		internal static void Revoke(object issuer) {
			lock(gate) {
				Permit existing = current;
				if(existing != null && existing.Issuer == issuer) {
					++generation;
					System.Threading.Volatile.Write(ref revokedGeneration, generation);
					System.Threading.Volatile.Write(ref current, null);
				}
			}
		}

		/// <summary>
		/// Like Revoke, but with no issuer check.
		/// </summary>
		internal static void Reset() {
			lock(gate) {
				++generation;
				System.Threading.Volatile.Write(ref revokedGeneration, generation);
				System.Threading.Volatile.Write(ref current, null);
			}
		}

		// The live permit is read once; its digest must match its own fields
		// and its generation must be newer than the last revocation.
		internal static bool GameplayActionAllowed() {
			// A single read, so the deadline and digest checks use the same permit even if Grant
			// or Revoke runs meanwhile.
			Permit snapshot = System.Threading.Volatile.Read(ref current);
			if(snapshot == null)
				return false;
			// Written as !(a < b) so that a NaN from the clock or the deadline counts as expired.
			// Expiry fires the callback but leaves the permit in place, so later checks keep
			// returning false until it is replaced.
			if(!(snapshot.Clock() < snapshot.Deadline)) {
				NotifyExpired(snapshot);
				return false;
			}
			return snapshot.Digest == Mix(snapshot.Generation, snapshot.Deadline, snapshot.LeaseDigest)
				&& snapshot.Generation > RevokedGeneration;
		}

		internal static Permit Snapshot {
			get { return System.Threading.Volatile.Read(ref current); }
		}

		internal static long RevokedGeneration {
			get { return System.Threading.Volatile.Read(ref revokedGeneration); }
		}

		/// <summary>
		/// CompareExchange flips Notified from 0 to 1 once per permit, so OnExpired is queued at
		/// most once even when several checks see the expiry together. It runs on the thread pool,
		/// and its exceptions are swallowed.
		/// </summary>
		internal static void NotifyExpired(Permit p) {
			if(p.OnExpired != null && System.Threading.Interlocked.CompareExchange(ref p.Notified, 1, 0) == 0) {
				Action notify = p.OnExpired;
				System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { notify(); } catch {} });
			}
		}

		/// <summary>
		/// Applies the same tests as GameplayActionAllowed, reading the permit through Snapshot.
		/// </summary>
		internal static bool MemoryWriteAllowed() {
			Permit snapshot = Snapshot;
			if(snapshot == null)
				return false;
			if(!(snapshot.Clock() < snapshot.Deadline)) {
				NotifyExpired(snapshot);
				return false;
			}
			return snapshot.Digest == Mix(snapshot.Generation, snapshot.Deadline, snapshot.LeaseDigest)
				&& snapshot.Generation > RevokedGeneration;
		}

		internal static bool CleanupAllowed {
			get { return true; }
		}

		/// <summary>
		/// Read under gate, unlike the other accessors.
		/// </summary>
		internal static long Generation {
			get { lock(gate) return generation; }
		}

		internal static bool HasPermit {
			get { return System.Threading.Volatile.Read(ref current) != null; }
		}

		/// <summary>
		/// Notified is a plain int field so Interlocked can work on it by reference.
		/// </summary>
		internal sealed class Permit {
			internal object Issuer;
			internal Func<double> Clock;
			internal double Deadline;
			internal long Generation;
			internal ulong LeaseDigest;
			internal ulong Digest;
			internal Action OnExpired;
			internal int Notified;
		}
	}
}
