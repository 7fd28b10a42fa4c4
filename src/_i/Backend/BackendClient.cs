/*
 * Keeps one authenticated session with an HTTPS backend and decides whether the local automation
 * may run. Login or Import stores the token pair through Tokens, reads /auth/me, then checks the
 * licence and takes a runtime lease. After that, KeepAlive calls Tick on a timer to renew the
 * lease, rotate the refresh token through EnsureRefresh, and run a full heartbeat and licence
 * check every few minutes. Methods that touch the session wait on a SessionRequestLane and capture
 * a generation number, which Invalidate and Logout increment so that older replies are dropped.
 * The presence and lease deadlines pass through MovePermit into RuntimeAuthorizationGuard, and
 * server errors are sorted by Handle into update-required, session recovery, seat loss, lease loss
 * or transient failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace _i.Backend
{
    /// <summary>
    /// Holds at most one session. Dispose cancels the lifetime token, which ends lane waits,
    /// in-flight requests and the keep-alive loop.
    /// </summary>
    internal sealed class BackendClient : IDisposable
    {
        /// <summary>
        /// One HttpClient for every call. When no handler is injected, redirects and cookies are
        /// off. The base address is fixed at construction and every path is resolved against it.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// Login, Tick, Request, ResolveGameProfile, GetModule, Logout, Redeem, Transfer and Import
        /// each wait here before reading or changing tokens, and release in a finally block.
        /// Register and the recovery calls go straight to Wire and skip it.
        /// </summary>
        private readonly SessionRequestLane lane = new SessionRequestLane();
        /// <summary>
        /// Cancelled only by Dispose. It is linked into every Wire request and every lane wait, and
        /// the keep-alive loop exits once it is cancelled.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Monotonic seconds; by default the Stopwatch timestamp divided by its frequency. Every
        /// deadline in this class is in these units, not wall-clock time, so a change to the system
        /// clock does not move them.
        /// </summary>
        private readonly Func<double> now;
        /// <summary>
        /// The delay between keep-alive ticks, given in milliseconds and cancelled by lifetime. It
        /// can be injected so the loop can be driven without real waiting; the default is
        /// Task.Delay.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> heartbeatWait;
        /// <summary>
        /// The bearer token. An empty string means there is no session, which is the test
        /// HasSession and most guards use.
        /// </summary>
        private volatile string access = "";
        private string refresh = "";
        /// <summary>
        /// The lease token. It goes out as X-Lease-Token on profile and module requests and in
        /// heartbeat bodies, and it is cleared whenever the server withdraws run permission.
        /// </summary>
        private string lease = "";
        /// <summary>
        /// Bumped by Invalidate and Logout. Callers record it before queuing on the lane, so a
        /// reply that arrives after a sign-out or a new login is recognised as belonging to an
        /// older session.
        /// </summary>
        private int generation;
        private readonly bool automaticHeartbeat;
        private readonly string deviceId;
        /// <summary>
        /// When a scheduled rotation of the refresh token is due: 60 seconds before the access
        /// token expires, but never earlier than 1 second after the request was sent.
        /// </summary>
        private double refreshAt;
        /// <summary>
        /// Local expiry of the access token. ExtendPresence never pushes presence past this point.
        /// </summary>
        private double accessUntil;
        // Deadlines are read from other threads; writes go through MovePermit, which publishes
        // the resulting runtime authorization under the same lock.
        private double presenceStorage;
        private double leaseStorage;
        /// <summary>
        /// Presence is the window in which the server has recently accepted this session: at most
        /// 90 seconds after a request was sent. Writes go through MovePermit so the published
        /// authorization follows them.
        /// </summary>
        private double presenceUntil { get { return Volatile.Read(ref presenceStorage); } set { MovePermit(ref presenceStorage, value, true); } }
        /// <summary>
        /// Lease deadline for the runtime. Setting it to 0 makes the combined window end in the
        /// past, so the guard revokes at once.
        /// </summary>
        private double leaseUntil { get { return Volatile.Read(ref leaseStorage); } set { MovePermit(ref leaseStorage, value, false); } }
        private readonly object permitGate = new object();
        /// <summary>
        /// Under the lock, a deadline that grows is granted to the guard before it is stored, and
        /// one that shrinks is stored first and published afterwards. Example: presence 100 and
        /// lease 150, then the lease is set to 0. Storage becomes 0, then PublishPermit(100, 0)
        /// sees the window ends at 0, which is already past, and revokes.
        /// </summary>
        private void MovePermit(ref double storage, double value, bool isPresence)
        {
            lock (permitGate)
            {
                bool advanced = value > Volatile.Read(ref storage);
                // When the deadline advances, the other half of the window is read from its own
                // storage field. For example, presence moving to 1090 publishes
                // PublishPermit(1090, leaseStorage).
                if (advanced) PublishPermit(isPresence ? value : presenceStorage, isPresence ? leaseStorage : value);
                Volatile.Write(ref storage, value);
                // A deadline that did not advance is published after it is stored.
                if (!advanced) PublishPermit(presenceStorage, leaseStorage);
            }
        }
        /// <summary>
        /// The run window ends at the earlier of the two deadlines. The guard is revoked when Stop
        /// has run or the window is already over; otherwise it is granted with the clock, the end
        /// time, the current lease token and Notify as its callback.
        /// </summary>
        private void PublishPermit(double presenceAt, double leaseAt)
        {
            var until = Math.Min(presenceAt, leaseAt);
            if (Volatile.Read(ref stopped) != 0 || until <= now()) { RuntimeAuthorizationGuard.Revoke(this); return; }
            RuntimeAuthorizationGuard.Grant(this, now, until, lease, Notify);
        }
        /// <summary>
        /// 0 or 1. Stop sets it with Interlocked; Login and Import clear it again. While it is 1,
        /// CanRun is false and no permit is granted.
        /// </summary>
        private int stopped;
        /// <summary>
        /// Stops a second KeepAlive loop from starting. Login and Import set it before starting the
        /// loop, and the loop's finally clears it.
        /// </summary>
        private bool running;
        /// <summary>
        /// Separates a session that has never held a lease (reported as Authenticated) from one
        /// that held a lease and lost it (reported as RuntimeReconnecting).
        /// </summary>
        private volatile bool leaseEverGranted;
        /// <summary>
        /// Set by network, 5xx, 429 and malformed failures and cleared by the next successful
        /// refresh, lease or heartbeat. It makes State report NetworkUnavailable.
        /// </summary>
        private volatile bool transientFailure;
        /// <summary>
        /// Set after a 401, a lost seat or a failed refresh. It forces the next EnsureRefresh to
        /// call /auth/refresh even when no deadline has passed.
        /// </summary>
        private volatile bool recoveryNeeded;
        private double lastRefreshSuccess;
        private double lastHeartbeatSuccess;
        private double lastLeaseSuccess;
        private int refreshCount;
        private string diagnosticState;
        private double nextHealthLog;
        /// <summary>
        /// -1 means no refresh reply is in doubt. Otherwise it holds the send time of the first
        /// refresh whose outcome is unknown, which opens a 60-second fast-retry window in
        /// NextRetryDelayMilliseconds.
        /// </summary>
        private double refreshUncertainSince = -1;
        /// <summary>
        /// Serves as the refresh lead time, the fast-retry window after a lost refresh reply, the
        /// throttle for lane-wait logging and one outage threshold in OutageFailures.
        /// </summary>
        private const double ReplayWindowSeconds = 60;
        /// <summary>
        /// 0 means unknown, 1 means active and 2 means inactive. Account writes it; Invalidate
        /// resets it to 0.
        /// </summary>
        private volatile int licenseState;
        /// <summary>
        /// An optional log sink. Each call to it is wrapped in try/catch so that logging cannot
        /// disturb the authentication flow.
        /// </summary>
        internal static Action<string> Diagnostic;
        internal const string Channel = "x86";
        /// <summary>
        /// An optional hook that asks the other build on this PC for a seat ticket. Login uses it
        /// only when the server answers ACCOUNT_IN_USE.
        /// </summary>
        internal static Func<string, CancellationToken, Task<string>> SeatTicketSource;
        internal string Username = "";
        /// <summary>
        /// The Idempotency-Key of the current login attempt. It is reused for 80 seconds after each
        /// attempt, so a retry after a lost reply replays the same login on the server.
        /// </summary>
        private string loginKey;
        private double loginKeyUntil;
        internal const double LoginKeySeconds = 80;
        internal const string SeatTakenMessage = "Tài khoản đã đăng nhập trên máy khác nên Auto trên máy này đã dừng. Đăng nhập lại để dùng tiếp trên máy này.";
        /// <summary>
        /// Raised at the end of every Notify, whether or not the state changed. Exceptions thrown
        /// by handlers are swallowed.
        /// </summary>
        internal event Action Changed;
        internal long UserId { get; private set; }
        internal string Email { get; private set; } = "";
        internal long Balance { get; private set; }
        internal double ExpiresAt { get; private set; }
        // The countdown of the last licence response, measured against the server's own clock.
        private volatile LicenseClock licenseClock;
        /// <summary>
        /// NaN when no clock is held. Example: a clock with Left 1000 taken at local 200, read at
        /// local 260, gives 940. The value keeps falling below zero once the expiry passes.
        /// </summary>
        internal double LicenseSecondsLeft
        {
            get
            {
                var clock = licenseClock;
                return clock == null ? double.NaN : clock.Left - (now() - clock.At);
            }
        }
        // Expiry that was actually received; false when there is nothing current.
        internal bool LicenseSnapshot(out double expiresAt, out double secondsLeft)
        {
            var clock = licenseClock;
            if (clock == null) { expiresAt = 0; secondsLeft = double.NaN; return false; }
            expiresAt = clock.Expires;
            secondsLeft = clock.Left - (now() - clock.At);
            return true;
        }
        /// <summary>
        /// Set when the server reports DEVICE_IN_USE. It is cleared by a granted lease, an inactive
        /// licence or Invalidate.
        /// </summary>
        private volatile bool runInUse;
        internal bool RunInUse { get { return runInUse; } }
        private volatile string status;
        internal const string UpdateRequiredMessage = "Có phiên bản mới, vui lòng thoát Auto và cập nhật";
        internal const string RunInUseMessage = "Tài khoản đang được sử dụng trên thiết bị khác. Nếu bạn đã mở SELSABEX Client trên máy này (kể cả bản cũ), hãy dùng hoặc đóng cửa sổ đó trước.";
        private volatile bool seatTaken;
        internal static string AdvertisedVersion; // set once by the launcher before login
        private volatile bool updateRequired;
        private volatile string requiredVersion = "";
        private volatile string latestVersion = "";
        /// <summary>
        /// Messages are chosen in priority order: update required, then a lost seat, then device in
        /// use, then reconnecting or network loss, then the stored text. A stored "Pro đang hoạt
        /// động" is replaced while CanRun is false, so the text never claims a running Pro after
        /// the lease has lapsed.
        /// </summary>
        internal string Status
        {
            get
            {
                if (updateRequired) return UpdateRequiredMessage;
                if (seatTaken && HasSession) return SeatTakenMessage;
                if (runInUse && Authenticated) return RunInUseMessage;
                var current = State;
                if (current == AuthState.RuntimeReconnecting) return "Đang kết nối lại với máy chủ. Auto tạm dừng, phiên đăng nhập vẫn giữ.";
                if (current == AuthState.NetworkUnavailable) return "Mất kết nối - đang chờ xác thực lại. Auto tạm dừng, phiên đăng nhập vẫn giữ.";
                return status == "Pro đang hoạt động" && !CanRun ? "Auto đã tạm dừng; cần xác nhận lại phiên/hạn sử dụng" : status;
            }
            private set { status = value; }
        }
        internal bool UpdateRequired { get { return updateRequired; } }
        internal string MinimumVersion { get { return requiredVersion; } }
        internal string LatestVersion { get { return latestVersion; } }
        /// <summary>
        /// True only when both versions parse and the advertised one is lower. Version compares
        /// numbers, so "1.2.0" counts as older than "1.10.0".
        /// </summary>
        internal bool UpdateAvailable { get { return !updateRequired && AdvertisedVersion != null && latestVersion.Length > 0 && VersionLess(AdvertisedVersion, latestVersion); } }
        internal static bool VersionLess(string a, string b)
        {
            // Returns false whenever either string fails to parse, so malformed versions never
            // count as outdated.
            Version x, y; return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x < y;
        }
        private static bool ValidVersion(string s)
        {
            // Acts as a gate on server-supplied version text: it must be non-empty, at most 32
            // characters long and parse as a Version before it is stored.
            Version v; return !string.IsNullOrEmpty(s) && s.Length <= 32 && Version.TryParse(s, out v);
        }
        /// <summary>
        /// 0 means a plain sign-out, 1 an expired session and 2 a replaced one. Only Invalidate
        /// writes it, and State reads it once no token is held.
        /// </summary>
        private volatile int signedOutReason;
        /// <summary>
        /// Checks run in a fixed order. Without a token, signedOutReason decides the result. With a
        /// token, the order is update required, then inactive licence, then CanRun, then transient
        /// failure, then a fresh session that never held a lease, and anything else is
        /// RuntimeReconnecting.
        /// </summary>
        internal AuthState State
        {
            get
            {
                if (!HasSession) return signedOutReason == 2 ? AuthState.SessionReplaced
                    : signedOutReason == 1 ? AuthState.SessionExpired : AuthState.LoggedOut;
                if (updateRequired) return AuthState.UpdateRequired;
                if (licenseState == 2) return AuthState.LicenseExpired;
                if (CanRun) return AuthState.Authorized;
                if (transientFailure) return AuthState.NetworkUnavailable;
                if (!recoveryNeeded && !leaseEverGranted && Authenticated) return AuthState.Authenticated;
                return AuthState.RuntimeReconnecting;
            }
        }
        /// <summary>
        /// Stable codes used in diagnostics. Notify compares them to detect transitions, and
        /// StallTransition looks for "AUTHORIZED".
        /// </summary>
        internal string StateCode
        {
            get
            {
                switch (State)
                {
                    case AuthState.Authorized: return "AUTHORIZED";
                    case AuthState.Authenticated: return "AUTHENTICATED";
                    case AuthState.RuntimeReconnecting: return "RUNTIME_RECONNECTING";
                    case AuthState.NetworkUnavailable: return "NETWORK_UNAVAILABLE";
                    case AuthState.LicenseExpired: return "LICENSE_EXPIRED";
                    case AuthState.SessionExpired: return "SESSION_EXPIRED";
                    case AuthState.SessionReplaced: return "SESSION_REPLACED";
                    case AuthState.UpdateRequired: return "UPDATE_REQUIRED";
                    default: return "LOGGED_OUT";
                }
            }
        }
        /// <summary>
        /// Null while the licence state is unknown, for example just after Invalidate and before
        /// the first /client/license reply.
        /// </summary>
        internal bool? LicenseActive { get { int state = licenseState; return state == 0 ? (bool?)null : state == 1; } }
        /// <summary>
        /// Requires a live token as well, so a licence seen under a session that has since been
        /// cleared never counts.
        /// </summary>
        internal bool LicenseConfirmed { get { int state = licenseState; return state == 1 && access.Length > 0; } }

        /// <summary>
        /// The last message passed to Trace. Notify uses it as the reason for a transition.
        /// </summary>
        internal string LastAuthEvent { get; private set; } = "";
        // Diagnostics may receive arbitrary server text. Strip control characters and length-bound it
        // before it reaches the log.
        private static string LogText(string value, int limit)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Example: with limit 4, "ab\ncdef" becomes "ab c [truncated]". The newline turns into
            // a space and the last three characters are dropped.
            var count = Math.Min(value.Length, limit);
            var builder = new StringBuilder(count + 16);
            for (var i = 0; i < count; i++) builder.Append(char.IsControl(value[i]) ? ' ' : value[i]);
            if (value.Length > count) builder.Append(" [truncated]");
            return builder.ToString();
        }
        /// <summary>
        /// Always records the message in LastAuthEvent, even without a sink. Each log line is
        /// prefixed with the generation, the remaining lease, presence and access time, the licence
        /// state, CanRun, the state code and the versions.
        /// </summary>
        private void Trace(string message)
        {
            LastAuthEvent = message;
            Action<string> log = Diagnostic;
            if (log == null) return;
            try
            {
                var t = now();
                log("[AUTH] gen=" + Volatile.Read(ref generation).ToString() + " t=" + t.ToString("0.0", CultureInfo.InvariantCulture) + " lease_remaining=" + Left(leaseUntil, t) + " presence_remaining=" + Left(presenceUntil, t) + " access_remaining=" + Left(accessUntil, t) + " license=" + (licenseState == 1 ? "active" : licenseState == 2 ? "inactive" : "unknown") + " canRun=" + CanRun + " state=" + StateCode + " ver=" + (AdvertisedVersion ?? "?") + " latest=" + (latestVersion.Length == 0 ? "?" : latestVersion) + " min=" + (requiredVersion.Length == 0 ? "?" : requiredVersion) + " | " + message);
            }
            catch { }
        }
        // Periodic loop-health line for the heartbeat loop.
        private void TraceLoop(string loop, string action, string error = "none")
        {
            try { var log = Diagnostic; if (log != null) log("[AUTH-LOOP] loop=" + loop + " event=" + action + " error=" + error + " generation=" + Volatile.Read(ref generation).ToString()); } catch { }
        }
        /// <summary>
        /// The short label shown to the user. The default branch covers Authenticated.
        /// </summary>
        internal string DisplayState
        {
            get
            {
                switch (State)
                {
                    case AuthState.UpdateRequired: return "Cần cập nhật";
                    case AuthState.LoggedOut: return "Chưa đăng nhập";
                    case AuthState.SessionExpired:
                    case AuthState.SessionReplaced: return "Phiên hết hạn";
                    case AuthState.LicenseExpired: return "Free";
                    case AuthState.Authorized: return "Pro";
                    case AuthState.NetworkUnavailable: return "Mất kết nối";
                    case AuthState.RuntimeReconnecting: return "Đang kết nối lại";
                    default: return "Đang xác minh";
                }
            }
        }
        /// <summary>
        /// Example: until 130 at t 100 gives "30s". A deadline of 0 or less gives "none", and a
        /// deadline already passed gives a negative value such as "-5s".
        /// </summary>
        private static string Left(double until, double t) { return until <= 0 ? "none" : (until - t).ToString("0", CultureInfo.InvariantCulture) + "s"; }
        /// <summary>
        /// Needs both a token and an open presence window. After a 401, presence is set to 0, so
        /// this stays false until a refresh succeeds.
        /// </summary>
        internal bool Authenticated { get { return access.Length > 0 && now() < presenceUntil; } }
        internal bool HasSession { get { return access.Length > 0; } }
        /// <summary>
        /// All three must hold: not stopped, authenticated and an unexpired lease. The same
        /// conditions back the permit that MovePermit publishes.
        /// </summary>
        internal bool CanRun { get { return Volatile.Read(ref stopped) == 0 && Authenticated && now() < leaseUntil; } }
        internal Uri BaseUri { get { return http.BaseAddress; } }
        /// <summary>
        /// Compares case-insensitively with the email, or with the username when one is known. Null
        /// or blank input returns false.
        /// </summary>
        internal bool SameAccount(string typed)
        {
            typed = (typed ?? "").Trim();
            return typed.Length > 0 && (string.Equals(typed, Email, StringComparison.OrdinalIgnoreCase)
                || Username.Length > 0 && string.Equals(typed, Username, StringComparison.OrdinalIgnoreCase));
        }
        // Server-issued ticket that lets the other build on this PC take over the account's seat.
        internal async Task<string> RequestSeatTicket(string channel)
        {
            if (channel != Channel && channel != "x64" || channel == Channel) throw new ArgumentException("channel");
            return Json.Text(await Request("POST", "/auth/seat-ticket", new { channel }, device: deviceId ?? DeviceId.Value).ConfigureAwait(false), "seat_ticket");
        }
        // The idempotency key of the login being retried; surfaced for diagnostics only.
        internal string LoginKey { get { return loginKey; } }
        // True when the failure only says the answer was lost (the server may already hold the
        // login and the kept key must replay it) rather than giving a final verdict.
        internal static bool LoginAnswerLost(Exception ex)
        {
            // A 5xx or any transport, timeout or cancellation exception counts as a lost reply. A
            // 4xx is a verdict the server actually gave.
            var api = ex as ApiError;
            if (api != null) return api.Status >= 500;
            return ex is HttpRequestException || ex is WebException || ex is TimeoutException || ex is IOException
                || ex is OperationCanceledException || ex is TaskCanceledException;
        }
        /// <summary>
        /// SecurityProtocol 0 means the runtime defers to the operating system, so it is left alone
        /// in that case. Otherwise TLS 1.2 is added to the allowed set.
        /// </summary>
        static BackendClient()
        {
            // Add TLS 1.2 to whatever the runtime already allows.
            if (ServicePointManager.SecurityProtocol != 0) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// The base URI must use https, or http only to a loopback host. It may carry no user info,
        /// query or fragment, and its path must be exactly "/". Clock, handler, heartbeat wait and
        /// device id can be injected; the HTTP timeout is 25 seconds.
        /// </summary>
        internal BackendClient(Uri uri, HttpMessageHandler handler = null, Func<double> clock = null, bool automaticHeartbeat = true, string deviceId = null, Func<int, CancellationToken, Task> heartbeatWait = null)
        {
            if (uri == null || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
                || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
                throw new ArgumentException("Backend phải là HTTPS, không kèm đường dẫn hoặc thông tin đăng nhập.");
            this.automaticHeartbeat = automaticHeartbeat;
            this.deviceId = deviceId;
            this.now = clock ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            this.heartbeatWait = heartbeatWait ?? ((ms, token) => Task.Delay(ms, token));
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            http.BaseAddress = uri; http.Timeout = TimeSpan.FromSeconds(25);
        }
        /// <summary>
        /// Sends one request without the lane or refresh. It reads at most 64 KiB, parses JSON and
        /// turns any non-success status into ApiError. On success, or on a 426, it extends
        /// presence; a 403 on an auth or licence endpoint clears the session.
        /// </summary>
        private async Task<Dictionary<string, object>> Wire(string method, string path, object body = null, bool auth = true, string key = null, bool withLease = false, string device = null, int timeoutSeconds = 25)
        {
            // Only a rooted relative path is accepted: no scheme colon, no leading "//" and no
            // backslash. This keeps every request under the base address.
            if (!path.StartsWith("/") || path.StartsWith("//") || path.Contains(":") || path.Contains("\\")) throw new ArgumentException("Invalid API path");
            // Stamped before the request leaves, so a response can never extend presence past
            // what the request's own send time allows.
            double sent = now();
            using (var message = new HttpRequestMessage(new HttpMethod(method), path))
            {
                // The token is read at send time, so a request that queued across a refresh
                // carries the current token.
                if (auth) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                if (key != null) message.Headers.Add("Idempotency-Key", key);
                if (withLease) message.Headers.Add("X-Lease-Token", lease);
                if (device != null) message.Headers.Add("X-Device-Id", device);
                message.Headers.TryAddWithoutValidation("X-Client-Channel", Channel);
                var ver = AdvertisedVersion; if (ver != null) message.Headers.TryAddWithoutValidation("X-Client-Version", ver);
                if (body != null) message.Content = new StringContent(Json.Encode(body), Encoding.UTF8, "application/json");
                // The request is cancelled when the per-call timeout passes (25 seconds by
                // default) or when Dispose cancels lifetime, whichever happens first.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    // Reading headers first lets the body pass through the size-capped loop below
                    // instead of being buffered whole.
                    using (var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    using (var raw = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var memory = new MemoryStream())
                    {
                        var chunk = new byte[4096]; int n;
                        while ((n = await raw.ReadAsync(chunk, 0, chunk.Length, linked.Token).ConfigureAwait(false)) != 0)
                        {
                            // Once 65536 bytes are held, any further chunk that would cross the
                            // cap raises a 502 RESPONSE_SIZE. Category reports that as
                            // MALFORMED_RESPONSE.
                            if (memory.Length + n > 64 * 1024) throw new ApiError(502, "RESPONSE_SIZE", "Phản hồi quá lớn.", 5);
                            memory.Write(chunk, 0, n);
                        }
                        var text = Encoding.UTF8.GetString(memory.ToArray()).TrimStart();
                        Dictionary<string, object> data;
                        try
                        {
                            // A success body is always parsed. An error body is parsed only when
                            // it starts with '{'; otherwise it becomes an empty dictionary. A
                            // parse failure on an error body is ignored, so the status code still
                            // reaches the caller.
                            data = response.IsSuccessStatusCode || text.StartsWith("{", StringComparison.Ordinal)
                                ? Json.Read(text) : new Dictionary<string, object>();
                        }
                        catch
                        {
                            if (response.IsSuccessStatusCode) throw new ApiError(502, "INVALID_JSON", "Phản hồi máy chủ không hợp lệ.", 5);
                            data = new Dictionary<string, object>();
                        }
                        // A null parse result raises INVALID_JSON whatever the status code.
                        if (data == null) throw new ApiError(502, "INVALID_JSON", "Phản hồi máy chủ không hợp lệ.", 5);
                        if (!response.IsSuccessStatusCode)
                        {
                            // The code and message come from a detail object. A plain string
                            // detail becomes the message, and without either a generic refusal
                            // text is used.
                            var detail = Json.Object(data, "detail"); var code = detail == null ? "" : Json.Text(detail, "code");
                            var errorMessage = detail == null ? (data.ContainsKey("detail") && data["detail"] is string ? (string)data["detail"] : "Máy chủ từ chối yêu cầu.") : Json.Text(detail, "message");
                            // The retry delay defaults to 5 seconds, or the Retry-After delta when
                            // one is sent. A detail.retry_after_seconds between 1 and 86400
                            // overrides both. Example: header 30 and detail 120 give 120.
                            var retry = response.Headers.RetryAfter == null || response.Headers.RetryAfter.Delta == null ? 5 : (int)response.Headers.RetryAfter.Delta.Value.TotalSeconds;
                            if (detail != null && detail.ContainsKey("retry_after_seconds") && Json.Number(detail, "retry_after_seconds") >= 1 && Json.Number(detail, "retry_after_seconds") <= 86400)
                                retry = (int)Json.Number(detail, "retry_after_seconds");
                            // A 403 on the auth or licence endpoints means the server withdrew the session.
                            if (auth && response.StatusCode == HttpStatusCode.Forbidden && (path.StartsWith("/auth/") || path == "/client/license"))
                            { Trace("403 " + path + " code=" + code + " -> server locked the account/session: sign out"); Invalidate(errorMessage); }
                            // HTTP 426 still proves the session was accepted, so presence is extended.
                            if (auth && response.StatusCode == HttpStatusCode.UpgradeRequired && access.Length > 0) ExtendPresence(sent);
                            // The endpoint and any minimum_version travel with the error. Handle
                            // uses them for tracing and for the update-required state.
                            throw new ApiError((int)response.StatusCode, code, errorMessage, retry) { Endpoint = path, MinimumVersion = detail == null ? "" : Json.Text(detail, "minimum_version") };
                        }
                        // Only authenticated successes with a token extend presence. Anonymous
                        // calls such as login or refresh leave it alone; Tokens sets it instead.
                        if (auth && access.Length > 0) ExtendPresence(sent);
                        return data;
                    }
                }
            }
        }
        /// <summary>
        /// Presence is pushed to 90 seconds after the send time, capped at the access expiry, and
        /// never moved backwards. Example: sent 1000 with accessUntil 1050 gives 1050.
        /// </summary>
        private void ExtendPresence(double requestSent)
        {
            var candidate = Math.Min(requestSent + 90, accessUntil);
            if (candidate > presenceUntil) presenceUntil = candidate;
        }
        /// <summary>
        /// Both tokens need the right prefix and at least 32 characters, and expires_in must be
        /// above 0 and at most 7 days; otherwise a 502 TOKEN_RESPONSE is raised. Example: sent 1000
        /// with expires_in 3600 gives access until 4600, refresh at 4540 and presence until 1090.
        /// </summary>
        private void Tokens(Dictionary<string, object> d, double sent)
        {
            var a = Json.Text(d, "access_token"); var r = Json.Text(d, "refresh_token"); var expires = Json.Number(d, "expires_in");
            if (!a.StartsWith("ses_") || a.Length < 32 || !r.StartsWith("ref_") || r.Length < 32 || double.IsNaN(expires) || expires <= 0 || expires > 7 * 24 * 3600)
                throw new ApiError(502, "TOKEN_RESPONSE", "Phản hồi phiên không hợp lệ.", 5);
            // With a short lifetime, such as expires_in 30, refreshAt becomes sent + 1 because of
            // the 1-second minimum.
            accessUntil = sent + expires; access = a; refresh = r; refreshAt = sent + Math.Max(1, expires - ReplayWindowSeconds);
            // New tokens settle any refresh whose reply was in doubt.
            refreshUncertainSince = -1;
            presenceUntil = sent + Math.Min(90, expires);
        }
        /// <summary>
        /// Requires balance_vnd, plus a subscription object that has an active key and product
        /// "micro_pro". expires_at must be a number from 0 up to the fixed upper bound. Any failure
        /// raises a 502 ACCOUNT_RESPONSE before licenseState changes.
        /// </summary>
        private void Account(Dictionary<string, object> d)
        {
            if (!d.ContainsKey("balance_vnd")) throw new ApiError(502, "ACCOUNT_RESPONSE", "Thiếu thông tin tài khoản.", 5);
            Balance = Convert.ToInt64(d["balance_vnd"], CultureInfo.InvariantCulture);
            var s = Json.Object(d, "subscription"); if (s == null || !s.ContainsKey("active") || Json.Text(s, "product") != "micro_pro") throw new ApiError(502, "ACCOUNT_RESPONSE", "Thiếu hạn sử dụng.", 5);
            var expires = Json.Number(s, "expires_at");
            if (double.IsNaN(expires) || expires < 0 || expires > 253402300799d) throw new ApiError(502, "ACCOUNT_RESPONSE", "Hạn không hợp lệ.", 5);
            ExpiresAt = expires; var nextActive = Json.Yes(s, "active");
            var serverTime = Json.Number(d, "server_time");
            // Fresh per response: a response without server_time leaves no countdown published.
            licenseClock = expires > 0 && !double.IsNaN(serverTime) && serverTime > 0 && serverTime <= 253402300799d
                ? new LicenseClock { Expires = expires, Left = expires - serverTime, At = now() } : null;
            // Transitions are traced only when the state actually changes.
            var previous = licenseState; licenseState = nextActive ? 1 : 2;
            if (previous != licenseState) Trace("/client/license 200 server_time=" + Json.Number(d, "server_time").ToString("0", CultureInfo.InvariantCulture) + " expires_at=" + ExpiresAt.ToString("0", CultureInfo.InvariantCulture) + " -> license " + (nextActive ? "ACTIVE" : "INACTIVE (REAL_LICENSE_EXPIRED / no plan)"));
            // With an inactive licence the lease deadline is zeroed, so CanRun falls and the
            // permit is revoked.
            if (!nextActive)
            {
                runInUse = false; leaseUntil = 0; Status = "Chưa có gói hoặc đã hết hạn. Liên hệ Admin/CTV để gia hạn.";
            }
        }
        /// <summary>
        /// can_run must be true and lease_expires_at minus server_time must lie in (0, 90.5];
        /// otherwise a 409 LEASE_REVOKED is raised. Example: a life of 60 sent at 1000 gives
        /// leaseUntil 1060, and a life of 90.4 is capped at 90.
        /// </summary>
        private void Lease(Dictionary<string, object> d, double sent)
        {
            var life = Json.Number(d, "lease_expires_at") - Json.Number(d, "server_time");
            if (!Json.Yes(d, "can_run") || double.IsNaN(life) || life <= 0 || life > 90.5) throw new ApiError(409, "LEASE_REVOKED", "Lease không hợp lệ.", 5);
            // The token is replaced only when the reply carries lease_token; otherwise the
            // existing one is kept and must still be at least 16 characters long.
            if (d.ContainsKey("lease_token")) lease = Json.Text(d, "lease_token");
            if (lease.Length < 16) throw new ApiError(502, "LEASE_RESPONSE", "Thiếu lease.", 5);
            // CanRun is read before leaseUntil moves, so the "runtime AUTHORIZED" trace fires only
            // on the transition into authorization.
            var wasSafe = CanRun; var wasUpdateRequired = updateRequired;
            leaseEverGranted = true; transientFailure = false; runInUse = false; updateRequired = false;
            leaseUntil = sent + Math.Min(90, life); lastLeaseSuccess = now();
            if (!wasSafe) Trace("lease granted for " + Math.Min(90, life).ToString("0", CultureInfo.InvariantCulture) + "s -> runtime AUTHORIZED" + (wasUpdateRequired ? " (UPDATE_REQUIRED cleared by server)" : ""));
            Status = "Pro đang hoạt động";
        }

        /// <summary>
        /// Clears all session, licence and lease data. Bumping the generation makes every queued or
        /// in-flight request see a changed session. Zeroing both deadlines through MovePermit
        /// revokes the guard, since the token is already empty.
        /// </summary>
        private void Invalidate(string message, bool expired = false, bool replaced = false)
        {
            var had = access.Length > 0; signedOutReason = replaced ? 2 : expired ? 1 : 0;
            runInUse = false; seatTaken = false; recoveryNeeded = false; refreshUncertainSince = -1;
            Interlocked.Increment(ref generation);
            access = refresh = lease = "";
            leaseUntil = presenceUntil = 0; licenseState = 0; UserId = 0; Email = ""; Username = ""; Balance = 0; ExpiresAt = 0;
            licenseClock = null;
            // Resetting nextInfoAt makes the first Tick under a new session run the full heartbeat
            // and licence check.
            Status = message; updateRequired = false; transientFailure = leaseEverGranted = false; nextInfoAt = 0;
            if (had) Trace("session cleared: " + message);
            Notify();
        }
        /// <summary>
        /// Logs a transition and updates stall tracking only when the state code differs from the
        /// last one, swapped atomically. Changed is raised on every call.
        /// </summary>
        private void Notify()
        {
            var state = StateCode;
            var prior = Interlocked.Exchange(ref diagnosticState, state);
            if (prior != state)
            {
                var reason = LastAuthEvent;
                try
                {
                    var sink = Diagnostic; if (sink != null) sink("[RUNTIME] old=" + (prior ?? "NONE") + " new=" + state + " reason=" + reason + " generation=" + Volatile.Read(ref generation).ToString());
                }
                catch { }
                Trace("state transition refresh_count=" + refreshCount.ToString() + " heartbeat_last_success=" + lastHeartbeatSuccess.ToString("0.0", CultureInfo.InvariantCulture) + " refresh_last_success=" + lastRefreshSuccess.ToString("0.0", CultureInfo.InvariantCulture) + " lease_last_success=" + lastLeaseSuccess.ToString("0.0", CultureInfo.InvariantCulture));
                StallTransition(prior, state, reason);
            }
            try { Changed?.Invoke(); } catch { }
        }
        // Records when an authorized runtime paused and how long it stayed paused.
        private double pausedSince = -1;
        /// <summary>
        /// The delay after the first failure, and the cap on retry delay while the runtime can
        /// still run.
        /// </summary>
        internal const int RunningRetryMilliseconds = 10000;
        private const double SlowTickSeconds = 10;
        private double nextSlowLog;
        /// <summary>
        /// The gap between full heartbeat and licence checks in Tick, and the throttle for health
        /// and slow-backend log lines.
        /// </summary>
        internal const double InfoRefreshSeconds = 300;
        private double nextInfoAt;
        private double nextLaneLog;
        /// <summary>
        /// Example: leaving AUTHORIZED at t 500 stores 500, and returning at 530 logs
        /// paused_for=30s. A stopped client clears the pause and logs nothing.
        /// </summary>
        private void StallTransition(string previous, string state, string reason)
        {
            try
            {
                var t = now();
                if (Volatile.Read(ref stopped) != 0) { pausedSince = -1; return; }
                if (previous == "AUTHORIZED")
                {
                    pausedSince = t;
                    var sink = Diagnostic;
                    if (sink != null) sink("[STALL] kind=BACKEND scope=all-accounts state=" + state
                        + " lease_last_success_age=" + (lastLeaseSuccess > 0 ? (t - lastLeaseSuccess).ToString("0", CultureInfo.InvariantCulture) + "s" : "none") + " cause=" + reason);
                }
                else if (state == "AUTHORIZED" && pausedSince >= 0)
                {
                    var sink = Diagnostic;
                    if (sink != null) sink("[STALL-END] kind=BACKEND scope=all-accounts paused_for=" + (t - pausedSince).ToString("0", CultureInfo.InvariantCulture) + "s");
                    pausedSince = -1;
                }
            }
            catch { }
        }
        /// <summary>
        /// The stamp is the generation captured before the lane wait. SESSION_CHANGED and
        /// LOGGED_OUT come from local checks and are dropped silently.
        /// </summary>
        private void Handle(ApiError ex, int stamp)
        {
            // A response from an older session never changes the current one.
            if (ex.Code == "SESSION_CHANGED" || ex.Code == "LOGGED_OUT") return;
            // A 403 on an auth or licence endpoint has already cleared the session inside Wire, so
            // it usually ends up here as an ignored older-session reply.
            if (stamp != Volatile.Read(ref generation))
            { Trace(ex.Status + " " + ex.Endpoint + " code=" + ex.Code + " -> STALE_RESPONSE ignored (session changed since the request started)"); return; }
            if (ex.Status == 426 && ex.Code == "CLIENT_VERSION_UNSUPPORTED")
            {
                // Outdated build: runtime pauses, session and license stay.
                var was = updateRequired;
                // The minimum version is kept only when it passes ValidVersion; the lease is
                // dropped so the runtime stops at once.
                if (ValidVersion(ex.MinimumVersion)) requiredVersion = ex.MinimumVersion;
                updateRequired = true; leaseUntil = 0; lease = "";
                if (!was) { Trace("426 " + ex.Endpoint + " code=" + ex.Code + " -> UPDATE_REQUIRED: runtime paused, session and license kept"); Notify(); }
                return;
            }
            if (ex.Status == 401)
            {
                // The next Tick asks /auth/refresh; only a refusal there ends the session.
                recoveryNeeded = true; leaseUntil = 0; presenceUntil = 0;
                Trace("401 " + ex.Endpoint + " code=" + ex.Code + " -> RECOVERY_NEEDED: runtime paused, session kept, will ask /auth/refresh");
                Notify(); return;
            }
            if (ex.Code == "SEAT_TAKEN")
            {
                // Another PC took the account's seat: stop this runtime at once and let the next
                // refresh close the session.
                leaseUntil = 0; lease = ""; recoveryNeeded = true; seatTaken = true;
                Trace(ex.Status + " " + ex.Endpoint + " code=SEAT_TAKEN -> runtime stopped, session will be closed by /auth/refresh");
                Status = SeatTakenMessage; Notify(); return;
            }
            // These errors pause the runtime and keep the session.
            if (ex.Status == 403 || ex.Code == "LEASE_REVOKED" || ex.Code == "DEVICE_IN_USE")
            {
                Trace(ex.Status + " " + ex.Endpoint + " code=" + ex.Code + " -> " + (ex.Code == "DEVICE_IN_USE" ? "DEVICE_IN_USE" : ex.Status == 403 ? "LICENSE_OR_LEASE_REVOKED" : "RUNTIME_LEASE_EXPIRED/LEASE_REVOKED") + ": runtime paused");
                // Not a session event: pause the runtime and keep the session.
                runInUse = ex.Code == "DEVICE_IN_USE"; leaseUntil = 0;
                // The lease token survives only a plain 403 with another code, such as
                // LICENSE_REQUIRED. LEASE_REVOKED and DEVICE_IN_USE discard it, so the next
                // attempt must acquire a new lease.
                if (ex.Status != 403 || runInUse || ex.Code == "LEASE_REVOKED") lease = "";
                Status = runInUse ? RunInUseMessage : ex.Message; Notify(); return;
            }
            // Transport, 5xx, 429 and malformed responses keep the refresh token and session.
            transientFailure = true;
            Trace(ex.Status + " " + ex.Endpoint + " code=" + ex.Code + " -> " + Category(ex) + ": transient, state kept (lease/session deadlines unchanged)");
        }
        /// <summary>
        /// Checks run in order, with 429 first. Examples: 502 TOKEN_RESPONSE ends in _RESPONSE and
        /// gives MALFORMED_RESPONSE; 503 SERVICE_BUSY gives HTTP_5XX; 404 gives HTTP_404.
        /// </summary>
        internal static string Category(Exception ex)
        {
            var api = ex as ApiError;
            if (api != null)
            {
                if (api.Status == 429) return "HTTP_429";
                var code = api.Code ?? "";
                if (api.Status >= 500 && (code == "INVALID_JSON" || code == "RESPONSE_SIZE" || code.EndsWith("_RESPONSE"))) return "MALFORMED_RESPONSE";
                if (api.Status >= 500) return "HTTP_5XX";
                return "HTTP_" + api.Status;
            }
            // Cancellations count as timeouts, including those from the per-call timer in Wire.
            if (ex is TaskCanceledException || ex is OperationCanceledException) return "NETWORK_TIMEOUT";
            if (ex is HttpRequestException)
                return RequestNeverSent(ex) ? "BACKEND_UNREACHABLE" : "NETWORK_ERROR";
            return "CLIENT_ERROR:" + ex.GetType().Name;
        }
        // True only when the first WebException in the chain is a connect or name-resolution
        // failure, i.e. the request demonstrably never reached the server.
        private static bool RequestNeverSent(Exception ex)
        {
            // The chain is walked through InnerException, and only the first WebException found
            // decides the result.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                var web = current as WebException;
                if (web != null)
                    return web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure;
            }
            return false;
        }

        // Refresh is known not to have consumed the one-time token only on HTTP 429, a busy 503
        // or a request that never left. Anything else may have rotated it.
        internal static bool RefreshNotProcessed(Exception ex)
        {
            var api = ex as ApiError;
            // && binds tighter than ||, so any 429 qualifies, and a 503 qualifies only with the
            // SERVICE_BUSY code or the "Service busy" message.
            if (api != null) return api.Status == 429 || api.Status == 503 && (api.Code == "SERVICE_BUSY" || api.Message == "Service busy");
            return ex is HttpRequestException && RequestNeverSent(ex);
        }

        /// <summary>
        /// Throws a 401 LOGGED_OUT when no token pair is held. It returns without a call unless
        /// presence or access has lapsed, recovery is flagged or refreshAt has passed. On 401 or
        /// 403 it clears the session; on other failures it keeps the session and flags recovery. It
        /// always rethrows.
        /// </summary>
        private async Task EnsureRefresh()
        {
            if (access.Length == 0 || refresh.Length == 0) throw new ApiError(401, "LOGGED_OUT", "Chưa đăng nhập.", 5);
            // This local shadows the field and freezes one reading of the clock for all the checks
            // below.
            var now = this.now();
            var presenceLapsed = now >= presenceUntil; var accessLapsed = now >= accessUntil;
            var due = presenceLapsed || accessLapsed || recoveryNeeded || now >= refreshAt;
            if (!due) return;
            // The new deadlines from Tokens are counted from this send time.
            double sent = now; bool recovering = presenceLapsed || accessLapsed || recoveryNeeded;
            try
            {
                var d = await Wire("POST", "/auth/refresh", new { refresh_token = refresh }, auth: false).ConfigureAwait(false);
                Tokens(d, sent); recoveryNeeded = false; transientFailure = false; lastRefreshSuccess = this.now(); refreshCount++;
                Trace("/auth/refresh refresh_result=OK count=" + refreshCount + (recovering ? " -> session recovered (presence recreated; lease must be re-granted)" : " -> scheduled rotation"));
            }
            catch (ApiError ex) when (ex.Status == 401 || ex.Status == 403)
            { bool seat = ex.Code == "SEAT_TAKEN", replaced = seat || ex.Code == "SESSION_REPLACED"; Trace("/auth/refresh " + ex.Status + " code=" + ex.Code + " -> " + (replaced ? "SESSION_REPLACED" : "SESSION_EXPIRED") + ": login required"); Invalidate(seat ? SeatTakenMessage : replaced ? "Tài khoản đã đăng nhập ở nơi khác. Đăng nhập lại để dùng Auto trên máy này." : "Phiên hết hạn hoặc đã bị thu hồi. Đăng nhập lại.", expired: true, replaced: replaced); throw; }
            catch (Exception ex)
            {
                recoveryNeeded = true; transientFailure = true;
                // Only the first refresh whose outcome is unknown sets the marker. Later failures
                // leave it alone, and Tokens or Invalidate clear it.
                if (!RefreshNotProcessed(ex) && refreshUncertainSince < 0) refreshUncertainSince = sent;
                Trace("/auth/refresh " + Category(ex) + (RefreshNotProcessed(ex) ? " (not processed by server)" : " (outcome unknown)") + " -> RECOVERY_RETRY, session kept");
                throw;
            }
        }
        /// <summary>
        /// Refuses while another session is authenticated, then clears any leftovers, which also
        /// bumps the generation. It logs in with a reused idempotency key and retries once with a
        /// seat ticket on ACCOUNT_IN_USE. It then stores tokens, reads /auth/me, checks licence and
        /// lease, and starts the keep-alive loop once.
        /// </summary>
        internal async Task Login(string email, string password)
        {
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            bool acquired = false;
            try
            {
                if (Authenticated) throw new InvalidOperationException("Hãy đăng xuất phiên hiện tại trước.");
                Invalidate("Đang đăng nhập");
                // Clears a stop left by an earlier Stop so the new session can run.
                stopped = 0;
                double sent = now();
                // Example: a first attempt at 100 makes a key valid until 180. A retry at 150
                // reuses it and extends it to 230. An attempt at 240 gets a new key.
                if (loginKey == null || sent >= loginKeyUntil) loginKey = "lgn_" + Guid.NewGuid().ToString("N");
                loginKeyUntil = sent + LoginKeySeconds; var key = loginKey;
                Dictionary<string, object> response;
                try
                {
                    response = await Wire("POST", "/auth/login", new { email, password }, auth: false, key: key, device: deviceId ?? DeviceId.Value).ConfigureAwait(false);
                }
                catch (ApiError ex) when (ex.Code == "ACCOUNT_IN_USE" && SeatTicketSource != null)
                {
                    // A ticket from the other build on this PC turns the refusal into a handoff;
                    // the retried login keeps its key, so it stays idempotent.
                    string ticket = null;
                    try { ticket = await SeatTicketSource(email, lifetime.Token).ConfigureAwait(false); }
                    catch (Exception ticketEx) when (!(ticketEx is OperationCanceledException)) { Trace("seat ticket request failed " + ticketEx.GetType().Name); }
                    // With no ticket, the original ACCOUNT_IN_USE error is rethrown.
                    if (string.IsNullOrEmpty(ticket)) throw;
                    Trace("/auth/login ACCOUNT_IN_USE -> seat ticket from the other build on this PC, login again once");
                    // The retry's tokens are timed from the retry's own send time.
                    sent = now();
                    response = await Wire("POST", "/auth/login", new { email, password, seat_ticket = ticket }, auth: false, key: key, device: deviceId ?? DeviceId.Value).ConfigureAwait(false);
                }
                // From here the server holds a session for these tokens, so a later failure must
                // log it out.
                Tokens(response, sent); acquired = true; loginKey = null;
                var me = await Wire("GET", "/auth/me").ConfigureAwait(false);
                // A checked conversion throws OverflowException for NaN or out-of-range ids. That
                // lands in the catch, which logs the new session out.
                UserId = checked((long)Json.Number(me, "id"));
                Email = Json.Text(me, "email"); Username = Json.Text(me, "username");
                await RefreshAccountAndLease().ConfigureAwait(false);
                // The loop runs detached; the running flag keeps a later login from starting a
                // second one.
                if (automaticHeartbeat && !running) { running = true; var ignored = KeepAlive(); }
                Notify();
            }
            catch (Exception ex)
            {
                // A lost answer keeps the idempotency key so the retry replays the same login;
                // only a verdict the server actually rendered permits a fresh key.
                if (!LoginAnswerLost(ex)) loginKey = null;
                // Tokens were issued but setup failed. The server logout is attempted best effort,
                // and the local session is cleared either way.
                if (acquired && access.Length > 0)
                {
                    try { await Wire("POST", "/auth/logout").ConfigureAwait(false); } catch { }
                    Invalidate("Đăng nhập chưa hoàn tất, hãy thử lại.");
                }
                throw;
            }
            finally { lane.Release(); }
        }
        /// <summary>
        /// DEVICE_IN_USE is absorbed here: the runtime pauses and a status message is shown without
        /// an exception. Every other error propagates to the caller.
        /// </summary>
        private async Task RefreshAccountAndLease(bool leaseRenewed = false)
        {
            try
            {
                await RefreshLicenseAndLease(leaseRenewed).ConfigureAwait(false);
            }
            catch (ApiError ex) when (ex.Code == "DEVICE_IN_USE")
            {
                runInUse = true; leaseUntil = 0; lease = "";
                Status = RunInUseMessage;
            }
        }
        /// <summary>
        /// The licence is always read first, and a lease is touched only while the subscription is
        /// active. With no live lease, a new one is acquired; a live lease gets a heartbeat unless
        /// Tick has just renewed it.
        /// </summary>
        private async Task RefreshLicenseAndLease(bool leaseRenewed)
        {
            var response = await Wire("GET", "/client/license").ConfigureAwait(false);
            Account(response);
            var s = Json.Object(response, "subscription");
            // Leases are only requested while the server confirms an active subscription.
            if (s != null && Json.Yes(s, "active"))
            {
                double sent = now();
                Dictionary<string, object> granted;
                // Example: right after Login the lease token is empty, so acquire runs. A lease
                // whose deadline has passed is acquired again rather than renewed.
                if (lease.Length == 0 || leaseUntil <= sent)
                {
                    // The current token, which may be empty, is sent with the device id and the
                    // machine name.
                    granted = await Wire("POST", "/devices/acquire", new { client_device_id = deviceId ?? DeviceId.Value, device_label = Environment.MachineName, lease_token = lease }, true).ConfigureAwait(false);
                    Lease(granted, sent);
                }
                else if (!leaseRenewed)
                {
                    granted = await Wire("POST", "/devices/heartbeat", new { lease_token = lease }, true).ConfigureAwait(false);
                    Lease(granted, sent);
                }
            }
        }
        // Renews a lease that is still live; false when there is nothing to renew.
        private async Task<bool> RenewLiveLease()
        {
            double sent = now();
            if (licenseState != 1 || lease.Length == 0 || leaseUntil <= sent) return false;
            var response = await Wire("POST", "/devices/heartbeat", new { lease_token = lease }, true).ConfigureAwait(false);
            Lease(response, sent);
            return true;
        }
        /// <summary>
        /// Captures the generation, waits on the lane, renews a live lease, refreshes the session,
        /// then either stops early or runs the full heartbeat and licence check.
        /// </summary>
        internal async Task Tick(bool full = false)
        {
            int stamp = Volatile.Read(ref generation);
            double queuedAt = now();
            await lane.WaitAsync(lifetime.Token, true).ConfigureAwait(false);
            try
            {
                // Throws SESSION_CHANGED when a sign-out or new login happened while this tick
                // waited; Handle drops it.
                CheckGeneration(stamp);
                double begin = now();
                // Waits of 5 seconds or more are logged at most once every 60 seconds.
                if (begin - queuedAt >= 5 && begin >= nextLaneLog) { nextLaneLog = begin + ReplayWindowSeconds; Trace("renewal_lane_wait=" + (begin - queuedAt).ToString("0.000", CultureInfo.InvariantCulture) + "s -> heartbeat acquired lane"); }
                // While the session is still in good standing, the lease is renewed before any
                // refresh round-trip. A flagged recovery or lapsed presence or access skips this
                // first attempt.
                bool leaseRenewed = !recoveryNeeded && begin < presenceUntil && begin < accessUntil && await RenewLiveLease().ConfigureAwait(false);
                await EnsureRefresh().ConfigureAwait(false);
                // A second attempt covers a session that was recovered by the refresh just above.
                if (!leaseRenewed) leaseRenewed = await RenewLiveLease().ConfigureAwait(false);
                // When renewal and refresh together took more than 10 seconds, the heartbeat and
                // licence check wait for the next tick.
                if (leaseRenewed && now() - begin > SlowTickSeconds)
                {
                    if (now() >= nextSlowLog) { nextSlowLog = now() + InfoRefreshSeconds; Trace("slow backend: lease renewed after " + (now() - begin).ToString("0", CultureInfo.InvariantCulture) + "s -> heartbeat/license deferred to the next Tick"); }
                    Notify();
                    return;
                }
                // Between full checks the renewed lease is itself the authorization; a full Tick
                // always confirms heartbeat and licence at once.
                if (leaseRenewed && !full && now() < nextInfoAt)
                {
                    transientFailure = false; Notify();
                    if (now() >= nextHealthLog) { nextHealthLog = now() + InfoRefreshSeconds; Trace("lease renewed refresh_count=" + refreshCount + " -> heartbeat/license in " + (nextInfoAt - now()).ToString("0", CultureInfo.InvariantCulture) + "s"); }
                    return;
                }
                // A heartbeat reply without ok true raises a 502 HEARTBEAT_RESPONSE. A valid
                // latest_version is recorded for UpdateAvailable, and licence and lease follow,
                // skipping the lease heartbeat when the lease was just renewed.
                double sent = now();
                var d = await Wire("POST", "/auth/heartbeat", auth: true).ConfigureAwait(false);
                if (!Json.Yes(d, "ok")) throw new ApiError(502, "HEARTBEAT_RESPONSE", "Không xác nhận được phiên.", 5);
                ExtendPresence(sent); lastHeartbeatSuccess = now(); var recommended = Json.Text(d, "latest_version"); if (ValidVersion(recommended)) latestVersion = recommended; transientFailure = false;
                await RefreshAccountAndLease(leaseRenewed).ConfigureAwait(false);
                Notify();
                // The next full check is scheduled 300 seconds after this successful one.
                nextInfoAt = now() + InfoRefreshSeconds;
                if (now() >= nextHealthLog) { nextHealthLog = now() + InfoRefreshSeconds; Trace("heartbeat/lease refresh_result=OK refresh_count=" + refreshCount); }
            }
            catch (ApiError ex) { Handle(ex, stamp); throw; }
            catch (Exception ex) when (!lifetime.IsCancellationRequested) { transientFailure = HasSession; Trace("tick " + Category(ex) + " -> transient, state kept"); throw; }
            finally { lane.Release(); }
        }
        /// <summary>
        /// Waits the computed delay, then ticks while a session exists and the client is not
        /// stopped. failures and failingSince drive the back-off. Cancellation caused by Dispose
        /// ends the loop; other cancellations count as failures.
        /// </summary>
        private async Task KeepAlive()
        {
            int failures = 0; double tickStarted = -1; double failingSince = -1;
            TraceLoop("heartbeat/refresh/lease", "START");
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    try
                    {
                        await heartbeatWait(NextHeartbeatDelayMilliseconds(failures, tickStarted, failingSince), lifetime.Token).ConfigureAwait(false);
                        tickStarted = now();
                        if (access.Length > 0 && Volatile.Read(ref stopped) == 0) await Tick().ConfigureAwait(false);
                        failures = 0;
                    }
                    catch (OperationCanceledException ex)
                    {
                        if (lifetime.IsCancellationRequested) return;
                        // failingSince records when the first failing tick started. Example: a
                        // tick started at 500 fails, so the outage age is measured from 500 until
                        // a tick succeeds.
                        if (failures++ == 0) failingSince = tickStarted;
                        TraceLoop("heartbeat/refresh/lease", "EXCEPTION", Category(ex));
                        Trace("heartbeat " + Category(ex) + " -> transient, retry in " + NextHeartbeatDelayMilliseconds(failures, tickStarted, failingSince) / 1000 + "s");
                    }
                    catch (Exception ex)
                    {
                        if (failures++ == 0) failingSince = tickStarted;
                        TraceLoop("heartbeat/refresh/lease", "EXCEPTION", Category(ex));
                        // ApiErrors were already traced by Handle, so only other exceptions are
                        // traced here.
                        if (!(ex is ApiError)) Trace("heartbeat " + Category(ex) + " -> transient, retry in " + NextHeartbeatDelayMilliseconds(failures, tickStarted, failingSince) / 1000 + "s");
                        Status = CanRun ? "Mất kết nối tạm thời; đang chờ xác nhận phiên" : "Auto đã dừng: cần xác nhận lại phiên/bản quyền";
                        Notify();
                    }
                }
            }
            finally { running = false; TraceLoop("heartbeat/refresh/lease", "STOP", lifetime.IsCancellationRequested ? "disposed" : "unexpected_exit"); }
        }
        // Transient heartbeat failures retry after 10, 20, then 30s, and every 60s after the fifth.
        internal static int RetryDelayMilliseconds(int failures)
        {
            // 0 failures is the normal 30-second cadence. Examples: 4 failures give 30000 and 6
            // failures give 60000.
            if (failures <= 0) return 30000;
            if (failures == 1) return RunningRetryMilliseconds;
            if (failures == 2) return 20000;
            return failures <= 5 ? 30000 : 60000;
        }
        // While a lost /auth/refresh answer may still be replayed, retries stay at most 10 seconds apart.
        private int NextRetryDelayMilliseconds(int failures)
        {
            // Example: 3 failures (30000) with a refresh reply in doubt for 20 seconds gives
            // 10000. With 0 failures the window does not apply.
            var ordinary = RetryDelayMilliseconds(failures);
            var replayOpen = refreshUncertainSince >= 0 && now() < refreshUncertainSince + ReplayWindowSeconds;
            return failures > 0 && replayOpen ? Math.Min(ordinary, RunningRetryMilliseconds) : ordinary;
        }
        /// <summary>
        /// When failing while still able to run, the delay is capped at 10 seconds. When failing
        /// and unable to run, the delay follows the outage age. Without failures it is the baseline
        /// minus the time since the last tick started, but at least 1 second. Example: a tick
        /// started 4 seconds ago gives 26000; one that took 40 seconds gives 1000.
        /// </summary>
        private int NextHeartbeatDelayMilliseconds(int failures, double lastTickStarted, double failingSince)
        {
            if (failures > 0)
            {
                if (!CanRun)
                    return NextRetryDelayMilliseconds(OutageFailures(now() - failingSince));
                return Math.Min(NextRetryDelayMilliseconds(failures), RunningRetryMilliseconds);
            }
            var baseline = NextRetryDelayMilliseconds(0);
            if (lastTickStarted < 0) return baseline;
            // The cadence is measured from the start of the last tick, so a slow tick does not
            // stretch the interval by its own duration.
            var elapsedMs = (now() - lastTickStarted) * 1000;
            return (int)Math.Max(1000, Math.Min(baseline, baseline - elapsedMs));
        }
        // The number of failures implied by an outage's age, so a long outage keeps driving
        // the retry schedule instead of a counter frozen at its onset.
        internal static int OutageFailures(double failingSeconds)
        {
            return failingSeconds < SlowTickSeconds ? 1 : failingSeconds < 30 ? 2
                : failingSeconds < ReplayWindowSeconds ? 3 : failingSeconds < 90 ? 4
                : failingSeconds < 120 ? 5 : 6;
        }
        /// <summary>
        /// Raises SESSION_CHANGED, which Handle drops, when the generation moved after the stamp
        /// was taken.
        /// </summary>
        private void CheckGeneration(int stamp)
        {
            if (stamp != Volatile.Read(ref generation)) throw new ApiError(401, "SESSION_CHANGED", "Phiên đã thay đổi; bỏ yêu cầu cũ.", 5);
        }
        /// <summary>
        /// The stamp is taken before the lane wait, so a request queued before a sign-out is
        /// dropped instead of running under the next session.
        /// </summary>
        internal async Task<Dictionary<string, object>> Request(string method, string path, object body = null, string key = null, string device = null)
        {
            int stamp = Volatile.Read(ref generation);
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try { CheckGeneration(stamp); await EnsureRefresh().ConfigureAwait(false); return await Wire(method, path, body, true, key, device: device).ConfigureAwait(false); }
            catch (ApiError ex) { Handle(ex, stamp); throw; }
            finally { lane.Release(); }
        }
        // The client offers the newest reader first and falls back to the baseline reader.
        internal const string ProfileReaderNewest = "legacy-v2";
        internal const string ProfileReaderBaseline = "legacy-v1";
        /// <summary>
        /// Three body shapes: with candidate_family, char_state is always included, even when
        /// empty; with only a state, its value is included; with neither, both keys are omitted.
        /// </summary>
        internal static object ProfileBody(string sha256, int imageSize, uint moduleBase, string reader, uint? charState, string candidateFamily = null)
        {
            return candidateFamily != null ? (object)new { sha256, image_size = imageSize, static_module_base = moduleBase, reader, char_state = charState, candidate_family = candidateFamily }
                : charState.HasValue ? (object)new { sha256, image_size = imageSize, static_module_base = moduleBase, reader, char_state = charState.Value }
                : new { sha256, image_size = imageSize, static_module_base = moduleBase, reader = reader };
        }
        /// <summary>
        /// Requires CanRun before the call and again after it, and sends the lease token. A 409
        /// CLIENT_UPDATE_REQUIRED on the newest reader triggers one retry with the baseline reader.
        /// The generation is checked again before the result is returned.
        /// </summary>
        internal async Task<Dictionary<string, object>> ResolveGameProfile(string sha256, int imageSize, uint moduleBase, uint? charState = null, string candidateFamily = null)
        {
            int stamp = Volatile.Read(ref generation);
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try
            {
                CheckGeneration(stamp); await EnsureRefresh().ConfigureAwait(false);
                if (!CanRun) throw new ApiError(403, "LICENSE_REQUIRED", "Can phien Auto con hieu luc.", 5);
                Dictionary<string, object> result;
                try
                {
                    result = await Wire("POST", "/client/game-profile", ProfileBody(sha256, imageSize, moduleBase, ProfileReaderNewest, charState, candidateFamily), auth: true, withLease: true).ConfigureAwait(false);
                }
                catch (ApiError ex) when (ex.Status == 409 && ex.Code == "CLIENT_UPDATE_REQUIRED")
                {
                    result = await Wire("POST", "/client/game-profile", ProfileBody(sha256, imageSize, moduleBase, ProfileReaderBaseline, charState, candidateFamily), auth: true, withLease: true).ConfigureAwait(false);
                }
                CheckGeneration(stamp); if (!CanRun) throw new ApiError(403, "LICENSE_REQUIRED", "Phien Auto da dung.", 5); return result;
            }
            catch (ApiError ex) { Handle(ex, stamp); throw; }
            finally { lane.Release(); }
        }

        /// <summary>
        /// Needs CanRun before the call and sends the lease token. Afterwards only the generation
        /// is checked again.
        /// </summary>
        internal async Task<Dictionary<string, object>> GetModule()
        {
            int stamp = Volatile.Read(ref generation);
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try
            {
                CheckGeneration(stamp); await EnsureRefresh().ConfigureAwait(false);
                if (!CanRun) throw new ApiError(403, "LICENSE_REQUIRED", "Cần phiên Auto còn hiệu lực.", 5);
                var result = await Wire("GET", "/client/module", auth: true, withLease: true).ConfigureAwait(false);
                CheckGeneration(stamp); return result;
            }
            catch (ApiError ex) { Handle(ex, stamp); throw; }
            finally { lane.Release(); }
        }

        /// <summary>
        /// Anonymous and outside the lane, so it neither reads nor changes session state.
        /// </summary>
        internal Task<Dictionary<string, object>> Register(string username, string email, string password, string question, string answer)
        {
            return Wire("POST", "/auth/register", new { username, email, password, question, answer }, auth: false);
        }
        // The recovery question catalog comes from the server.
        internal Task<Dictionary<string, object>> RecoveryQuestions() { return Wire("GET", "/auth/recovery/questions", auth: false); }
        // Names the account by username when one is typed, otherwise by email alone.
        internal Task<Dictionary<string, object>> RecoveryStart(string username, string email)
        {
            return Wire("POST", "/auth/recovery/start", string.IsNullOrEmpty(username) ? (object)new { email } : new { username, email }, auth: false);
        }
        /// <summary>
        /// The token returned by RecoveryStart is sent along with the typed answer.
        /// </summary>
        internal Task<Dictionary<string, object>> RecoveryAnswer(string token, string answer)
        {
            return Wire("POST", "/auth/recovery/answer", new { recovery_token = token, answer = answer }, auth: false);
        }
        /// <summary>
        /// Sends the recovery token with the new password.
        /// </summary>
        internal Task<Dictionary<string, object>> RecoveryReset(string token, string password)
        {
            return Wire("POST", "/auth/recovery/reset", new { recovery_token = token, new_password = password }, auth: false);
        }

        // Stopping immediately withdraws the runtime lease and its published authorization.
        internal void Stop()
        {
            // The stop flag, the zeroed lease and the revoke all happen under permitGate, so no
            // MovePermit can grant in between. The nested lock in MovePermit re-enters on the same
            // thread.
            lock (permitGate)
            {
                Interlocked.Exchange(ref stopped, 1); leaseUntil = 0;
                RuntimeAuthorizationGuard.Revoke(this);
            }
            // The session itself is kept; only run permission ends.
            Notify();
        }
        /// <summary>
        /// Stops the runtime and bumps the generation so queued requests are dropped. Inside the
        /// lane it renews a lapsed session once, then asks the server to log out. A 401 there
        /// counts as already signed out; any other failure keeps the local session, sets a status
        /// and rethrows.
        /// </summary>
        internal async Task Logout()
        {
            Stop(); Interlocked.Increment(ref generation);
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try
            {
                // Renew once when the session has lapsed locally, so the logout call is accepted.
                if (access.Length > 0)
                {
                    var now = this.now();
                    if (now >= presenceUntil || now >= accessUntil)
                    {
                        try { await EnsureRefresh().ConfigureAwait(false); }
                        catch (Exception) { }
                    }
                }
                if (access.Length > 0)
                {
                    try { await Wire("POST", "/auth/logout").ConfigureAwait(false); }
                    catch (ApiError ex) when (ex.Status == 401) { }
                    catch { Status = "Không xác nhận được đăng xuất trên server. Hãy thử lại."; Notify(); throw; }
                }
                // Reached after a server logout succeeds, after a 401, or when no token is held.
                Invalidate("Đã đăng xuất");
            }
            finally { lane.Release(); }
        }
        /// <summary>
        /// Authorization is revoked before requests are cancelled and before the HttpClient is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lifetime.Cancel();
            http.Dispose();
        }
        /// <summary>
        /// The code format is checked before any network call. Only a 401 goes to Handle; other
        /// errors pass straight through. The full Tick runs after the lane is released, since Tick
        /// waits on the lane itself.
        /// </summary>
        internal async Task<RedeemResult> Redeem(string code)
        {
            if (!GiftCode.LooksValid(code)) throw new ApiError(404, "CODE_INVALID", "Mã không hợp lệ.", 5);
            int stamp = Volatile.Read(ref generation);
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            RedeemResult result;
            try
            {
                CheckGeneration(stamp); await EnsureRefresh().ConfigureAwait(false);
                result = RedeemResult.Parse(await Wire("POST", "/billing/redeem", new { code = code.Trim() }, auth: true).ConfigureAwait(false));
            }
            catch (ApiError ex) when (ex.Status == 401) { Handle(ex, stamp); throw; }
            finally { lane.Release(); }
            // Immediate full licence refresh; best effort, since the redeem already succeeded.
            try { await Tick(full: true).ConfigureAwait(false); } catch (Exception) { }
            return result;
        }
        // Forces a full heartbeat and licence check now.
        internal async Task<bool> RefreshLicenseNow()
        {
            if (access.Length == 0 || Volatile.Read(ref stopped) != 0) return false;
            await Tick(full: true).ConfigureAwait(false);
            return true;
        }
        // Hands the current session over to another client and clears it here.
        internal async Task Transfer(Func<string, Task> send, string dataRoot, CancellationToken cancellation = default)
        {
            // The linked token is used only for the lane wait and is disposed right after it.
            using (var combined = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation))
                await lane.WaitAsync(combined.Token).ConfigureAwait(false);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                await EnsureRefresh().ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                var payload = Json.Encode(new { protocol = 1, endpoint = BaseUri.AbsoluteUri, data_root = Path.GetFullPath(dataRoot), access_token = access, refresh_token = refresh, lease_token = lease, access_until = accessUntil, refresh_at = refreshAt, presence_until = presenceUntil });
                Stop(); Invalidate("Phiên đã bàn giao cho Client");
                await send(payload).ConfigureAwait(false);
            }
            finally { lane.Release(); }
        }
        /// <summary>
        /// Refuses when a token is held and validates the payload. It adopts tokens and deadlines
        /// but not the lease window, so leaseUntil 0 forces a fresh acquire. It then refreshes if
        /// due, reads /auth/me, checks licence and lease, and starts keep-alive.
        /// </summary>
        internal async Task Import(string payload)
        {
            await lane.WaitAsync(lifetime.Token).ConfigureAwait(false);
            bool accepted = false;
            try
            {
                // Never overwrite an active session.
                if (access.Length != 0) throw new InvalidOperationException("Session already initialized");
                var value = Json.Read(payload); var accessDeadline = Json.Number(value, "access_until"); var presence = Json.Number(value, "presence_until"); var refreshDue = Json.Number(value, "refresh_at");
                var token = Json.Text(value, "access_token"); var ticket = Json.Text(value, "refresh_token"); var now = this.now();
                // Example: at now 1000, access_until 5000, presence 1080 and refresh_at 4940 pass.
                // Presence 1100 fails the 91-second bound, and presence 6000 would exceed the
                // access deadline.
                if (Json.Number(value, "protocol") != 1 || Json.Text(value, "endpoint") != BaseUri.AbsoluteUri || !token.StartsWith("ses_") || token.Length < 32 || !ticket.StartsWith("ref_") || ticket.Length < 32 || !(accessDeadline > now) || accessDeadline > now + 7 * 24 * 3600 || !(presence > now) || presence > now + 91 || presence > accessDeadline || double.IsNaN(refreshDue) || double.IsInfinity(refreshDue) || refreshDue > accessDeadline)
                    throw new InvalidOperationException("Invalid or expired session handoff");
                access = token; refresh = ticket; lease = Json.Text(value, "lease_token"); accepted = true; accessUntil = accessDeadline; presenceUntil = presence; refreshAt = refreshDue; leaseUntil = 0; stopped = 0;
                await EnsureRefresh().ConfigureAwait(false);
                var me = await Wire("GET", "/auth/me").ConfigureAwait(false); UserId = checked((long)Json.Number(me, "id")); Email = Json.Text(me, "email"); Username = Json.Text(me, "username");
                await RefreshAccountAndLease().ConfigureAwait(false);
                if (automaticHeartbeat && !running) { running = true; var ignored = KeepAlive(); }
            }
            catch
            {
                // A failure before the tokens were adopted leaves no state, so it only rethrows.
                if (!accepted) throw;
                if (access.Length > 0) { try { await Wire("POST", "/auth/logout").ConfigureAwait(false); } catch { } }
                Invalidate("Không xác minh được phiên bàn giao"); throw;
            }
            finally { lane.Release(); }
        }

        /// <summary>
        /// A snapshot of one licence reply. The volatile field is swapped for a whole new object
        /// each time, so a reader always sees three values that belong together.
        /// </summary>
        private sealed class LicenseClock
        {
            internal double Expires;
            internal double Left;
            internal double At;
        }
    }
}
