/*
 * Drives the launcher's main window and its dialogs end to end on the UI thread, each test against
 * a fresh BackendStub from StandIn.Start and a BackendClient pointed at it. WithLauncher builds
 * and shows the window, hands the stub, client and window to the test body, and disposes all three
 * afterwards. SignIn is the shared route into the signed-in view. The bodies type into and click
 * named fields through Driver, then wait on a visible outcome with Until, so each step lets the
 * asynchronous backend call finish before asserting. The dialog-disposal test installs the Escapes
 * context and Gate handlers to hold requests until the dialog is gone and to record any exception
 * that reaches a posted callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using _i.Backend;
using Stubs;
using Xunit;
using static SELSABEX.Launcher.Tests.Driver;

namespace SELSABEX.Launcher.Tests
{
    // Each job of the main window, driven through the real forms under Xvfb against the
    // in-process stand-in, with the window built as Program builds it.
    public class LauncherJobTests
    {
        /// <summary>
        /// Runs the job inside OnUiThread so the forms are created and used on one thread. The
        /// using blocks dispose the launcher first, then the client, then the stub. The launcher
        /// gets the stub's release public key and an empty folder from StandIn.Folder, so no two
        /// tests share data.
        /// </summary>
        static void WithLauncher(Action<BackendStub, BackendClient, LauncherForm> job)
        {
            OnUiThread(() =>
            {
                using (var stub = StandIn.Start())
                using (var client = new BackendClient(stub.BaseUri))
                using (var launcher = new LauncherForm(client, stub.ReleasePublicKey, "SELSABEX.Host.exe", StandIn.Folder()))
                {
                    // Showing the window first matters because a WinForms control reports Visible
                    // as false while its parent form is hidden, and several assertions test
                    // Visible.
                    launcher.Show();
                    job(stub, client, launcher);
                }
            });
        }

        /// <summary>
        /// Waits for both the client session and the visible state label. The caller therefore
        /// continues only once the window has switched to the signed-in view, not merely once a
        /// token has arrived.
        /// </summary>
        static void SignIn(BackendClient client, LauncherForm launcher, string email, string password)
        {
            Type(launcher, "email", email);
            Type(launcher, "password", password);
            Click(launcher, "login");
            Until(() => client.HasSession && Field<Label>(launcher, "state").Visible, "signed in");
        }

        [Fact]
        public void SignInWithTheTypedFieldsShowsTheFreeStateAndAnEmptyPasswordIsAskedFor()
        {
            WithLauncher((stub, client, launcher) =>
            {
                // Blocking on Result here on the UI thread relies on Account's own await using
                // ConfigureAwait(false), so its continuation is not posted back to this blocked
                // thread.
                string email = StandIn.Account(client).Result;
                Type(launcher, "email", email);
                // Login with the password field left empty is stopped in the window: the banner
                // asks for the password and the client gets no session.
                Click(launcher, "login");
                Assert.Equal("Hãy nhập mật khẩu.", Banner(launcher));
                Assert.False(client.HasSession);

                SignIn(client, launcher, email, StandIn.Password);
                Assert.Equal(email, Field<Label>(launcher, "account").Text);
                Assert.Equal("Trạng thái: Free", Field<Label>(launcher, "state").Text);
                // The email box is hidden once signed in, and the sign-out test uses its return to
                // detect the signed-out view.
                Assert.False(Field<ModernTextBox>(launcher, "email").Visible);
            });
        }

        [Fact]
        public void RegisterFormCreatesAnAccountThatThenSignsIn()
        {
            WithLauncher((stub, client, launcher) =>
            {
                // Eight hex characters of a new GUID give each run its own username and email, so
                // repeated runs do not collide on the stub.
                string name = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Modal<RegisterForm>(launcher, "register", form =>
                {
                    // The submit button stays disabled until the recovery questions have arrived,
                    // so typing starts only after that.
                    Until(() => Field<ModernButton>(form, "submit").Enabled, "questions loaded");
                    Type(form, "username", name);
                    Type(form, "email", name + "@example.com");
                    Type(form, "password", StandIn.Password);
                    Type(form, "confirm", StandIn.Password);
                    // The question is chosen with the mouse: a click opens the list, a release on
                    // the second row commits it. Under Mono the list must then give the keyboard
                    // back, or the answer's keys go to the hidden list.
                    var question = Field<ModernSelect>(form, "question");
                    Click(question);
                    // Reflection reaches the private drop field of ModernSelect and the ListBox
                    // hosted as its first item, so the mouse release can be sent to the list
                    // itself.
                    var drop = (ToolStripDropDown)typeof(ModernSelect).GetField("drop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(question);
                    var list = (ListBox)((ToolStripControlHost)drop.Items[0]).Control;
                    // Calling the protected OnMouseUp directly delivers a left-button release at x
                    // 20, y 46. The assertion that follows checks that this point landed on the
                    // second row and committed it.
                    typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 36 + 10, 0) });
                    Assert.Same(list.Items[1], question.Selected);
                    Assert.False(drop.Visible);
                    // KeyboardCapture is a non-public static property of Application, read by
                    // reflection. It must be null before the answer is typed.
                    Assert.Null(typeof(Application).GetProperty("KeyboardCapture", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                    Type(form, "answer", StandIn.Answer);
                    Click(form, "submit");
                    // The dialog closes with OK only after the backend has accepted the account.
                    Until(() => form.DialogResult == DialogResult.OK, "account created");
                });
                // After the modal closes, the launcher's email field holds the new address and the
                // banner reports the created account.
                Assert.Equal(name + "@example.com", Field<ModernTextBox>(launcher, "email").Text);
                Assert.Contains("Đã tạo tài khoản", Banner(launcher));

                SignIn(client, launcher, name + "@example.com", StandIn.Password);
            });
        }

        // Records what escapes a handler posted to the UI thread, where the app would crash.
        sealed class Escapes : SynchronizationContext
        {
            /// <summary>
            /// Posts are forwarded to a WindowsFormsSynchronizationContext made here, so the
            /// callbacks still run on the UI thread's message loop.
            /// </summary>
            readonly WindowsFormsSynchronizationContext ui = new WindowsFormsSynchronizationContext();
            internal Exception Escaped;
            public override void Post(SendOrPostCallback d, object state)
            {
                // Each callback runs inside try/catch, and a thrown exception is stored instead of
                // propagating; a later failure overwrites an earlier one. Send is not overridden
                // and keeps the base behaviour.
                ui.Post(s => { try { d(s); } catch (Exception error) { Escaped = error; } }, state);
            }
        }

        // Holds the requests to one path until Open, so that they are still out when the dialog is
        // disposed, however fast the stand-in answers.
        sealed class Gate : DelegatingHandler
        {
            readonly string path;
            /// <summary>
            /// RunContinuationsAsynchronously stops Open from running the held request's
            /// continuation inline on the thread that calls it. Here that thread is the UI thread,
            /// in the middle of a Shown handler or a test step.
            /// </summary>
            readonly TaskCompletionSource<bool> open = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// The inner handler follows no redirects and keeps no cookies.
            /// </summary>
            internal Gate(string path) : base(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { this.path = path; }
            /// <summary>
            /// TrySetResult makes a second Open harmless, and once open the gate stays open for
            /// later requests.
            /// </summary>
            internal void Open() { open.TrySetResult(true); }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only requests whose path matches exactly wait for Open; every other request
                // passes straight through.
                if (request.RequestUri.AbsolutePath == path) await open.Task.ConfigureAwait(false);
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }

        [Fact]
        public void RegistrationDialogClosedWhileItsRequestIsOutLetsNoErrorEscape()
        {
            OnUiThread(() =>
            {
                // Mono puts its own context in place as a form's handle is made; this one follows.
                var context = new Escapes();
                // This stub is started and disposed at once, so requests to its BaseUri are
                // expected to fail, as the later label check confirms.
                BackendStub gone = StandIn.Start();
                gone.Dispose();
                var questionsHeld = new Gate("/auth/recovery/questions");
                var registerHeld = new Gate("/auth/register");
                using (var stub = StandIn.Start())
                using (var unreachable = new BackendClient(gone.BaseUri, questionsHeld))
                using (var client = new BackendClient(stub.BaseUri, registerHeld))
                {
                    // Closed before the questions arrive, and they fail.
                    var loading = new RegistrationDialog(unreachable);
                    // Disposing inside Shown and only then opening the gate ensures the questions
                    // request is still outstanding when the dialog is disposed.
                    loading.Shown += delegate { loading.Dispose(); questionsHeld.Open(); };
                    // Reading Handle creates the window handle now, so whatever context handle
                    // creation installs is already in place when the next line replaces it.
                    IntPtr made = loading.Handle;
                    SynchronizationContext.SetSynchronizationContext(context);
                    loading.Show();
                    // The catch posts what escapes it after setting the state; a few more pumps run it.
                    int pumps = 0;
                    // Because && short-circuits, pumps counts only the checks made after the
                    // failure text appears. For example, if the text first matches on check 3,
                    // pumps reaches 6 on check 8 and the wait ends, giving the catch's posted
                    // callbacks time to run before Escaped is read.
                    Until(() => Field<Label>(loading, "state").Text == "Không tải được câu hỏi bảo mật." && ++pumps > 5, "questions failed");
                    Assert.Null(context.Escaped);

                    // Closed while the account is being created.
                    var registering = new RegistrationDialog(client);
                    registering.Show();
                    // This dialog uses client, whose gate holds only the register path, so the
                    // questions load without waiting.
                    Until(() => Field<Button>(registering, "submit").Enabled, "questions loaded");
                    string name = "dlg" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    // The text is set directly on plain TextBox fields rather than typed through
                    // Driver.
                    Field<TextBox>(registering, "username").Text = name;
                    Field<TextBox>(registering, "email").Text = name + "@example.com";
                    Field<TextBox>(registering, "password").Text = StandIn.Password;
                    Field<TextBox>(registering, "confirm").Text = StandIn.Password;
                    Field<TextBox>(registering, "answer").Text = StandIn.Answer;
                    // Set again because showing the second dialog made a new handle, which puts a
                    // new context in place over the one set earlier.
                    SynchronizationContext.SetSynchronizationContext(context);
                    // The click sends the register request, which the gate holds. The dialog is
                    // disposed while the request is out, and only then is the request released.
                    Click(registering, "submit");
                    registering.Dispose();
                    registerHeld.Open();
                    pumps = 0;
                    // Uses the same counted wait as above, ending some checks after the dialog's
                    // final state text appears.
                    Until(() => Field<Label>(registering, "state").Text == "Đăng ký chưa hoàn tất." && ++pumps > 5, "register answered");
                    Assert.Null(context.Escaped);
                }
            });
        }

        [Fact]
        public void RecoveryFormsThreeStepsSetANewPasswordThatThenSignsIn()
        {
            WithLauncher((stub, client, launcher) =>
            {
                string email = StandIn.Account(client).Result;
                // The email is typed on the launcher, not in the recovery form; the test types no
                // email into the form, so its first primary click works from the launcher's field.
                Type(launcher, "email", email);
                Modal<RecoveryForm>(launcher, "recover", form =>
                {
                    // The primary button drives all three steps: it asks for the question, then
                    // checks the answer, then sets the password. The Until that follows each click
                    // gates the next step.
                    Click(form, "primary");
                    Until(() => Field<ModernTextBox>(form, "answer").Visible, "question asked");
                    Type(form, "answer", StandIn.Answer);
                    Click(form, "primary");
                    Until(() => Field<ModernTextBox>(form, "password").Visible, "answer accepted");
                    Type(form, "password", "mat-khau-moi-456");
                    Type(form, "confirm", "mat-khau-moi-456");
                    Click(form, "primary");
                    Until(() => form.DialogResult == DialogResult.OK, "password reset");
                });
                // The launcher's email field still holds the account after recovery, so signing in
                // needs only the new password.
                Assert.Equal(email, Field<ModernTextBox>(launcher, "email").Text);

                SignIn(client, launcher, email, "mat-khau-moi-456");
            });
        }

        [Fact]
        public void RedeemFormSignsInFirstShowsTheRefusalThenAddsTheDaysOfAnAddedCode()
        {
            WithLauncher((stub, client, launcher) =>
            {
                // Registers a 30-day code on the stub. The launcher is left signed out, with only
                // the email and password typed, so the redeem form has to sign in with them first.
                stub.AddGiftCode("SELSABEX-TEST1-TEST2-TEST3-TEST4", 30);
                string email = StandIn.Account(client).Result;
                Type(launcher, "email", email);
                Type(launcher, "password", StandIn.Password);
                Modal<RedeemForm>(launcher, "redeem", form =>
                {
                    Type(form, "code", "SELSABEX-NOPE1-NOPE2-NOPE3-NOPE4");
                    Click(form, "submit");
                    // The unknown code is refused with a banner on the form. The next assertion
                    // shows the session already exists, so the sign-in happened before the code
                    // was tried.
                    Until(() => Banner(form).Contains("Mã không hợp lệ"), "code refused");
                    Assert.True(client.HasSession);

                    Type(form, "code", "SELSABEX-TEST1-TEST2-TEST3-TEST4");
                    Click(form, "submit");
                    Until(() => form.DialogResult == DialogResult.OK, "code redeemed");
                });
                // The launcher banner starts with the days added, 30 matching the code registered
                // above.
                Assert.StartsWith("Đã cộng 30 ngày.", Banner(launcher));
            });
        }

        [Fact]
        public void StartVerifiesAndExtractsTheReleaseThenShowsTheLicenceRefusal()
        {
            WithLauncher((stub, client, launcher) =>
            {
                SignIn(client, launcher, StandIn.Account(client).Result, StandIn.Password);
                Click(launcher, "start");
                // Start is refused for the licence, and the banner is the only signal of this, so
                // the wait matches its text exactly.
                Until(() => Banner(launcher) == "Cần phiên Auto còn hiệu lực.", "licence refused");

                // dataRoot is read from a private field of the launcher. Under it, cache/releases
                // must hold exactly one folder with three files, which shows the release was
                // verified and extracted before the licence refusal.
                string releases = Path.Combine(Field<string>(launcher, "dataRoot"), "cache", "releases");
                Assert.Equal(3, Directory.GetFiles(Directory.GetDirectories(releases).Single()).Length);
                // The refusal leaves the session in place.
                Assert.True(client.HasSession);
            });
        }

        [Fact]
        public void SignOutReturnsToTheSignedOutView()
        {
            WithLauncher((stub, client, launcher) =>
            {
                SignIn(client, launcher, StandIn.Account(client).Result, StandIn.Password);
                // Logout brings back the email box, clears the client's session and hides the
                // state label.
                Click(launcher, "logout");
                Until(() => Field<ModernTextBox>(launcher, "email").Visible, "signed out");
                Assert.False(client.HasSession);
                Assert.False(Field<Label>(launcher, "state").Visible);
            });
        }
    }
}
