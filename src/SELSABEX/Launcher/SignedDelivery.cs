/*
 * Downloads, verifies and unpacks a signed client release into a per-release cache directory, then
 * returns open read handles on the installed files. Prepare drives the flow: it fetches the
 * manifest and checks it against the pinned key, and it refuses a rollback against the persisted
 * state. It then reuses a bundled or cached archive or downloads one with resumable retries,
 * checks the raw ZIP central directory, extracts through a staging directory, restores missing
 * files and rehashes every installed file against the archive. Each network await in Download goes
 * through NetworkStep's idle timer, and a 15-minute linked token bounds the whole call. A
 * delivery.lock file opened with no sharing makes a second concurrent Prepare on the same data
 * root fail instead of racing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http; using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared;
using _i;
using Backend = _i.Backend;

namespace SELSABEX.Launcher
{
    /// <summary>
    /// Owns one HttpClient for its lifetime, and a handler passed in is handed to that client, so
    /// disposing this object also disposes the client built on it.
    /// </summary>
    internal sealed class SignedDelivery : IDisposable
    {
        /// <summary>
        /// The exact entry set a release archive must have. ValidateEntries requires this many
        /// entries, each named here once, and VerifyInstalled requires the release directory to
        /// hold exactly this many items.
        /// </summary>
        static readonly string[] Files = { "SELSABEX.Module.pkg.enc", "selsabex.dll", "module-metadata.json" };
        readonly HttpClient http;
        readonly string key;
        readonly TimeSpan idleTimeout;
        /// <summary>
        /// A string scan rather than a JSON parse. It finds the first occurrence of the quoted name
        /// anywhere in the text, skips to the next colon and returns the characters between the
        /// following pair of double quotes. For {"version": "1.2"} and the name version it returns
        /// 1.2. Values must be JSON strings with no escaped quotes, because escapes are not
        /// interpreted.
        /// </summary>
        static string JsonField(string json, string name)
        {
            string quoted = "\"" + name + "\"";
            int position = json.IndexOf(quoted, StringComparison.Ordinal);
            if (position < 0) throw new InvalidDataException("module metadata missing field: " + name);
            position = json.IndexOf(':', position + quoted.Length);
            if (position < 0) throw new InvalidDataException("bad metadata");
            int start = json.IndexOf('"', position + 1);
            if (start < 0) throw new InvalidDataException("bad metadata");
            int end = json.IndexOf('"', start + 1);
            if (end < 0) throw new InvalidDataException("bad metadata");
            return json.Substring(start + 1, end - start - 1);
        }
        /// <summary>
        /// Keeps the default 30-second idle timeout.
        /// </summary>
        internal SignedDelivery(string publicKey, HttpMessageHandler handler = null) : this(publicKey, handler, null) { }
        /// <summary>
        /// The idle timeout applies to each network step, meaning each send and each read, not to a
        /// whole download. Zero or negative values are rejected.
        /// </summary>
        internal SignedDelivery(string publicKey, HttpMessageHandler handler, TimeSpan? idleTimeout)
        {
            key = publicKey;
            this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(30);
            if (this.idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("idleTimeout");
            // A caller-owned handler must enforce its own redirect and cookie policy.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            // One timeout governs every response. A separate per-request timer
            // would race this read loop, dispose a valid stream mid-read, and
            // surface as an intermittent TaskCanceledException.
            http.Timeout = Timeout.InfiniteTimeSpan;
        }
        /// <summary>
        /// backend must be an HTTPS origin with path "/" and no query. The returned VerifiedPackage
        /// takes ownership of the file streams opened by VerifyInstalled. If anything fails after
        /// they are opened, they are disposed before the exception propagates.
        /// </summary>
        internal async Task<VerifiedPackage> Prepare(Uri backend, string dataRoot, Action<string> progress, CancellationToken cancellation = default(CancellationToken))
        {
            cancellation.ThrowIfCancellationRequested();
            // A missing pinned key fails before any network or disk work.
            if (String.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Chưa ghim public signing key cho bản phát hành.");
            ReleaseManifest.RequireHttps(backend);
            // new Uri(backend, "/client/version") replaces any path and query, so a non-root
            // backend is rejected rather than silently dropped.
            if (backend.AbsolutePath != "/" || backend.Query.Length != 0) throw new InvalidDataException("Invalid backend root");
            // All delivery state lives under dataRoot/.selsabex, checked for reparse points before
            // and after creation.
            string root = Path.Combine(Path.GetFullPath(dataRoot), ".selsabex"); SafeDirectory(root);
            string lockPath = Path.Combine(root, "delivery.lock"); NoReparse(lockPath);
            // FileShare.None makes a second Prepare on the same data root, in this process or
            // another, throw when opening the lock. The lock is held until this method returns or
            // throws.
            using (FileStream deliveryLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            // A server can stall while still keeping the TCP socket open. The
            // hard deadline aborts that cooperative work and prevents a
            // silently stuck operation from holding the launcher forever.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // This deadline covers the manifest, the package download and verification
                // together. NetworkStep's idle timer is separate and shorter.
                timeout.CancelAfter(TimeSpan.FromMinutes(15));
                progress?.Invoke("Đang kiểm tra bản phát hành...");
                // The manifest body is capped at 16 KiB, not in exact mode, so each retry restarts
                // from empty. It is decoded with a throwing UTF-8 decoder, so invalid bytes raise
                // instead of becoming replacement characters.
                string raw; using (MemoryStream m = new MemoryStream()) { await Download(new Uri(backend, "/client/version"), m, 16*1024, timeout.Token).ConfigureAwait(false); raw = new UTF8Encoding(false, true).GetString(m.ToArray()); }
                timeout.Token.ThrowIfCancellationRequested();
                // Verification is done against the current Unix time. The verified manifest
                // supplies the Sequence, Sha256, Size, Url and Version used below.
                ReleaseManifest manifest = ReleaseManifest.Verify(raw, key, Now());
                // Rollback is refused before any package bytes are fetched.
                CheckRollback(root, manifest);
                // Keep a validated complete payload outside every release
                // directory; releases are extracted from it below.
                string cacheRoot = ArtifactCache.Root(dataRoot); SafeDirectory(cacheRoot);
                string downloads = Path.Combine(cacheRoot, "downloads"); SafeDirectory(downloads);
                string bundled = ArtifactCache.BundledArchive(manifest.Sha256, dataRoot);
                NoReparse(bundled);
                // A bundled archive is used only if its size and hash match. Otherwise the cache
                // path is named by the expected SHA-256, so a stale file under that name fails
                // ValidArchive and is replaced.
                string zipPath = ValidArchive(bundled, manifest) ? bundled : Path.Combine(downloads, manifest.Sha256 + ".zip");
                NoReparse(zipPath);
                if (!ValidArchive(zipPath, manifest))
                {
                    progress?.Invoke("Đang tải Client " + manifest.Version + "...");
                    // A uniquely named .part file created with CreateNew means a leftover from
                    // another run is never appended to.
                    string part = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".part");
                    try
                    {
                        // Exact mode with manifest.Size: retries resume with a Range request, and
                        // fewer or more than Size bytes fail.
                        using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            await Download(new Uri(manifest.Url), output, manifest.Size, timeout.Token, true, delegate(string pct){ progress?.Invoke("Đang tải Client " + manifest.Version + ": " + pct); }).ConfigureAwait(false);
                        if (!ValidArchive(part, manifest)) throw new InvalidDataException("Sai kích thước hoặc SHA-256 của gói Client.");
                        // File.Move throws if the destination exists, so an invalid cached file at
                        // zipPath is removed first.
                        if (File.Exists(zipPath)) File.Delete(zipPath);
                        File.Move(part, zipPath);
                    }
                    finally
                    {
                        // The final name never exists unless its manifest hash matched.
                        if (File.Exists(part)) File.Delete(part);
                    }
                }
                // Re-checks the deadline even when a valid cached archive skipped the download
                // block.
                timeout.Token.ThrowIfCancellationRequested();
                progress?.Invoke("Đang xác minh các file Client...");
                string releases = Path.Combine(cacheRoot, "releases"); SafeDirectory(releases);
                // For example 42-<hash>. The name ties a directory to one signed sequence and one
                // archive hash.
                string dir = Path.Combine(releases, manifest.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + manifest.Sha256);
                NoReparse(dir);
                List<FileStream> locks = null;
                // FileShare.Read keeps writers out while this single handle is hashed, parsed and
                // extracted from.
                using (FileStream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Rehashed here because ValidArchive closed its handle. Every later read uses
                    // this one.
                    if (stream.Length != manifest.Size || Hash(stream) != manifest.Sha256) throw new InvalidDataException("Cached package changed");
                    stream.Position = 0;
                    Dictionary<string,int> attributes = ReadExternalAttributes(stream);
                    // ReadExternalAttributes leaves the stream inside the central directory, so it
                    // is rewound before ZipArchive reads it.
                    stream.Position = 0;
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // Runs even when the release directory already exists, so an old
                        // extraction is accepted only if its archive still passes.
                        ValidateEntries(archive, attributes);
                        if (!Directory.Exists(dir))
                        {
                            // Extraction writes into a fresh staging directory that one
                            // Directory.Move renames to dir, so dir appears only after every entry
                            // was written at its exact length. Entry names are joined directly
                            // because ValidateEntries limited them to the names in Files.
                            string staging = Path.Combine(releases, "stage-" + Guid.NewGuid().ToString("N")); SafeDirectory(staging);
                            try
                            {
                                foreach (ZipArchiveEntry e in archive.Entries)
                                using (Stream source = e.Open()) using (FileStream target = new FileStream(Path.Combine(staging, e.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None)) CopyBounded(source, target, e.Length);
                                Directory.Move(staging, dir);
                            }
                            finally
                            {
                                // Only left behind when extraction or the move failed. The reparse
                                // check and the parent comparison limit the recursive delete to a
                                // direct child of releases.
                                if (Directory.Exists(staging))
                                {
                                    NoReparse(staging);
                                    string parent = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(staging)));
                                    if (parent != Path.GetFullPath(releases)) throw new IOException("Invalid staging cleanup path");
                                    Directory.Delete(staging, true);
                                }
                            }
                        }
                        // An existing dir may be missing files from an earlier run. Those are
                        // re-extracted, and files still present are left for VerifyInstalled to
                        // compare.
                        RestoreMissingFiles(archive, dir, releases);
                        // These streams stay open past the using blocks. They are handed to
                        // VerifiedPackage or disposed in the catch below.
                        locks = VerifyInstalled(archive, dir);
                    }
                }
                try
                {
                    // Read from the installed copy only after VerifyInstalled matched it byte for
                    // byte against the hashed archive.
                    string metadata = File.ReadAllText(Path.Combine(dir, "module-metadata.json"));
                    string module = JsonField(metadata, "module_id");
                    string version = JsonField(metadata, "version");
                    string plaintextHash = JsonField(metadata, "plaintext_sha256");
                    string clientHash = JsonField(metadata, "selsabex_sha256");
                    // Versions are compared after ParseVersion, so the two strings need only parse
                    // to the same value.
                    if (module != "selsabex-client" || ReleaseManifest.ParseVersion(version) != ReleaseManifest.ParseVersion(manifest.Version))
                        throw new InvalidDataException("Module id/version differs from signed manifest");
                    // Time is checked again because download and extraction may take up to the
                    // deadline. The accepted state is written last, so a failed Prepare never
                    // raises the rollback floor.
                    timeout.Token.ThrowIfCancellationRequested(); manifest.CheckTime(Now()); WriteState(root, manifest);
                    // Transfer locks only after all validation has completed.
                    return new VerifiedPackage(dir, manifest, locks, module, plaintextHash, clientHash);
                }
                catch
                {
                    if (locks != null) foreach (FileStream s in locks) s.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// Races one network task against an idle delay. If the task wins, the delay is cancelled
        /// and the task's result or exception is returned. If the delay wins, or the caller token
        /// ends it early, abort breaks the transport and a late outcome is observed or disposed.
        /// The call then throws OperationCanceledException for caller cancellation and
        /// TimeoutException otherwise.
        /// </summary>
        async Task<T> NetworkStep<T>(Task<T> operation, CancellationToken token, Action abort)
        {
            using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Any operation that cannot finish before the idle timer is
                // treated as a hang.
                Task delay = Task.Delay(idleTimeout, wait.Token);
                Task completed = await Task.WhenAny(operation, delay).ConfigureAwait(false);
                if (!ReferenceEquals(completed, operation))
                {
                    // Break the transport, then observe or dispose the
                    // late-completing operation's outcome:
                    abort();
                    operation.ContinueWith(delegate(Task<T> finished)
                    {
                        // Reading Exception marks a late fault as observed. A late successful
                        // result such as a response is disposed.
                        if (finished.IsFaulted) { GC.KeepAlive(finished.Exception); return; }
                        if (finished.Status == TaskStatus.RanToCompletion && finished.Result is IDisposable disposable) disposable.Dispose();
                    });
                    // A caller cancellation remains a caller cancellation.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Không nhận thêm dữ liệu trong " + idleTimeout.TotalSeconds + " giây.");
                }
                // Stops the pending delay so its timer does not outlive this step.
                wait.Cancel();
                return await operation.ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Copies the body of uri into output, capped at maximum bytes, over up to four attempts.
        /// In exact mode the body must total exactly maximum bytes and retries resume from
        /// output.Position. Otherwise each attempt starts from empty output. HTTP 5xx, 408, 429,
        /// I/O errors, idle timeouts and per-attempt cancellation are retried. InvalidDataException
        /// and caller cancellation are not.
        /// </summary>
        async Task Download(Uri uri, Stream output, long maximum, CancellationToken token, bool exact = false, Action<string> progress = null)
        {
            ReleaseManifest.RequireHttps(uri);
            Stopwatch report = Stopwatch.StartNew();
            int attempt = 1;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Bytes already written by earlier attempts. For example, after 1048576 bytes the
                // next request asks for bytes=1048576-.
                long offset = exact ? output.Position : 0;
                // A fresh complete snapshot starts empty. Do not truncate a
                // reusable partial file until the HTTP response proves Range
                // support and its returned byte offset.
                if (!exact) { output.Position = 0; output.SetLength(0); }
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        // Each attempt gets its own linked source, so an abort cancels only this
                        // attempt.
                        CancellationTokenSource connection = CancellationTokenSource.CreateLinkedTokenSource(token);
                        Stream input = null;
                        try
                        {
                            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                            // Request unencoded data: the size checks measure
                            // the bytes as received.
                            request.Headers.AcceptEncoding.ParseAdd("identity");
                            using (HttpResponseMessage response = await NetworkStep(
                                http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connection.Token),
                                token, connection.Cancel).ConfigureAwait(false))
                            {
                                // Thrown as HttpRequestException so the retry filter treats these
                                // statuses as transient. Other failures use InvalidDataException,
                                // which is never retried.
                                if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout || response.StatusCode == (HttpStatusCode)429) throw new HttpRequestException("Máy chủ tải tạm thời trả HTTP " + (int)response.StatusCode);
                            if (!response.IsSuccessStatusCode) throw new InvalidDataException("Không tải được bản phát hành: HTTP " + (int)response.StatusCode);
                            if (response.Content.Headers.ContentEncoding.Any(e => !String.Equals(e, "identity", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unexpected download content encoding");
                            if (response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                                // A 206 is accepted only for an exact resume that starts at the
                                // requested offset and runs to the last byte. For example, offset
                                // 1000 of a 5000-byte package needs bytes 1000-4999/5000.
                                if (!exact || range == null || range.Unit != "bytes" || range.From != offset || range.To != maximum - 1 || range.Length != maximum) throw new InvalidDataException("Invalid resumed download range");
                            }
                            else if (response.StatusCode == HttpStatusCode.OK)
                            {
                                // A 200 carries the whole body, so earlier partial bytes are
                                // dropped and counting restarts at zero.
                                offset = 0; output.Position = 0; output.SetLength(0);
                            }
                            else
                            {
                                throw new InvalidDataException("Unexpected download status");
                            }
                            // When Content-Length is absent the lifted comparison is false,
                            // leaving the stream cap to enforce the limit.
                            if (response.Content.Headers.ContentLength > maximum - offset) throw new InvalidDataException("Download too large");
                            input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                                byte[] buffer = new byte[65536];
                                // The advertised Content-Length is only advice; the stream cap is the security limit.
                                long total = offset;
                                while (true)
                                {
                                    // The abort also disposes the response stream, ending a read
                                    // that does not honour the token.
                                    int n = await NetworkStep(input.ReadAsync(buffer, 0, buffer.Length, connection.Token),
                                        token, delegate(){ connection.Cancel(); input.Dispose(); }).ConfigureAwait(false);
                                    if (n == 0) break;
                                    total += n;
                                    // Checked before writing, so output never exceeds maximum
                                    // bytes.
                                    if (total > maximum) throw new InvalidDataException("Download too large");
                                    await output.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                                    // Reports at most once a second. For example, 52428800 of
                                    // 104857600 bytes prints 50% (51200/102400 KB).
                                    if (progress != null && report.ElapsedMilliseconds >= 1000) { progress(100 * total / maximum + "% (" + total/1024 + "/" + maximum/1024 + " KB)"); report.Restart(); }
                                }
                                // A short body is an IOException, so it is retried and resumes
                                // from the bytes already written.
                                if (exact && total != maximum) throw new IOException("Kết nối đóng trước khi tải đủ gói Client.");
                                progress?.Invoke("100%");
                                break;
                            }
                        }
                        finally
                        {
                            if (input != null) input.Dispose();
                            connection.Dispose();
                        }
                    }
                }
                catch (Exception failure) when (!token.IsCancellationRequested && attempt < 4 &&
                    !(failure is InvalidDataException) &&
                    (failure is HttpRequestException || failure is IOException || failure is TimeoutException || failure is OperationCanceledException))
                {
                    // attempt starts at 1, so the messages read 2/4 to 4/4 and the delays are 1, 2
                    // and 3 seconds.
                    progress?.Invoke("Kết nối gián đoạn, đang tải tiếp (lần " + (attempt + 1) + "/4)...");
                    await Task.Delay(TimeSpan.FromSeconds(attempt), token).ConfigureAwait(false);
                    // Reopen and resume after cancellation of just this
                    // attempt. External cancellation remains authoritative.
                }
                // Reached only after a retried failure. Success breaks out, and other exceptions
                // leave the method.
                attempt += 1;
            }
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the stream from its current position to the end, compared as an
        /// ordinal string.
        /// </summary>
        internal static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// A missing file is simply not valid. An existing file must match both size and hash.
        /// </summary>
        static bool ValidArchive(string path, ReleaseManifest m) {
            if (!File.Exists(path)) return false;
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return s.Length == m.Size && Hash(s) == m.Sha256;
        }
        /// <summary>
        /// Requires exactly the names in Files, each once and each present in the raw attribute
        /// map, as regular files of 1 byte to 512 MiB and 512 MiB in total. Because the counts must
        /// also match, ZipArchive's view and the raw central directory list the same names.
        /// </summary>
        static void ValidateEntries(ZipArchive archive, Dictionary<string,int> attributes) {
            if (archive.Entries.Count != Files.Length || attributes.Count != archive.Entries.Count) throw new InvalidDataException("Unexpected ZIP entries");
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal); long expanded = 0;
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                int attrs;
                if (!attributes.TryGetValue(e.FullName, out attrs)) throw new InvalidDataException("Unsafe or unexpected ZIP entry");
                // POSIX type mask 0170000; regular files only. Directories,
                // symlinks, device files and hardlink aliases are not valid.
                int mode = attrs >> 16 & 61440;
                // Bit 1024 in the low word is FileAttributes.ReparsePoint and is refused as well.
                if (!Files.Contains(e.FullName) || !names.Add(e.FullName) || (mode != 0 && mode != 32768) || (attrs & 1024) != 0 || e.Length < 1 || e.Length > 512*1024*1024) throw new InvalidDataException("Unsafe or unexpected ZIP entry");
                expanded += e.Length;
            }
            if (expanded > 512*1024*1024) throw new InvalidDataException("Expanded package too large");
        }
        // Read external attributes from the central directory. EOCD, Zip64,
        // disks and entry count are checked.
        internal static Dictionary<string, int> ReadExternalAttributes(Stream zip)
        {
            // Seeks on its own and leaves zip positioned after the central directory.
            long length = zip.Length;
            // The common EOCD is 22 bytes, the comment may add 0..65535 bytes,
            // and Zip64 is rejected. Never scan an unbounded tail.
            if (length < 22 || length > 1024L*1024*1024) throw new InvalidDataException("Invalid ZIP size");
            int tail = (int)Math.Min(length, 22 + 65535); byte[] bytes = new byte[tail];
            zip.Position = length - tail; ReadFully(zip, bytes);
            int eocd = -1;
            // Scans backwards and accepts the first signature whose comment length makes the
            // record end exactly at the file's end. For example, a 10-byte comment puts the record
            // 32 bytes from the end.
            for (int i = tail - 22; i >= 0; i--)
                if (BitConverter.ToUInt32(bytes, i) == 0x06054b50 && i + 22 + BitConverter.ToUInt16(bytes, i + 20) == tail) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("ZIP end record not found");
            // Both disk numbers must be zero, and the entries on this disk must equal the total
            // entries.
            if (BitConverter.ToUInt16(bytes, eocd + 4) != 0 || BitConverter.ToUInt16(bytes, eocd + 6) != 0) throw new InvalidDataException("Multi-disk ZIP");
            int entries = BitConverter.ToUInt16(bytes, eocd + 10);
            if (entries != BitConverter.ToUInt16(bytes, eocd + 8)) throw new InvalidDataException("Multi-disk ZIP");
            uint directorySize = BitConverter.ToUInt32(bytes, eocd + 12), directoryOffset = BitConverter.ToUInt32(bytes, eocd + 16);
            // These sentinel values mean the real figures are in a Zip64 record, which is not read
            // here.
            if (entries == 65535 || directorySize == uint.MaxValue || directoryOffset == uint.MaxValue) throw new InvalidDataException("ZIP64 is not expected");
            long absoluteEocd = length - tail + eocd;
            // The directory must be at most 16 MiB and must end at or before the EOCD. The sum is
            // done in 64 bits so it cannot wrap.
            if (directorySize > 16*1024*1024 || (long)((ulong)directoryOffset + directorySize) > absoluteEocd) throw new InvalidDataException("Invalid ZIP central directory");
            byte[] central = new byte[(int)directorySize]; zip.Position = directoryOffset; ReadFully(zip, central);
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal); int position = 0;
            for (int i = 0; i < entries; i++)
            {
                // Each header has 46 fixed bytes followed by the name, extra field and comment.
                if (position + 46 > central.Length || BitConverter.ToUInt32(central, position) != 0x02014b50) throw new InvalidDataException("Invalid ZIP central directory");
                int flags = BitConverter.ToUInt16(central, position + 8), nameLength = BitConverter.ToUInt16(central, position + 28), extra = BitConverter.ToUInt16(central, position + 30), comment = BitConverter.ToUInt16(central, position + 32);
                int attributes = BitConverter.ToInt32(central, position + 38);
                if (nameLength == 0 || position + 46 + nameLength + extra + comment > central.Length) throw new InvalidDataException("Invalid ZIP central directory");
                // Names are UTF-8 when flag 0x0800 is set. Otherwise they are Latin-1, limited by
                // the next check to printable ASCII.
                string name = ((flags & 0x0800) != 0 ? new UTF8Encoding(false, true) : Encoding.GetEncoding(28591)).GetString(central, position + 46, nameLength);
                if ((flags & 0x0800) == 0 && name.Any(c => c > 126 || c < 32)) throw new InvalidDataException("Unexpected ZIP entry name");
                // ValidateEntries looks entries up by name, so two entries with one name would
                // hide one of them.
                if (result.ContainsKey(name)) throw new InvalidDataException("Duplicate ZIP entry");
                result.Add(name, attributes);
                position += 46 + nameLength + extra + comment;
            }
            // The declared entries must use up the directory exactly, and trailing bytes fail.
            if (position != central.Length) throw new InvalidDataException("Invalid ZIP central directory");
            return result;
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full. A
        /// zero read counts as truncation.
        /// </summary>
        static void ReadFully(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
        }
        /// <summary>
        /// Fails as soon as decompressed output passes the declared entry length, and also when it
        /// falls short.
        /// </summary>
        static void CopyBounded(Stream input, Stream output, long expected) {
            byte[] buffer = new byte[65536]; int n; long total = 0;
            while ((n = input.Read(buffer, 0, buffer.Length)) != 0) { total += n; if (total > expected) throw new InvalidDataException("ZIP expansion mismatch"); output.Write(buffer,0,n); }
            if (total != expected) throw new InvalidDataException("Truncated ZIP entry");
        }
        /// <summary>
        /// With names already validated, the count check means no extra item can be present. Each
        /// file is opened with FileShare.Read and compared with its archive entry by length and
        /// SHA-256. The returned streams are open and positioned at their end. On failure all of
        /// them are disposed.
        /// </summary>
        static List<FileStream> VerifyInstalled(ZipArchive archive, string dir)
        {
            NoReparse(dir);
            if (Directory.GetFileSystemEntries(dir).Length != Files.Length) throw new InvalidDataException("Client directory contains unexpected files");
            List<FileStream> locks = new List<FileStream>();
            try
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(dir, entry.FullName);
                    NoReparse(path);
                    // Keeping the exact opened streams both through the lock
                    // transfer and the launcher session closes the remaining
                    // path replacement window.
                    FileStream actual = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Added before hashing so the catch also disposes it if the comparison throws.
                    locks.Add(actual);
                    using (Stream expected = entry.Open()) {
                        // Streaming comparison remains constant-memory. The
                        // expanded package itself was already limited to 512 MB.
                        if (actual.Length != entry.Length || Hash(actual) != Hash(expected)) throw new InvalidDataException("Installed Client was modified");
                    }
                }
                return locks;
            }
            catch { foreach (FileStream stream in locks) stream.Dispose(); throw; }
        }
        /// <summary>
        /// Only absent files are rebuilt. Each is copied through a unique .part file in releases
        /// and checked for length by CopyBounded before being moved into place.
        /// </summary>
        static void RestoreMissingFiles(ZipArchive archive, string directory, string releases)
        {
            NoReparse(directory);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.Combine(directory, entry.FullName); NoReparse(path); if (File.Exists(path)) continue;
                string temporary = Path.Combine(releases, Guid.NewGuid().ToString("N") + ".part"); NoReparse(temporary);
                // The reparse checks are repeated right before the move, after the copy has run.
                try { using (Stream input = entry.Open()) using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) CopyBounded(input, output, entry.Length); NoReparse(directory); NoReparse(path); File.Move(temporary, path); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        /// <summary>
        /// Checked before creation for existing ancestors, and again after for the path as created.
        /// </summary>
        static void SafeDirectory(string path) { NoReparse(path); Directory.CreateDirectory(path); NoReparse(path); }
        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component has the
        /// reparse-point attribute. Components that do not exist yet are skipped, so paths about to
        /// be created pass.
        /// </summary>
        internal static void NoReparse(string path)
        {
            for (string item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse path is not allowed for releases");
        }
        /// <summary>
        /// Compares against the last accepted release, stored encrypted for the current user. A
        /// missing record, or one that fails to decrypt, is treated as no prior release. A record
        /// over 4096 bytes fails.
        /// </summary>
        static void CheckRollback(string root, ReleaseManifest current)
        {
            string path = Path.Combine(root, "accepted-release"); NoReparse(path); if (!File.Exists(path)) return; if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Invalid release state");
            byte[] previous; try { previous = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException error) { DiagLog.Important("[DELIVERY] unreadable rollback state ignored: "+error.Message); return; }
            Dictionary<string, object> old = Backend.Json.Read(Encoding.UTF8.GetString(previous));
            long sequence = Convert.ToInt64(old["sequence"]);
            // For example, accepted sequence 7 refuses sequence 6, sequence 7 with another hash,
            // or any lower parsed version.
            if (current.Sequence < sequence || (current.Sequence == sequence && current.Sha256 != Backend.Json.Text(old, "sha256") || ReleaseManifest.ParseVersion(current.Version) < ReleaseManifest.ParseVersion(Backend.Json.Text(old, "version")))) throw new InvalidDataException("Từ chối quay về bản phát hành cũ hoặc tái sử dụng sequence.");
        }
        /// <summary>
        /// Encrypts sequence, sha256 and version for the current user into a unique .state file,
        /// then replaces or moves it over accepted-release. The record is therefore swapped whole,
        /// not rewritten in place, and the temporary file is deleted if anything fails.
        /// </summary>
        static void WriteState(string root, ReleaseManifest current) { byte[] protectedState = ProtectedData.Protect(Encoding.UTF8.GetBytes(Backend.Json.Encode(new { sequence = current.Sequence, sha256 = current.Sha256, version = current.Version })), null, DataProtectionScope.CurrentUser); string path = Path.Combine(root, "accepted-release"); string newFile = Path.Combine(root, Guid.NewGuid().ToString("N") + ".state"); NoReparse(path); try { File.WriteAllBytes(newFile, protectedState); if (File.Exists(path)) File.Replace(newFile, path, null); else File.Move(newFile, path); } finally { if (File.Exists(newFile)) File.Delete(newFile); } }
        /// <summary>
        /// UTC Unix seconds, used both for manifest verification and for the final time check.
        /// </summary>
        internal static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        /// <summary>
        /// Prepare cannot be used after this, because its HttpClient is gone.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
