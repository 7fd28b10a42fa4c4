// A stand-in for the SELSABEX backend, for local runs and tests only; it is not the product's
// server. It serves sign-in, recovery, licence, billing and releases over HTTP on 127.0.0.1 with
// its state in memory. Its licence part always answers inactive, and its billing part refuses
// every code but those a test adds through AddGiftCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Stubs
{
    public sealed class BackendStub : IDisposable
    {
        const int TokenSeconds = 900;
        const int LockSeconds = 300;
        const int FailuresBeforeLock = 5;
        static readonly Dictionary<string, string> Questions = new Dictionary<string, string>
        {
            { "pet", "Tên thú cưng đầu tiên của bạn là gì?" },
            { "school", "Trường tiểu học đầu tiên của bạn tên là gì?" },
            { "city", "Bạn sinh ra ở thành phố nào?" },
            { "friend", "Tên người bạn thân nhất thời thơ ấu của bạn?" }
        };

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly object gate = new object();
        readonly RSA key = RSA.Create();
        readonly long sequence;
        readonly string version;
        readonly byte[] release;
        readonly string releasePath;
        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, Session> byAccess = new Dictionary<string, Session>();
        readonly Dictionary<string, Session> byRefresh = new Dictionary<string, Session>();
        readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, long> lockedUntil = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> seatTickets = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> challenges = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> resets = new Dictionary<string, Account>();
        readonly Dictionary<string, Gift> gifts = new Dictionary<string, Gift>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves on http://127.0.0.1:port/. The release is signed with releaseKeyXml (RSA XML with
        /// its private part), by default the key in release-key.xml beside this program.
        /// </summary>
        public BackendStub(int port, string releaseKeyXml = null, long sequence = 1, string version = "1.0.0")
        {
            key.FromXmlString(releaseKeyXml ?? XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml")).Root.ToString(SaveOptions.DisableFormatting));
            this.sequence = sequence;
            this.version = version;
            BaseUri = new Uri("http://127.0.0.1:" + port + "/");
            release = BuildRelease();
            releasePath = "/client/release/" + Hex(release) + ".zip";
            listener.Prefixes.Add(BaseUri.AbsoluteUri);
            listener.Start();
            Task.Run(Serve);
        }

        public Uri BaseUri { get; }

        public string ReleasePublicKey { get { return key.ToXmlString(false); } }

        // Only a test's own call makes a code redeemable; no route or argument adds one.
        public void AddGiftCode(string code, int days)
        {
            lock (gate) gifts[code] = new Gift { Days = days };
        }

        public static void Main(string[] args)
        {
            using (var stub = new BackendStub(args.Length > 0 ? int.Parse(args[0]) : 8080))
            {
                Console.WriteLine("Backend stand-in serving on " + stub.BaseUri);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
            key.Dispose();
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                var ignored = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] bytes;
                if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == releasePath)
                {
                    response.ContentType = "application/zip";
                    bytes = release;
                }
                else
                {
                    object reply;
                    try
                    {
                        string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        var body = text.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
                        lock (gate) reply = Route(context.Request, body ?? new Dictionary<string, object>(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }
                    catch (Refusal refusal)
                    {
                        response.StatusCode = refusal.Status;
                        reply = refusal.RetryAfter > 0
                            ? (object)new { detail = new { code = refusal.Code, message = refusal.Message, retry_after_seconds = refusal.RetryAfter } }
                            : new { detail = new { code = refusal.Code, message = refusal.Message } };
                    }
                    catch (Exception malformed) when (malformed is ArgumentException || malformed is InvalidOperationException)
                    {
                        response.StatusCode = 400;
                        reply = new { detail = new { code = "BAD_REQUEST", message = "Yêu cầu không hợp lệ." } };
                    }
                    response.ContentType = "application/json; charset=utf-8";
                    bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                }
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                try { response.Abort(); } catch { }
            }
        }

        object Route(HttpListenerRequest request, Dictionary<string, object> body, long now)
        {
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /auth/recovery/questions":
                    return new { items = Questions.Select(q => new { id = q.Key, question = q.Value }).ToArray() };
                case "POST /auth/register": return Register(body);
                case "POST /auth/login": return Login(body, now);
                case "GET /auth/me":
                    {
                        Account account = Bearer(request, now).Account;
                        return new { id = account.Id, email = account.Email, username = account.Username };
                    }
                case "POST /auth/refresh":
                    {
                        Session session;
                        if (!byRefresh.TryGetValue(Text(body, "refresh_token"), out session))
                            throw new Refusal(401, "REFRESH_INVALID", "Phiên đăng nhập đã hết hạn. Hãy đăng nhập lại.");
                        // Rotation: the old pair is spent, access token and refresh token alike.
                        End(session);
                        return Issue(session.Account, now);
                    }
                case "POST /auth/heartbeat":
                    Bearer(request, now);
                    return new { ok = true, latest_version = version };
                case "POST /auth/logout":
                    End(Bearer(request, now));
                    return new { ok = true };
                case "POST /auth/seat-ticket":
                    {
                        string ticket = Token("seat_");
                        seatTickets[ticket] = Bearer(request, now).Account;
                        return new { seat_ticket = ticket };
                    }
                case "POST /auth/recovery/start": return RecoveryStart(body);
                case "POST /auth/recovery/answer": return RecoveryAnswer(body);
                case "POST /auth/recovery/reset": return RecoveryReset(body);
                case "GET /client/license":
                    Bearer(request, now);
                    return new { balance_vnd = 0, subscription = new { active = false, product = "micro_pro", expires_at = 0 }, server_time = now };
                case "POST /devices/acquire":
                case "POST /devices/heartbeat":
                case "GET /client/module":
                case "POST /client/game-profile":
                    Bearer(request, now);
                    throw new Refusal(403, "LICENSE_REQUIRED", "Tài khoản chưa có gói còn hạn. Liên hệ Admin/CTV để gia hạn.");
                case "POST /billing/redeem": return Redeem(Bearer(request, now).Account, Text(body, "code").Trim(), now);
                case "GET /client/version": return Manifest(now);
                default: throw new Refusal(404, "NOT_FOUND", "Không tìm thấy.");
            }
        }

        object Register(Dictionary<string, object> body)
        {
            string username = Text(body, "username").Trim(), email = Text(body, "email").Trim(), password = Text(body, "password");
            string question = Text(body, "question"), answer = Text(body, "answer");
            if (username.Length < 3) throw new Refusal(400, "INVALID_INPUT", "Tên đăng nhập phải có ít nhất 3 ký tự.");
            if (email.Length == 0) throw new Refusal(400, "INVALID_INPUT", "Hãy nhập email.");
            CheckPassword(password);
            if (!Questions.ContainsKey(question)) throw new Refusal(400, "INVALID_INPUT", "Câu hỏi bảo mật không hợp lệ.");
            if (answer.Trim().Length < 8) throw new Refusal(400, "INVALID_INPUT", "Câu trả lời phải có ít nhất 8 ký tự.");
            if (accounts.Any(a => Same(a.Username, username) || Same(a.Email, email)))
                throw new Refusal(409, "ACCOUNT_EXISTS", "Tên đăng nhập hoặc email đã được dùng cho tài khoản khác.");
            accounts.Add(new Account { Id = accounts.Count + 1, Username = username, Email = email, Password = password, Question = question, Answer = answer.Trim() });
            return new { message = "Đã tạo tài khoản " + username + ". Hãy đăng nhập." };
        }

        object Login(Dictionary<string, object> body, long now)
        {
            string email = Text(body, "email").Trim();
            long until;
            if (lockedUntil.TryGetValue(email, out until) && until > now)
                throw new Refusal(429, "LOGIN_LOCKED", "Đăng nhập sai quá nhiều lần. Hãy thử lại sau.", (int)(until - now));
            Account account = accounts.FirstOrDefault(a => Same(a.Email, email));
            if (account == null || account.Password != Text(body, "password"))
            {
                int count;
                failures.TryGetValue(email, out count);
                failures[email] = ++count;
                if (count >= FailuresBeforeLock) { failures.Remove(email); lockedUntil[email] = now + LockSeconds; }
                throw new Refusal(401, "INVALID_CREDENTIALS", "Email hoặc mật khẩu chưa đúng.");
            }
            failures.Remove(email);
            string ticket = Text(body, "seat_ticket");
            if (ticket.Length > 0)
            {
                Account owner;
                if (!seatTickets.TryGetValue(ticket, out owner) || owner != account)
                    throw new Refusal(403, "SEAT_TICKET_INVALID", "Vé chuyển phiên không hợp lệ.");
                seatTickets.Remove(ticket);
            }
            return Issue(account, now);
        }

        object RecoveryStart(Dictionary<string, object> body)
        {
            string email = Text(body, "email").Trim(), username = Text(body, "username").Trim();
            Account account = accounts.FirstOrDefault(a => Same(a.Email, email) && (username.Length == 0 || Same(a.Username, username)));
            if (account == null) throw new Refusal(404, "ACCOUNT_NOT_FOUND", "Không tìm thấy tài khoản với thông tin này.");
            string token = Token("rch_");
            challenges[token] = account;
            return new { challenge_token = token, question = Questions[account.Question], message = "Hãy trả lời câu hỏi bảo mật của tài khoản." };
        }

        object RecoveryAnswer(Dictionary<string, object> body)
        {
            // The challenge is spent whether the answer is right or wrong.
            Account account = Spend(challenges, Text(body, "recovery_token"));
            if (Text(body, "answer").Trim() != account.Answer) throw new Refusal(400, "ANSWER_WRONG", "Câu trả lời chưa đúng.");
            string token = Token("rst_");
            resets[token] = account;
            return new { reset_token = token };
        }

        object RecoveryReset(Dictionary<string, object> body)
        {
            // A refused password leaves the reset grant for another try.
            string password = Text(body, "new_password");
            CheckPassword(password);
            Spend(resets, Text(body, "recovery_token")).Password = password;
            return new { message = "Đã đổi mật khẩu. Hãy đăng nhập bằng mật khẩu mới." };
        }

        object Redeem(Account account, string code, long now)
        {
            Gift gift;
            if (!gifts.TryGetValue(code, out gift)) throw new Refusal(404, "CODE_INVALID", "Mã không hợp lệ hoặc đã hết hạn.");
            if (gift.Owner != null && gift.Owner != account) throw new Refusal(409, "CODE_USED", "Mã đã được dùng cho tài khoản khác.");
            bool again = gift.Owner != null;
            if (!again) { gift.Owner = account; gift.Expires = now + gift.Days * 86400L; }
            return new { redeemed = new { kind = "days", days = gift.Days, expires = gift.Expires, already_redeemed = again } };
        }

        object Manifest(long now)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new
            {
                sequence,
                version,
                url = new Uri(BaseUri, releasePath).AbsoluteUri,
                size = release.Length,
                sha256 = Hex(release),
                issued_at = now,
                expires_at = now + 3600
            }));
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) };
        }

        // The three entries the launcher expects. The real client is not part of this project, so
        // the module and the client library are blank placeholders.
        byte[] BuildRelease()
        {
            byte[] module = new byte[64], client = new byte[64];
            string metadata = json.Serialize(new { module_id = "selsabex-client", version, plaintext_sha256 = Hex(module), selsabex_sha256 = Hex(client) });
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in new[] { Tuple.Create("SELSABEX.Module.pkg.enc", module), Tuple.Create("selsabex.dll", client), Tuple.Create("module-metadata.json", Encoding.UTF8.GetBytes(metadata)) })
                        using (Stream stream = archive.CreateEntry(entry.Item1).Open()) stream.Write(entry.Item2, 0, entry.Item2.Length);
                }
                return memory.ToArray();
            }
        }

        Session Bearer(HttpListenerRequest request, long now)
        {
            string header = request.Headers["Authorization"] ?? "";
            Session session;
            if (!header.StartsWith("Bearer ") || !byAccess.TryGetValue(header.Substring(7), out session) || session.AccessUntil <= now)
                throw new Refusal(401, "UNAUTHORIZED", "Phiên đăng nhập không hợp lệ hoặc đã hết hạn.");
            return session;
        }

        object Issue(Account account, long now)
        {
            var session = new Session { Account = account, Access = Token("ses_"), Refresh = Token("ref_"), AccessUntil = now + TokenSeconds };
            byAccess[session.Access] = session;
            byRefresh[session.Refresh] = session;
            return new { access_token = session.Access, refresh_token = session.Refresh, expires_in = TokenSeconds };
        }

        void End(Session session)
        {
            byAccess.Remove(session.Access);
            byRefresh.Remove(session.Refresh);
        }

        static Account Spend(Dictionary<string, Account> tokens, string token)
        {
            Account account;
            if (!tokens.TryGetValue(token, out account)) throw new Refusal(400, "RECOVERY_INVALID", "Phiên khôi phục không hợp lệ hoặc đã hết hạn. Hãy bắt đầu lại.");
            tokens.Remove(token);
            return account;
        }

        static void CheckPassword(string password)
        {
            if (password.Length < 8 || password.Length > 128) throw new Refusal(400, "INVALID_INPUT", "Mật khẩu phải từ 8 đến 128 ký tự.");
        }

        static string Token(string prefix)
        {
            byte[] bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return prefix + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static string Text(Dictionary<string, object> body, string name)
        {
            object value;
            return body.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : "";
        }

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        sealed class Account
        {
            internal long Id;
            internal string Username, Email, Password, Question, Answer;
        }

        sealed class Session
        {
            internal Account Account;
            internal string Access, Refresh;
            internal long AccessUntil;
        }

        sealed class Gift
        {
            internal int Days;
            internal Account Owner;
            internal long Expires;
        }

        sealed class Refusal : Exception
        {
            internal readonly int Status, RetryAfter;
            internal readonly string Code;

            internal Refusal(int status, string code, string message, int retryAfter = 0) : base(message)
            {
                Status = status;
                Code = code;
                RetryAfter = retryAfter;
            }
        }
    }
}
