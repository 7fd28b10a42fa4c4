/*
 * Hands an authenticated backend session from a launching process to a child process over a
 * per-call named pipe, and holds small helpers for a per-user device id and gift-code redemption
 * messages. Send and SendToHost create a pipe open only to the current Windows user and start the
 * child with the pipe name and the launcher's process id. They wait for the child to connect or
 * exit, check the connecting process id, stream the session through BackendClient.Transfer and
 * require a READY reply. Receive is the child side: it checks the server's process id, reads the
 * session, imports it into a new BackendClient and answers READY. Every pipe message goes through
 * Write and Read, which frame UTF-8 text with a 4-byte length prefix of at most 16384 bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace _i.Backend
{
    /// <summary>
    /// Per-user identifier kept in a file under local application data; the static initializer
    /// loads it once, on first use of Value.
    /// </summary>
    internal static class DeviceId
    {
        internal static readonly string Value = Load();
        /// <summary>
        /// Returns the stored id when the file holds a GUID in "N" form. A missing file, an
        /// IOException on read or bad content makes it write a fresh id, overwriting the file.
        /// Exceptions from CreateDirectory or WriteAllText are not caught, so they surface from the
        /// type initializer.
        /// </summary>
        private static string Load()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELSABEXAuto");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "device-id");
            try
            {
                string value = File.ReadAllText(file);
                if (Guid.TryParseExact(value, "N", out _)) return value;
            }
            catch (IOException) { }
            string fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, fresh);
            return fresh;
        }
    }

    // Result of redeeming a one-time gift code.
    internal sealed class RedeemResult
    {
        internal string Kind = "";
        internal int Days;
        internal double Expires;
        internal bool AlreadyRedeemed;

        /// <summary>
        /// Reads the "redeemed" object from an already parsed response. A missing object or an
        /// out-of-range value becomes ApiError 502 with code REDEEM_RESPONSE, which Describe maps
        /// to the generic server-error message.
        /// </summary>
        internal static RedeemResult Parse(Dictionary<string, object> response)
        {
            Dictionary<string, object> r = Json.Object(response, "redeemed");
            if (r == null) throw new ApiError(502, "REDEEM_RESPONSE", "Phản hồi máy chủ không hợp lệ.", 5);
            var result = new RedeemResult
            {
                Kind = Json.Text(r, "kind"),
                Days = (int)Json.Number(r, "days"),
                Expires = Json.Number(r, "expires"),
                AlreadyRedeemed = Json.Yes(r, "already_redeemed")
            };
            // Accepts days from 0 to 3650 and an expiry in Unix seconds from 0 to the fixed upper
            // bound. NaN is rejected explicitly because every comparison with NaN is false, so it
            // would pass the range checks.
            if (result.Days < 0 || result.Days > 3650 || double.IsNaN(result.Expires) ||
                result.Expires < 0 || result.Expires > 253402300799)
                throw new ApiError(502, "REDEEM_RESPONSE", "Phản hồi máy chủ không hợp lệ.", 5);
            return result;
        }
    }

    internal static class GiftCode
    {
        /// <summary>
        /// Checks only the length of the trimmed code, 8 to 64 characters inclusive, and treats
        /// null as invalid. For example, "  abcd1234  " trims to 8 characters and passes.
        /// </summary>
        internal static bool LooksValid(string code)
        {
            return code != null && code.Trim().Length >= 8 && code.Trim().Length <= 64;
        }

        /// <summary>
        /// Anything that is not an ApiError counts as a connection failure. 429, 401, any 5xx
        /// status and the malformed-response codes get fixed texts, checked in that order. Other
        /// API errors show the server's message when it is non-blank, and a generic text otherwise.
        /// </summary>
        internal static string Describe(Exception error)
        {
            if (!(error is ApiError api))
                return "Không kết nối được máy chủ. Hãy kiểm tra mạng rồi thử lại.";
            if (api.Status == 429) return "Bạn đã thử quá nhiều lần. Hãy đợi một lúc rồi thử lại.";
            if (api.Status == 401) return "Phiên đăng nhập đã hết hạn. Hãy đăng nhập lại.";
            if (api.Status >= 500 || api.Code == "INVALID_JSON" || api.Code == "RESPONSE_SIZE"
                || api.Code == "REDEEM_RESPONSE")
                return "Máy chủ đang bận hoặc phản hồi không hợp lệ. Hãy thử lại sau.";
            if (!string.IsNullOrWhiteSpace(api.Message)) return api.Message;
            return "Mã không dùng được.";
        }

        /// <summary>
        /// Shows the later of the account's current licence end and the redeemed expiry, both in
        /// Unix seconds. For example, licensedUntil 1000 and Expires 500 display 1000. A
        /// non-positive result leaves the date out; otherwise it is local time in day/month/year
        /// hour:minute form.
        /// </summary>
        internal static string Success(RedeemResult result, double licensedUntil)
        {
            double until = licensedUntil > result.Expires ? licensedUntil : result.Expires;
            string date = until > 0
                ? DateTimeOffset.FromUnixTimeSeconds((long)until).LocalDateTime
                    .ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            // An already-redeemed code reports the existing expiry instead of the days added.
            if (result.AlreadyRedeemed)
                return "Mã này đã được dùng cho tài khoản của bạn." +
                    (date.Length > 0 ? " Hạn dùng: " + date : "");
            return "Đã cộng " + result.Days + " ngày." +
                (date.Length > 0 ? " Hạn dùng mới: " + date : "");
        }
    }

    /// <summary>
    /// Returned by Receive: the imported client and the full path of the data root the launcher
    /// sent.
    /// </summary>
    internal sealed class ClientBootstrap
    {
        internal BackendClient Client;
        internal string DataRoot;
    }

    internal static class SessionPipe
    {
        /// <summary>
        /// These Win32 calls report the process id at the other end of a pipe handle, which lets
        /// each side check its peer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(
            Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(
            Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);

        /// <summary>
        /// Any exception from the diagnostic callback is swallowed, so logging cannot fail the
        /// handoff.
        /// </summary>
        private static void Log(string message)
        {
            try { BackendClient.Diagnostic?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Launcher side, for a child started as "executable --bootstrap &lt;pipe&gt; &lt;launcher
        /// pid&gt;". The exchange from child start to READY is bounded by timeoutMilliseconds (1 to
        /// 80000) and the caller's token. Either cancellation disposes the pipe, which aborts any
        /// pending pipe operation.
        /// </summary>
        internal static async Task Send(BackendClient client, string executable, string dataRoot,
            CancellationToken cancellation = default, int timeoutMilliseconds = 80000)
        {
            cancellation.ThrowIfCancellationRequested();
            if (timeoutMilliseconds <= 0 || timeoutMilliseconds > 80000)
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            // Uses a fresh random name on each call; Receive accepts only this prefix followed by
            // a GUID in N format.
            string name = "SELSABEX-" + Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            // Drops inherited rules, so the ACL holds just one rule: full control for the current
            // user's SID.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                AccessControlType.Allow));
            // A maximum of one server instance allows a single client connection on this name.
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                       PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (timeout.Token.Register(() => pipe.Dispose()))
            {
                var startInfo = new ProcessStartInfo(executable, "--bootstrap " + name + " " +
                    Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetFullPath(dataRoot)
                };
                using (Process child = Process.Start(startInfo))
                {
                    // The timer starts after Process.Start returns, so process creation time is
                    // not counted against the timeout.
                    timeout.CancelAfter(timeoutMilliseconds);
                    var exited = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // Exited is subscribed before HasExited is checked, so an exit that happens
                    // between start and subscription is still seen. TrySetResult tolerates both
                    // paths firing.
                    child.EnableRaisingEvents = true;
                    child.Exited += (s, e) => exited.TrySetResult(true);
                    if (child.HasExited) exited.TrySetResult(true);
                    Task connected = pipe.WaitForConnectionAsync(timeout.Token);
                    // If the child exits first and the connection has not also completed, the wait
                    // is cancelled and awaited to observe its exception, then reported as an early
                    // exit. A child that connected and then exited still proceeds.
                    if (await Task.WhenAny(connected, exited.Task).ConfigureAwait(false) != connected
                        && !connected.IsCompleted)
                    {
                        timeout.Cancel();
                        try { await connected.ConfigureAwait(false); } catch { }
                        throw new IOException("Client đã thoát trước khi nhận phiên. Có thể thử mở lại.");
                    }
                    await connected.ConfigureAwait(false);
                    // Rejects a connection from any process other than the started child, such as
                    // another process of the same user that opened the pipe first.
                    if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint actual) ||
                        actual != (uint)child.Id)
                        throw new IOException("Sai process nhận phiên");
                    // Transfer gets a writer callback; each value it passes is framed by Write on
                    // this pipe under the same timeout.
                    await client.Transfer(value => Write(pipe, value, timeout.Token), dataRoot,
                        timeout.Token).ConfigureAwait(false);
                    // The handoff is complete only when the child replies with exactly READY.
                    if (await Read(pipe, timeout.Token).ConfigureAwait(false) != "READY")
                        throw new IOException("Client chưa xác nhận phiên");
                }
            }
        }

        /// <summary>
        /// Same handoff as Send, for a host started with hostArgs followed by "--bootstrap
        /// &lt;pipe&gt; &lt;launcher pid&gt;". The content key goes through standard input instead
        /// of the command line, and every stage is logged.
        /// </summary>
        internal static async Task SendToHost(BackendClient client, string hostExecutable,
            string hostArgs, string contentKeyHex, string dataRoot,
            CancellationToken cancellation = default, int timeoutMilliseconds = 80000)
        {
            cancellation.ThrowIfCancellationRequested();
            if (timeoutMilliseconds <= 0 || timeoutMilliseconds > 80000)
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            // Checks only the length of 64 characters; the characters themselves are not checked
            // to be hex.
            if (string.IsNullOrEmpty(contentKeyHex) || contentKeyHex.Length != 64)
                throw new ArgumentException("content key must be 64 hex chars");
            string name = "SELSABEX-" + Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                AccessControlType.Allow));
            var startInfo = new ProcessStartInfo(hostExecutable, hostArgs +
                " --bootstrap " + name + " " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                WorkingDirectory = Path.GetFullPath(dataRoot)
            };
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                       PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (timeout.Token.Register(() => pipe.Dispose()))
            using (Process child = Process.Start(startInfo))
            {
                int hostPid = child.Id;
                var hostStart = DateTime.Now;
                Log("[PIPE] Host started pid=" + hostPid + " exe=" +
                    Path.GetFileName(Path.GetDirectoryName(hostExecutable) ?? ""));
                try
                {
                    // The key is written as a single line. Stdin is closed in finally, so the host
                    // sees end of input even if the write fails.
                    child.StandardInput.WriteLine(contentKeyHex);
                    child.StandardInput.Flush();
                }
                finally
                {
                    try { child.StandardInput.Close(); } catch { }
                }
                timeout.CancelAfter(timeoutMilliseconds);
                var exited = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                child.EnableRaisingEvents = true;
                // ExitCode is read inside try because logging here is best-effort and must not
                // throw from the Exited handler.
                child.Exited += (s, e) =>
                {
                    exited.TrySetResult(true);
                    try
                    {
                        Log("[PIPE] Host exited pid=" + hostPid + " code=" +
                            ((Process)s).ExitCode + " lifetime=" +
                            (DateTime.Now - hostStart).TotalSeconds.ToString("0.0") + "s");
                    }
                    catch { }
                };
                if (child.HasExited) exited.TrySetResult(true);
                Task connected = pipe.WaitForConnectionAsync(timeout.Token);
                if (await Task.WhenAny(connected, exited.Task).ConfigureAwait(false) != connected
                    && !connected.IsCompleted)
                {
                    timeout.Cancel();
                    try { await connected.ConfigureAwait(false); } catch { }
                    // When the host exits before connecting, the error notes whether the
                    // executable still exists and names the folder two levels above it as one to
                    // exclude from antivirus scanning.
                    bool hostFileThere = File.Exists(hostExecutable);
                    string dir = Path.GetDirectoryName(Path.GetDirectoryName(hostExecutable)) ?? "";
                    Log("[PIPE] Host exited before connecting pid=" + hostPid +
                        " hostFileExists=" + hostFileThere + " dir=" + dir);
                    throw new IOException("Host đã thoát trước khi nhận phiên" +
                        (hostFileThere ? "" : " (file Host đã bị xoá, nhiều khả năng do antivirus)") +
                        ". Nếu đang bật antivirus, hãy thêm thư mục \"" + dir +
                        "\" và thư mục cài SELSABEXAuto vào danh sách loại trừ rồi mở lại.");
                }
                await connected.ConfigureAwait(false);
                Log("[PIPE] Host connected pid=" + hostPid + " after " +
                    (DateTime.Now - hostStart).TotalSeconds.ToString("0.0") + "s");
                // Same peer check as in Send, with the mismatching pid logged.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint actual) ||
                    actual != (uint)child.Id)
                {
                    Log("[PIPE] wrong peer pid=" + actual + " expected=" + hostPid);
                    throw new IOException("Sai process nhận phiên");
                }
                await client.Transfer(value => Write(pipe, value, timeout.Token), dataRoot,
                    timeout.Token).ConfigureAwait(false);
                Log("[PIPE] session transferred, waiting READY");
                if (await Read(pipe, timeout.Token).ConfigureAwait(false) != "READY")
                {
                    Log("[PIPE] Client did not confirm session");
                    throw new IOException("Client chưa xác nhận phiên");
                }
                Log("[PIPE] READY - handoff complete pid=" + hostPid);
            }
        }

        /// <summary>
        /// Child side, using the pipe name and launcher pid from the command line. The whole
        /// exchange is limited to 75 seconds, with at most 15 seconds spent connecting; the timeout
        /// disposes the pipe.
        /// </summary>
        internal static async Task<ClientBootstrap> Receive(string name, int parent)
        {
            // Rejects a name that is not the prefix plus a GUID in N format, and a non-positive
            // pid, before anything is opened.
            if (!name.StartsWith("SELSABEX-") || !Guid.TryParseExact(name.Substring("SELSABEX-".Length), "N", out _) || parent <= 0)
                throw new ArgumentException("Invalid bootstrap arguments");
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
                       PipeOptions.Asynchronous))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75)))
            using (timeout.Token.Register(() => pipe.Dispose()))
            {
                await pipe.ConnectAsync(15000, timeout.Token).ConfigureAwait(false);
                Log("[PIPE] connected to Launcher pid=" + parent);
                // Confirms that the pipe server is the launcher whose pid was passed in.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint actual) ||
                    actual != (uint)parent)
                    throw new IOException("Sai process Launcher");
                string text = await Read(pipe, timeout.Token).ConfigureAwait(false);
                // The one bootstrap text supplies the data root and the endpoint here, and is then
                // passed whole to Import.
                var bootstrap = Json.Read(text);
                string root = Json.Text(bootstrap, "data_root");
                // The data root must be an absolute path to an existing directory.
                if (!Path.IsPathRooted(root) || !Directory.Exists(root))
                    throw new IOException("Invalid data root");
                var client = new BackendClient(new Uri(Json.Text(bootstrap, "endpoint")));
                try
                {
                    // A timeout during import also disposes the client.
                    using (timeout.Token.Register(() => client.Dispose()))
                    {
                        await client.Import(text).ConfigureAwait(false);
                        Log("[PIPE] session received and imported");
                        await Write(pipe, "READY", timeout.Token).ConfigureAwait(false);
                        // Throws if the timeout fired during the exchange even though the calls
                        // returned, so a late success still counts as failure.
                        timeout.Token.ThrowIfCancellationRequested();
                    }
                    return new ClientBootstrap { Client = client, DataRoot = Path.GetFullPath(root) };
                }
                catch
                {
                    try { await client.Logout().ConfigureAwait(false); } catch { }
                    client.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// A frame is a 4-byte length in the machine's byte order from BitConverter, followed by
        /// the UTF-8 bytes. Payloads over 16384 bytes are refused before anything is written. For
        /// example, READY is sent as length 5 followed by its five bytes.
        /// </summary>
        internal static async Task Write(Stream stream, string text, CancellationToken token)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length > 16384) throw new IOException("IPC payload too large");
            byte[] length = BitConverter.GetBytes(bytes.Length);
            await stream.WriteAsync(length, 0, 4, token).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one frame written by Write. Lengths outside 1 to 16384 are rejected before
        /// allocating, and the strict decoder throws on invalid UTF-8 instead of substituting
        /// characters.
        /// </summary>
        internal static async Task<string> Read(Stream stream, CancellationToken token)
        {
            byte[] length = new byte[4];
            await ReadExactly(stream, length, token).ConfigureAwait(false);
            int count = BitConverter.ToInt32(length, 0);
            if (count < 1 || count > 16384) throw new IOException("Invalid IPC length");
            byte[] bytes = new byte[count];
            await ReadExactly(stream, bytes, token).ConfigureAwait(false);
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked for. A read of zero bytes
        /// means the peer closed mid-frame and becomes an EndOfStreamException.
        /// </summary>
        private static async Task ReadExactly(Stream stream, byte[] bytes, CancellationToken token)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, token)
                    .ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }
    }
}
