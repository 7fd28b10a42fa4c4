using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using _i.Backend;

namespace Shared
{
    // The signed description of a client release, as GET /client/version serves it:
    // {"payload": "<base64 of UTF-8 JSON>", "signature": "<base64 RSA PKCS#1 v1.5 SHA-256 over
    // the payload bytes>"}.
    internal sealed class ReleaseManifest
    {
        // How far in the future an issue time may lie before it counts as not yet valid.
        const long ClockSkewSeconds = 300;
        internal long Sequence;
        internal string Version;
        internal string Url;
        internal long Size;
        internal string Sha256;
        internal long IssuedAt;
        internal long ExpiresAt;

        /// <summary>
        /// Only https is accepted, or plain http to a loopback host, as BackendClient accepts.
        /// </summary>
        internal static void RequireHttps(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)))
                throw new InvalidDataException("Bản phát hành phải được tải qua HTTPS.");
        }

        /// <summary>
        /// publicKey is the pinned release key as .NET RSA XML. A bad signature or key, or a
        /// missing or malformed field, throws InvalidDataException; so does a manifest that
        /// CheckTime refuses at now (unix seconds).
        /// </summary>
        internal static ReleaseManifest Verify(string raw, string publicKey, long now)
        {
            Dictionary<string, object> fields;
            try
            {
                Dictionary<string, object> body = Json.Read(raw);
                byte[] payload = Convert.FromBase64String(Json.Text(body, "payload"));
                byte[] signature = Convert.FromBase64String(Json.Text(body, "signature"));
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKey);
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new InvalidDataException("Chữ ký bản phát hành không hợp lệ.");
                }
                fields = Json.Read(new UTF8Encoding(false, true).GetString(payload));
            }
            catch (Exception error) when (!(error is InvalidDataException))
            {
                throw new InvalidDataException("Bản mô tả phát hành không hợp lệ.", error);
            }
            if (fields == null) throw new InvalidDataException("Bản mô tả phát hành không hợp lệ.");
            ReleaseManifest manifest = new ReleaseManifest
            {
                Sequence = Whole(fields, "sequence"),
                Version = Json.Text(fields, "version"),
                Url = Json.Text(fields, "url"),
                Size = Whole(fields, "size"),
                Sha256 = Json.Text(fields, "sha256"),
                IssuedAt = Whole(fields, "issued_at"),
                ExpiresAt = Whole(fields, "expires_at")
            };
            if (manifest.Sequence <= 0 || manifest.Size <= 0 || !Regex.IsMatch(manifest.Sha256, "^[0-9a-f]{64}$"))
                throw new InvalidDataException("Bản mô tả phát hành không hợp lệ.");
            ParseVersion(manifest.Version);
            Uri url;
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out url)) throw new InvalidDataException("Địa chỉ tải bản phát hành không hợp lệ.");
            RequireHttps(url);
            manifest.CheckTime(now);
            return manifest;
        }

        // A JSON integer; a missing value, a fraction or a string is malformed.
        static long Whole(Dictionary<string, object> fields, string name)
        {
            object value;
            if (!fields.TryGetValue(name, out value) || !(value is int || value is long))
                throw new InvalidDataException("Bản mô tả phát hành thiếu trường: " + name);
            return Convert.ToInt64(value);
        }

        internal void CheckTime(long now)
        {
            if (now >= ExpiresAt) throw new InvalidDataException("Bản mô tả phát hành đã hết hạn.");
            if (IssuedAt > now + ClockSkewSeconds) throw new InvalidDataException("Bản mô tả phát hành chưa có hiệu lực; hãy kiểm tra đồng hồ máy.");
        }

        internal static Version ParseVersion(string text)
        {
            Version version;
            if (!System.Version.TryParse(text, out version)) throw new InvalidDataException("Phiên bản không hợp lệ: " + text);
            return version;
        }
    }

    // Where verified downloads and extracted releases live under the launcher's data root.
    internal static class ArtifactCache
    {
        internal static string Root(string dataRoot) { return Path.Combine(Path.GetFullPath(dataRoot), "cache"); }

        // An installer may leave the release zip here under its hash name, sparing the download.
        internal static string BundledArchive(string sha256, string dataRoot) { return Path.Combine(Root(dataRoot), "bundled", sha256 + ".zip"); }
    }

    // A verified release directory and the open read locks that keep its files as verified.
    internal sealed class VerifiedPackage : IDisposable
    {
        readonly List<FileStream> locks;

        // The module id and hashes were checked against the manifest by SignedDelivery; the host
        // reads them from module-metadata.json in the directory.
        internal VerifiedPackage(string directory, ReleaseManifest manifest, List<FileStream> locks, string module, string plaintextHash, string clientHash)
        {
            Directory = directory;
            Manifest = manifest;
            this.locks = locks;
        }

        internal string Directory { get; }
        internal ReleaseManifest Manifest { get; }

        public void Dispose()
        {
            foreach (FileStream stream in locks) stream.Dispose();
            locks.Clear();
        }
    }
}
